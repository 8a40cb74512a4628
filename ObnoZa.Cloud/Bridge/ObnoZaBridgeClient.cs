/*
 * Keeps one authenticated WebSocket to the cloud bridge alive and turns its frames into awaited
 * replies and typed events. StartAsync puts RunAsync on the thread pool. Each pass of RunAsync
 * connects, sends the signed login and hands the socket to ReceiveAsync until the link ends. It
 * then fails every queued reply, reports the loss and waits before retrying. RequestAsync shares
 * _socket, _ready and _replies with that loop: it enqueues a completion source and sends under
 * _sendLock, and ReceiveAsync dequeues one source per reply frame. DisposeAsync cancels _stop and
 * aborts the socket so the loop ends instead of reconnecting.
 */
using System.Net.WebSockets;
using System.Text;
using Google.Protobuf;
using ObnoZa.Cloud.Proto;

namespace ObnoZa.Cloud.Bridge;

/// <summary>
/// Client for the cloud's realtime bridge: one WebSocket carrying binary protobuf frames,
/// <see cref="WebSocketClientMessage"/> out and <see cref="WebSocketServerMessage"/> in.
///
/// After connecting it authenticates with an Ed25519 signature over its id followed by a
/// Unix-millisecond timestamp, as the registration calls do. The server answers each subscribe
/// and command request in the order they were sent, so replies are matched first in, first out;
/// device events may arrive in between. A dropped or refused link is retried until disposal.
/// </summary>
public sealed class ObnoZaBridgeClient : IAsyncDisposable
{
    /// <summary>
    /// Pause between a lost or refused link and the next connect attempt; disposal cuts the wait
    /// short.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    private readonly Uri _endpoint;
    private readonly string _id;
    private readonly Ed25519Signer _signer;
    private readonly string? _label;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Pending replies in send order, guarded by locking the queue itself because both callers and
    /// the receive loop touch it.
    /// </summary>
    private readonly Queue<TaskCompletionSource<WebSocketServerMessage>> _replies = new();
    /// <summary>
    /// Set only while a connection attempt is live; RequestAsync copies it to a local so one send
    /// uses one socket throughout.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Volatile because callers read it on their own threads while the receive loop sets and clears
    /// it.
    /// </summary>
    private volatile bool _ready;
    private Task? _loop;

    public event EventHandler<BridgeConnectionEvent>? ConnectionChanged;
    public event EventHandler<CommandUpdatedEvent>? CommandUpdated;
    public event EventHandler<DeviceStatusEvent>? DeviceStatusChanged;
    public event EventHandler<DeviceUpdatedEvent>? DeviceUpdated;
    public event EventHandler<DeviceEventCreatedEvent>? EventReceived;

    private ObnoZaBridgeClient(Uri endpoint, string id, Ed25519Signer signer, string? label)
    {
        _endpoint = endpoint;
        _id = id;
        _signer = signer;
        _label = label;
    }

    public static ObnoZaBridgeClient ForController(Uri endpoint, string controllerIdHex, Ed25519Signer signer, string? label)
        => new(endpoint, controllerIdHex, signer, label);

    /// <summary>
    /// Starts the connect-authenticate-reconnect loop and returns at once;
    /// <see cref="ConnectionChanged"/> reports Ready once the server accepts the login.
    /// </summary>
    public Task StartAsync()
    {
        // Once _loop is set, later calls return without starting a second loop; the loop watches
        // _stop itself.
        _loop ??= Task.Run(RunAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Follows one device's events. Throws when the server refuses or the link is not ready.</summary>
    public async Task SubscribeToDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        var reply = await RequestAsync(new WebSocketClientMessage { Subscribe = new Subscribe { DeviceId = deviceId } }, ct).ConfigureAwait(false);
        // Any other reply case, Ok included, counts as a successful subscription.
        if (reply.ContentCase == WebSocketServerMessage.ContentOneofCase.SubscriptionFailure)
            throw new InvalidOperationException($"Subscription to {deviceId} refused: {reply.SubscriptionFailure.Reason}");
    }

    /// <summary>Asks the cloud to run a command on a device; returns the id the cloud gave it.</summary>
    public async Task<string> RequestCommandAsync(string deviceId, DeviceCommand intent, CancellationToken ct = default)
    {
        var reply = await RequestAsync(new WebSocketClientMessage
        {
            RequestCommand = new RequestCommand { RequestId = Guid.NewGuid().ToString("N"), DeviceId = deviceId, Intent = intent },
        }, ct).ConfigureAwait(false);
        // Any other reply, such as a SubscriptionFailure matched in FIFO order, is reported by its
        // case name.
        return reply.ContentCase == WebSocketServerMessage.ContentOneofCase.CommandAccepted
            ? reply.CommandAccepted.CommandId
            : throw new InvalidOperationException($"Command for {deviceId} refused: {reply.ContentCase}");
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes RunAsync break rather than reconnect, and Abort unblocks a
        // receive that is waiting on the socket.
        _stop.Cancel();
        _socket?.Abort();
        if (_loop != null)
            await _loop.ConfigureAwait(false);
        // Disposed only after the loop has finished using its token.
        _stop.Dispose();
    }

    private async Task<WebSocketServerMessage> RequestAsync(WebSocketClientMessage message, CancellationToken ct)
    {
        var socket = _socket;
        if (!_ready || socket == null)
            throw new InvalidOperationException("Bridge is not ready.");
        // Completed on the receive loop without a hop, so a caller that goes on to watch for the
        // command's updates is attached before the loop reads the next frame.
        var reply = new TaskCompletionSource<WebSocketServerMessage>();
        // Enqueue and send share one critical section, so queue order equals wire order, which
        // FIFO matching depends on.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_replies) _replies.Enqueue(reply);
            await socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
        // Cancelling ct abandons only this wait; the source stays queued, so the next reply frame
        // still dequeues it.
        return await reply.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            string reason;
            try
            {
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(_endpoint, ct).ConfigureAwait(false);
                _socket = socket;
                // The signed bytes are the UTF-8 of the id immediately followed by this decimal
                // string, e.g. id "ab12" and timestamp "1234" sign "ab121234".
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                var login = new WebSocketClientMessage
                {
                    Authenticate = new Authenticate
                    {
                        Role = (int)BridgeRole.Controller,
                        Id = _id,
                        Timestamp = timestamp,
                        Signature = _signer.SignDetachedBase64(Encoding.UTF8.GetBytes(_id + timestamp)),
                        Label = _label ?? string.Empty,
                    },
                };
                await socket.SendAsync(login.ToByteArray(), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
                reason = await ReceiveAsync(socket, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, whether connect, send, receive, parse or cancellation, becomes the
                // reason given to listeners and to failed requests.
                reason = ex.Message;
            }

            // Cleared before the queue is failed, so a new request throws "not ready" instead of
            // waiting on a dead link.
            _socket = null;
            _ready = false;
            lock (_replies)
                while (_replies.TryDequeue(out var pending))
                    pending.TrySetException(new InvalidOperationException($"Bridge closed: {reason}"));
            // On disposal no disconnect event is raised; pending requests have already been
            // failed.
            if (ct.IsCancellationRequested) break;
            ConnectionChanged?.Invoke(this, new BridgeConnectionEvent(false, reason));

            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Reads frames until the link ends; returns why it ended.</summary>
    private async Task<string> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // A message larger than this buffer arrives in several parts that gather in frame until
        // EndOfMessage.
        var buffer = new byte[8192];
        using var frame = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (part.MessageType == WebSocketMessageType.Close)
                return socket.CloseStatusDescription ?? "closed by server";
            frame.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            var message = WebSocketServerMessage.Parser.ParseFrom(frame.ToArray());
            // Resets the stream so it can be reused for the next message.
            frame.SetLength(0);

            // Frame cases not listed are ignored.
            switch (message.ContentCase)
            {
                case WebSocketServerMessage.ContentOneofCase.AuthenticationRejection:
                    return $"authentication rejected: {message.AuthenticationRejection.Reason}";
                // The first Ok after login marks the link ready and is not a request reply; this
                // guarded case must stay above the plain Ok case.
                case WebSocketServerMessage.ContentOneofCase.Ok when !_ready:
                    _ready = true;
                    ConnectionChanged?.Invoke(this, new BridgeConnectionEvent(true, null));
                    break;
                case WebSocketServerMessage.ContentOneofCase.DeviceEvent:
                    Raise(message.DeviceEvent);
                    break;
                case WebSocketServerMessage.ContentOneofCase.Ok:
                case WebSocketServerMessage.ContentOneofCase.SubscriptionFailure:
                case WebSocketServerMessage.ContentOneofCase.CommandAccepted:
                    TaskCompletionSource<WebSocketServerMessage>? reply;
                    // A reply frame with nothing queued is dropped.
                    lock (_replies) _replies.TryDequeue(out reply);
                    reply?.TrySetResult(message);
                    break;
            }
        }
    }

    private void Raise(ServerDeviceEvent e)
    {
        // Handlers run on the receive loop, so a slow handler delays the next frame; event kinds
        // not listed are ignored.
        switch (e.EventCase)
        {
            case ServerDeviceEvent.EventOneofCase.DeviceStatusChanged:
                DeviceStatusChanged?.Invoke(this, new DeviceStatusEvent(e.DeviceId, e.DeviceStatusChanged.Online));
                break;
            case ServerDeviceEvent.EventOneofCase.DeviceUpdated:
                var u = e.DeviceUpdated;
                DeviceUpdated?.Invoke(this, new DeviceUpdatedEvent(e.DeviceId, u.StorageMounted, u.StorageTotal, u.StorageFree, u.Temperature));
                break;
            case ServerDeviceEvent.EventOneofCase.CommandUpdated:
                var c = e.CommandUpdated;
                CommandUpdated?.Invoke(this, new CommandUpdatedEvent(e.DeviceId, c.CommandId, c.Status, c.Response));
                break;
            case ServerDeviceEvent.EventOneofCase.EventCreated:
                EventReceived?.Invoke(this, new DeviceEventCreatedEvent(e.DeviceId, e.EventCreated.EventType, e.EventCreated.EventData));
                break;
        }
    }
}
