using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyneVex.Agent;

/// <summary>
/// Counts DXGI Present events per process from an ETW session, so HardwareMonitor can report the
/// foreground app's frame rate.
/// </summary>
public sealed class FpsMonitor : IHostedService, IDisposable
{
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private const int PresentStart = 42;

    private readonly ILogger<FpsMonitor> _log;
    /// <summary>Present times (TickCount64 ms) by process id, kept for the last second.</summary>
    private readonly Dictionary<int, Queue<long>> _presents = new();
    private TraceEventSession? _session;

    public FpsMonitor(ILogger<FpsMonitor> log) => _log = log;

    /// <summary>Presents in the last second for the foreground process; 0 when there is no
    /// reading.</summary>
    public int CurrentFps
    {
        get
        {
            int pid = ForegroundApp.GetPid();
            lock (_presents)
                return pid != 0 && _presents.TryGetValue(pid, out var q) ? Prune(q, Environment.TickCount64) : 0;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!EtwAvailable())
        {
            _log.LogInformation("ETW is not available (not elevated, or not Windows); no FPS reading.");
            return Task.CompletedTask;
        }
        try
        {
            var session = _session = new TraceEventSession("CyneVexFps");
            session.EnableProvider(DxgiProvider);
            session.Source.AllEvents += OnEvent;
            new Thread(() =>
            {
                try { session.Source.Process(); }
                catch (Exception ex) { _log.LogWarning(ex, "FPS session ended"); }
            }) { IsBackground = true, Name = "CyneVex-Fps" }.Start();
        }
        catch (Exception ex) { _log.LogWarning(ex, "Could not start the FPS session"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Under Mono IsElevated throws (there is no advapi32), and a TraceEventSession constructed
    /// there kills the process from its finalizer, so no session is built unless this says yes.
    /// </summary>
    private static bool EtwAvailable()
    {
        try { return TraceEventSession.IsElevated() == true; }
        catch { return false; }
    }

    private void OnEvent(TraceEvent e)
    {
        if (e.ProviderGuid != DxgiProvider || (int)e.ID != PresentStart) return;
        long now = Environment.TickCount64;
        lock (_presents)
        {
            if (!_presents.TryGetValue(e.ProcessID, out var q)) _presents[e.ProcessID] = q = new Queue<long>();
            q.Enqueue(now);
            Prune(q, now);
        }
    }

    private static int Prune(Queue<long> q, long now)
    {
        while (q.Count > 0 && now - q.Peek() > 1000) q.Dequeue();
        return q.Count;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }
}
