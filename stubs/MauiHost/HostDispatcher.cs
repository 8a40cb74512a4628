// Stand-in for the platform's UI thread: one thread runs the queued work in order, as the main
// thread's message loop does.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

public sealed class HostDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>Runs the first action and then the queue on the calling thread, for ever.</summary>
    public void Run(Action first)
    {
        _thread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(this));
        first();
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR {ex}");
            }
        }
    }

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostTimer(this);

    private sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class HostTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRunning)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

public sealed class HostDispatcherProvider(HostDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher;
}
