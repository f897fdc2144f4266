// Stand-in for WPF's System.Windows.Threading.DispatcherTimer, which has no runtime off Windows: Interval, Tick,
// Start, Stop and IsEnabled as PribeVo.App's practice exam uses them. Tick is raised every Interval through the
// synchronisation context that was current at Start (the caller's thread, as WPF's dispatcher does), or on the thread
// pool when there is none.
namespace System.Windows.Threading;

public class DispatcherTimer
{
    private readonly object _sync = new();
    private Timer? _timer;
    private SynchronizationContext? _context;

    public TimeSpan Interval { get; set; }

    public bool IsEnabled
    {
        get
        {
            lock (_sync)
            {
                return _timer is not null;
            }
        }
    }

    public event EventHandler? Tick;

    /// <summary>Starting a running timer restarts its interval.</summary>
    public void Start()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _context = SynchronizationContext.Current;
            _timer = new Timer(_ => OnElapsed(), null, Interval, Interval);
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void OnElapsed()
    {
        if (!IsEnabled)
        {
            return;
        }

        if (_context is { } context)
        {
            context.Post(_ => Raise(), null);
        }
        else
        {
            Raise();
        }
    }

    /// <summary>A tick already queued when Stop ran is dropped, as WPF drops it.</summary>
    private void Raise()
    {
        if (IsEnabled)
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
