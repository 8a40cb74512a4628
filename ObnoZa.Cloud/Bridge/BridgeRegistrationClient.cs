using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace ObnoZa.Cloud.Bridge;

/// <summary>
/// Client for the cloud's device registration endpoints. It covers
/// device key registration and rebind, the device's controller set,
/// and minting and claiming pairing tokens.
///
/// Authenticated calls send an Ed25519 signature in a header. The
/// signature covers the signer's id (device id or controller id)
/// followed by a Unix-millisecond timestamp, which is sent alongside.
/// </summary>
public sealed class BridgeRegistrationClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly bool _disposeHttp;

    public BridgeRegistrationClient(string apiBaseUrl, HttpClient? http = null)
    {
        // Trailing slashes are trimmed so the "/devices/..." paths below join without a double
        // slash.
        _apiBase = apiBaseUrl.TrimEnd('/');
        if (http is null)
        {
            // A client built here is owned and disposed by this instance; a passed-in client is
            // left for the caller to dispose.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _disposeHttp = true;
        }
        else
        {
            _http = http;
            _disposeHttp = false;
        }
    }

    /// <summary>
    /// Register this device's public key, optionally together with a
    /// first controller. Sends <c>X-Device-Key</c> when a device key
    /// is given. Returns true on 200 or 204.
    /// </summary>
    public async Task<bool> RegisterDeviceKeyAsync(
        string deviceId,
        byte[] devicePublicKey,
        string connectionKind = "bridged",
        string? deviceName = null,
        string? firmwareVersion = null,
        ControllerPair? autoAddController = null,
        string? deviceKey = null,
        CancellationToken ct = default)
    {
        // A null or wrongly sized key throws here, before any body is built or request sent; 32
        // bytes is the Ed25519 public key size.
        if (devicePublicKey is null || devicePublicKey.Length != 32)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(devicePublicKey));

        var body = new RegisterKeyRequest
        {
            DeviceId = deviceId,
            PublicKey = Convert.ToBase64String(devicePublicKey),
            ConnectionKind = connectionKind,
            DeviceName = deviceName,
            FirmwareVersion = firmwareVersion,
            Controller = autoAddController is null ? null : new ControllerEntry
            {
                ControllerId = autoAddController.ControllerIdHex,
                PublicKey = Convert.ToBase64String(autoAddController.PublicKey),
                Label = autoAddController.Label,
            },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/devices/register-key")
        {
            Content = JsonContent.Create(body),
        };
        // An empty deviceKey is treated like null and the header is left off.
        if (!string.IsNullOrEmpty(deviceKey))
            req.Headers.Add("X-Device-Key", deviceKey);

        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Any other status, including 404, surfaces as false.
        return resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent;
    }

    /// <summary>
    /// Rebind this device to a new public key, authenticating with a
    /// signature made by the existing device key. Returns true on 200
    /// or 204.
    /// </summary>
    public async Task<bool> RebindDeviceKeyAsync(
        string deviceId,
        byte[] newDevicePublicKey,
        Ed25519Signer existingDeviceSigner,
        string connectionKind = "bridged",
        ControllerPair? autoAddController = null,
        string? deviceKey = null,
        CancellationToken ct = default)
    {
        // Only the new key is length-checked; the existing signer supplies the authentication.
        if (newDevicePublicKey is null || newDevicePublicKey.Length != 32)
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(newDevicePublicKey));

        // The timestamp is taken once and reused for both the signed bytes and the header; reading
        // the clock twice could make them differ by a millisecond.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var signingBase = deviceId + timestamp;
        // The signature covers deviceId followed directly by the decimal timestamp with no
        // separator, e.g. "dev-1" and 1700000000123 sign "dev-11700000000123". The same string
        // goes in X-Device-Timestamp, so both must come from this one value.
        var sigBase64 = existingDeviceSigner.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        // Unlike first registration, a rebind sends no device name or firmware version, so those
        // properties serialize as null.
        var body = new RegisterKeyRequest
        {
            DeviceId = deviceId,
            PublicKey = Convert.ToBase64String(newDevicePublicKey),
            ConnectionKind = connectionKind,
            Controller = autoAddController is null ? null : new ControllerEntry
            {
                ControllerId = autoAddController.ControllerIdHex,
                PublicKey = Convert.ToBase64String(autoAddController.PublicKey),
                Label = autoAddController.Label,
            },
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/devices/register-key")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Add("X-Device-Sig", sigBase64);
        req.Headers.Add("X-Device-Timestamp", timestamp);
        if (!string.IsNullOrEmpty(deviceKey))
            req.Headers.Add("X-Device-Key", deviceKey);

        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent;
    }

    /// <summary>
    /// Append a controller pair to the device's set. Authenticated
    /// with the device key.
    /// </summary>
    public async Task<bool> AddControllerAsync(
        string deviceId, ControllerPair controller, Ed25519Signer deviceSigner,
        CancellationToken ct = default)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var signingBase = deviceId + timestamp;
        // Signed bytes are the device id followed by the timestamp, with no separator, as in the
        // other device-signed calls.
        var sigBase64 = deviceSigner.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        var body = new ControllerEntry
        {
            ControllerId = controller.ControllerIdHex,
            PublicKey = Convert.ToBase64String(controller.PublicKey),
            Label = controller.Label,
        };

        // Ids are escaped because they become URL path segments.
        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{_apiBase}/devices/{Uri.EscapeDataString(deviceId)}/controllers")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Add("X-Device-Sig", sigBase64);
        req.Headers.Add("X-Device-Timestamp", timestamp);
        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent;
    }

    /// <summary>
    /// Revoke a controller pair. Either side may sign — device-side
    /// authentication uses the device key, controller-side authentication
    /// uses the controller key.
    /// </summary>
    public async Task<bool> RemoveControllerAsync(
        string deviceId, string controllerIdHex,
        Ed25519Signer signer, bool signerIsDevice,
        CancellationToken ct = default)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Which id is signed follows signerIsDevice: the device id for a device signer, otherwise
        // the controller hex being removed, so a controller can only sign for its own removal
        // here. The header names switch on the same flag and must stay in step with this choice.
        var signingBase = signerIsDevice
            ? deviceId + timestamp
            : controllerIdHex + timestamp;
        var sigBase64 = signer.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        using var req = new HttpRequestMessage(HttpMethod.Delete,
            $"{_apiBase}/devices/{Uri.EscapeDataString(deviceId)}/controllers/" +
            Uri.EscapeDataString(controllerIdHex));
        // The signature and timestamp header names must both come from the same flag, or the
        // server would pair a signature with the wrong timestamp header.
        req.Headers.Add(signerIsDevice ? "X-Device-Sig" : "X-Controller-Sig", sigBase64);
        req.Headers.Add(signerIsDevice ? "X-Device-Timestamp" : "X-Controller-Timestamp", timestamp);
        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent;
    }

    /// <summary>List controllers attached to a device.</summary>
    public async Task<IReadOnlyList<ControllerInfo>> ListControllersAsync(
        string deviceId, Ed25519Signer signer, bool signerIsDevice,
        string? signerIdHex = null, CancellationToken ct = default)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var signingBase = signerIsDevice
            ? deviceId + timestamp
            : (signerIdHex ?? throw new ArgumentNullException(nameof(signerIdHex))) + timestamp;
        var sigBase64 = signer.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_apiBase}/devices/{Uri.EscapeDataString(deviceId)}/controllers");
        req.Headers.Add(signerIsDevice ? "X-Device-Sig" : "X-Controller-Sig", sigBase64);
        req.Headers.Add(signerIsDevice ? "X-Device-Timestamp" : "X-Controller-Timestamp", timestamp);
        if (!signerIsDevice)
            req.Headers.Add("X-Controller-Id", signerIdHex!);
        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Any non-success status returns an empty list, so callers cannot tell a refused signature
        // from a device with no controllers.
        if (!resp.IsSuccessStatusCode)
            return Array.Empty<ControllerInfo>();
        var items = await resp.Content.ReadFromJsonAsync<List<ControllerInfo>>(cancellationToken: ct).ConfigureAwait(false);
        // A JSON null body also yields an empty list rather than null.
        return items ?? new List<ControllerInfo>();
    }

    /// <summary>
    /// Ask the cloud to mint a one-time pairing token for this device.
    /// The token is handed to a controller, which calls
    /// <see cref="ClaimControllerAsync"/> with its own keypair. The
    /// request is signed either by the device or by an existing
    /// controller, whose id must then be given.
    ///
    /// <c>ttlSeconds</c> defaults to 1800. On success, returns the
    /// token and the server's stated expiry. Returns null on a
    /// non-success response or a response without a token.
    /// </summary>
    public async Task<PairingTokenResult?> MintPairingTokenAsync(
        string deviceId,
        Ed25519Signer signer,
        bool signerIsDevice,
        string? signerControllerIdHex = null,
        int ttlSeconds = 1800,
        CancellationToken ct = default)
    {
        // Checked before signing so a controller-signed mint never goes out without the id; an
        // empty string is refused the same as null.
        if (!signerIsDevice && string.IsNullOrEmpty(signerControllerIdHex))
            throw new ArgumentNullException(nameof(signerControllerIdHex),
                "Controller-signed mint requires the controller id.");
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Device-signed requests bind the device id; controller-signed
        // requests bind the controller hex.
        var signingBase = signerIsDevice
            ? deviceId + timestamp
            : signerControllerIdHex! + timestamp;
        var sigBase64 = signer.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        var body = new MintTokenRequest { TtlSeconds = ttlSeconds };

        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{_apiBase}/devices/{Uri.EscapeDataString(deviceId)}/controllers/pairing-tokens")
        {
            Content = JsonContent.Create(body),
        };
        if (signerIsDevice)
        {
            req.Headers.Add("X-Device-Sig", sigBase64);
            req.Headers.Add("X-Device-Timestamp", timestamp);
        }
        else
        {
            req.Headers.Add("X-Controller-Sig", sigBase64);
            req.Headers.Add("X-Controller-Timestamp", timestamp);
            // Only the controller path sends X-Controller-Id, since the cloud has no other way to
            // find which controller key to verify against; the device path is identified by the
            // device id in the URL.
            req.Headers.Add("X-Controller-Id", signerControllerIdHex!);
        }

        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read and discarded before returning null; its content never
            // reaches the caller.
            _ = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return null;
        }
        var dto = await resp.Content.ReadFromJsonAsync<MintTokenResponse>(cancellationToken: ct).ConfigureAwait(false);
        // A success response with no token counts as failure. ExpiresAt is a non-nullable
        // DateTimeOffset, so a missing expires_at deserializes to its default value rather than
        // failing.
        if (dto?.Token is null) return null;
        return new PairingTokenResult(dto.Token, dto.ExpiresAt);
    }

    /// <summary>
    /// Controller-side: redeem a cloud-minted token against a device.
    /// On success the cloud binds (controller_id, public_key) to
    /// the device, like <see cref="AddControllerAsync"/> but driven
    /// from the controller's side.
    /// </summary>
    public async Task<ClaimOutcome> ClaimControllerAsync(
        string deviceId,
        string token,
        ControllerPair controller,
        Ed25519Signer controllerSigner,
        CancellationToken ct = default)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // The signing base binds the controller hex and the timestamp.
        var signingBase = controller.ControllerIdHex + timestamp;
        var sigBase64 = controllerSigner.SignDetachedBase64(Encoding.UTF8.GetBytes(signingBase));

        var body = new ClaimRequest
        {
            Token = token,
            ControllerId = controller.ControllerIdHex,
            PublicKey = Convert.ToBase64String(controller.PublicKey),
            Label = controller.Label,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"{_apiBase}/devices/{Uri.EscapeDataString(deviceId)}/controllers/claim")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Add("X-Controller-Sig", sigBase64);
        req.Headers.Add("X-Controller-Timestamp", timestamp);

        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Created counts as success here along with OK and NoContent, unlike the other calls. Any
        // status not listed, including 400 or 403, maps to ServerError.
        return resp.StatusCode switch
        {
            HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent
                => ClaimOutcome.Ok,
            HttpStatusCode.NotFound => ClaimOutcome.UnknownToken,
            HttpStatusCode.Gone => ClaimOutcome.ExpiredOrUsed,
            HttpStatusCode.Unauthorized => ClaimOutcome.BadSignature,
            _ => ClaimOutcome.ServerError,
        };
    }

    public void Dispose()
    {
        // Only a client this instance created is disposed.
        if (_disposeHttp) _http.Dispose();
    }

    private sealed class RegisterKeyRequest
    {
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
        [JsonPropertyName("public_key")] public string PublicKey { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "bridged", the same as the method parameters' default.
        /// </summary>
        [JsonPropertyName("connection_kind")] public string ConnectionKind { get; set; } = "bridged";
        [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
        [JsonPropertyName("firmware_version")] public string? FirmwareVersion { get; set; }
        [JsonPropertyName("controller")] public ControllerEntry? Controller { get; set; }
    }

    private sealed class ControllerEntry
    {
        [JsonPropertyName("controller_id")] public string ControllerId { get; set; } = string.Empty;
        [JsonPropertyName("public_key")] public string PublicKey { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string? Label { get; set; }
    }

    public sealed record PairingTokenResult(string Token, DateTimeOffset ExpiresAt);

    private sealed class MintTokenRequest
    {
        [JsonPropertyName("ttl_seconds")] public int TtlSeconds { get; set; }
    }

    private sealed class MintTokenResponse
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        /// <summary>
        /// Deserialized straight from the server's expires_at; its format must be one
        /// System.Text.Json reads as a DateTimeOffset.
        /// </summary>
        [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
    }

    private sealed class ClaimRequest
    {
        [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
        [JsonPropertyName("controller_id")] public string ControllerId { get; set; } = string.Empty;
        [JsonPropertyName("public_key")] public string PublicKey { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string? Label { get; set; }
    }

    public enum ClaimOutcome
    {
        Ok,
        UnknownToken,
        ExpiredOrUsed,
        BadSignature,
        ServerError,
    }

    public sealed class ControllerInfo
    {
        [JsonPropertyName("controller_id")] public string ControllerId { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string? Label { get; set; }
        /// <summary>
        /// AddedAt and LastSeen are kept as raw strings, so no date format is imposed when reading
        /// the list.
        /// </summary>
        [JsonPropertyName("added_at")] public string? AddedAt { get; set; }
        [JsonPropertyName("last_seen")] public string? LastSeen { get; set; }
    }

    /// <summary>Pair of coordinates for one controller in a device's set.</summary>
    public sealed record ControllerPair(string ControllerIdHex, byte[] PublicKey, string? Label = null);
}
