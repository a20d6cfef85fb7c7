/*
 * Keeps a current MetricsSnapshot of this machine by reading LibreHardwareMonitor sensors on a
 * one-second timer, and also builds sensor trees and text dumps on demand. StartAsync opens the
 * Computer and starts the timer. Each tick runs SafeRefresh, which updates every hardware item
 * under _hwLock, sends each one to a type-specific reader, and swaps the finished snapshot into
 * _latest. GetSensors and DiagnosticsText take the same lock and update the sensors themselves, so
 * they can run alongside the timer. StopAsync only pauses the timer; Dispose stops it and closes
 * the Computer.
 */
using System.Diagnostics;
using CyneVex.Shared;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyneVex.Agent;

/// <summary>
/// Background service that polls LibreHardwareMonitor every second and keeps a
/// fresh MetricsSnapshot available to the web layer.
/// </summary>
public sealed class HardwareMonitor : IHostedService, IDisposable
{
    /// <summary>
    /// Configured with every sensor group in the constructor, but not opened until StartAsync.
    /// Every access after that goes through _hwLock.
    /// </summary>
    private readonly Computer _computer;
    private readonly ILogger<HardwareMonitor> _log;
    private readonly FpsMonitor _fps;
    /// <summary>
    /// Stays null until StartAsync runs, so StopAsync and Dispose use null-conditional calls.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Serializes Update calls and sensor reads between timer ticks and web requests, since those
    /// can run on different threads.
    /// </summary>
    private readonly object _hwLock = new();

    /// <summary>
    /// Replaced as a whole object on each successful refresh and never changed in place. Volatile
    /// lets readers on other threads see the newest reference without taking the lock.
    /// </summary>
    private volatile MetricsSnapshot _latest = new();

    public HardwareMonitor(ILogger<HardwareMonitor> log, FpsMonitor fps)
    {
        _log = log;
        _fps = fps;
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true, // fans
            IsNetworkEnabled = true,
            IsStorageEnabled = true,
            IsBatteryEnabled = true,
            IsPsuEnabled = true
        };
    }

    /// <summary>
    /// Before the first tick completes, this returns the empty snapshot set by the field
    /// initializer. After a failed tick it keeps returning the previous snapshot.
    /// </summary>
    public MetricsSnapshot Latest => _latest;

    /// <summary>Raw dump of every sensor on every device — for support/diagnostics.</summary>
    public string DiagnosticsText()
    {
        // The FPS, foreground app, elevation and fan-status lines are written outside the lock, so
        // they appear even if the sensor section fails.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"FPS (foreground): {_fps.CurrentFps}");
        sb.AppendLine($"Foreground PID:   {ForegroundApp.GetPid()}");
        sb.AppendLine($"Foreground app:   {ForegroundApp.Get()}");
        sb.AppendLine($"Elevated (admin): {IsElevated()}");
        sb.AppendLine();
        sb.AppendLine("ASUS WMI fans (DSTS):");
        foreach (var (label, dev) in AsusFan.FanIds)
            sb.AppendLine($"  {label} [0x{dev:X8}]: status=0x{AsusFan.ReadStatus(dev):X8}");
        sb.AppendLine();
        // A sensor error is written into the text rather than thrown. The caller gets everything
        // written up to that point, followed by the error message.
        try
        {
            lock (_hwLock)
            {
                _computer.Accept(new UpdateVisitor());
                foreach (var hw in _computer.Hardware)
                    DumpHardware(hw, sb, 0);
            }
        }
        catch (Exception ex) { sb.AppendLine("Sensor read error: " + ex.Message); }
        return sb.ToString();
    }

    /// <summary>Structured sensor tree for the dashboard's sensor explorer.</summary>
    public List<HardwareNode> GetSensors()
    {
        var result = new List<HardwareNode>();
        // On an exception, the warning is logged and the nodes built so far are returned, so the
        // list can be partial or empty.
        try
        {
            lock (_hwLock)
            {
                _computer.Accept(new UpdateVisitor());
                foreach (var hw in _computer.Hardware)
                    if (hw.HardwareType != HardwareType.Network) // network adapters are left out of the tree
                        result.Add(BuildNode(hw));
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "Sensor tree failed"); }
        return result;
    }

    /// <summary>
    /// Builds the node recursively, one level per sub-hardware. Sensors are sorted by type and then
    /// index. A blank sensor name is replaced by the type name. NaN and infinite readings become
    /// null, and other readings are rounded to one decimal, so 45.67 becomes 45.7.
    /// </summary>
    private static HardwareNode BuildNode(IHardware hw)
    {
        var node = new HardwareNode { Name = hw.Name, Type = hw.HardwareType.ToString() };
        foreach (var s in hw.Sensors.OrderBy(s => s.SensorType).ThenBy(s => s.Index))
        {
            node.Sensors.Add(new SensorReading
            {
                Name = string.IsNullOrWhiteSpace(s.Name) ? s.SensorType.ToString() : s.Name,
                Type = s.SensorType.ToString(),
                Value = s.Value is float f && !float.IsNaN(f) && !float.IsInfinity(f)
                    ? Math.Round(f, 1) : null,
                Unit = UnitFor(s.SensorType)
            });
        }
        foreach (var sub in hw.SubHardware)
            node.SubHardware.Add(BuildNode(sub));
        return node;
    }

    /// <summary>
    /// Sensor types not listed here get an empty unit string.
    /// </summary>
    private static string UnitFor(SensorType t) => t switch
    {
        SensorType.Temperature => "°C",
        SensorType.Fan => "RPM",
        SensorType.Load => "%",
        SensorType.Control => "%",
        SensorType.Level => "%",
        SensorType.Clock => "MHz",
        SensorType.Voltage => "V",
        SensorType.Current => "A",
        SensorType.Power => "W",
        SensorType.Energy => "mWh",
        SensorType.Data => "GB",
        SensorType.SmallData => "MB",
        SensorType.Throughput => "B/s",
        SensorType.Frequency => "Hz",
        SensorType.Flow => "L/h",
        _ => ""
    };

    /// <summary>
    /// Indents two spaces per depth level. Sensors are sorted by the text of their type name, so
    /// "Clock" comes before "Load". A null value prints as a dash, and "0.##" prints 45.678 as
    /// 45.68.
    /// </summary>
    private static void DumpHardware(IHardware hw, System.Text.StringBuilder sb, int depth)
    {
        var indent = new string(' ', depth * 2);
        sb.AppendLine($"{indent}[{hw.HardwareType}] {hw.Name}");
        foreach (var s in hw.Sensors.OrderBy(x => x.SensorType.ToString()).ThenBy(x => x.Name))
            sb.AppendLine($"{indent}   {s.SensorType,-12} {s.Name} = {(s.Value.HasValue ? s.Value.Value.ToString("0.##") : "—")}");
        foreach (var sub in hw.SubHardware)
            DumpHardware(sub, sb, depth + 1);
    }

    /// <summary>
    /// Any failure to read the current Windows identity is reported as not elevated.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }


    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A failure to open is only logged, and the timer starts anyway. Later ticks then fail or
        // find no hardware, and SafeRefresh logs each failure.
        try
        {
            _computer.Open();
            _computer.Accept(new UpdateVisitor());
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open hardware monitor. Are you running as administrator?");
        }
        // The due time of zero makes the first refresh run right away on a thread-pool thread,
        // then once a second after that.
        _timer = new System.Threading.Timer(_ => SafeRefresh(), null,
            TimeSpan.Zero, TimeSpan.FromSeconds(1));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Pauses the timer without disposing it. Dispose releases it and closes the hardware.
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    private void SafeRefresh()
    {
        // The assignment only happens when Refresh returns. A failed tick therefore leaves the
        // previous snapshot in place.
        try { _latest = Refresh(); }
        catch (Exception ex) { _log.LogWarning(ex, "Sensor refresh failed"); }
    }

    private MetricsSnapshot Refresh()
    {
        // If a tick takes longer than the period, the next callback waits here rather than
        // updating the hardware at the same time.
        lock (_hwLock) return RefreshLocked();
    }

    private MetricsSnapshot RefreshLocked()
    {
        // Updates every sensor once, so all the readers below see values from the same pass.
        _computer.Accept(new UpdateVisitor());

        var snapshot = new MetricsSnapshot
        {
            TimestampUtc = DateTime.UtcNow,
            MachineName = Environment.MachineName,
            OsName = GetOsName(),
            UptimeSeconds = Environment.TickCount64 / 1000.0,
            ProcessCount = CountProcesses(),
            ForegroundApp = ForegroundApp.Get()
        };

        double fsFps = 0; // hardware FPS sensor, if GPU software exposes one

        // Memory, network and storage readers write into shared snapshot objects. When several
        // devices of one type exist, each reader decides how their values combine.
        foreach (var hw in _computer.Hardware)
        {
            switch (hw.HardwareType)
            {
                case HardwareType.Cpu:
                    ReadCpu(hw, snapshot.Cpu);
                    break;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    var gpu = new GpuInfo();
                    ReadGpu(hw, gpu);
                    // Takes the highest FPS sensor across all GPUs. A GPU with no FPS sensor
                    // contributes 0, which Math.Max ignores.
                    fsFps = Math.Max(fsFps, ReadFullscreenFps(hw));
                    // prefer the GPU with most memory
                    if (snapshot.Gpu.Name.Length == 0 ||
                        (gpu.MemoryTotalMb ?? 0) > (snapshot.Gpu.MemoryTotalMb ?? 0))
                        snapshot.Gpu = gpu;
                    break;
                case HardwareType.Memory:
                    ReadMemory(hw, snapshot.Memory);
                    break;
                case HardwareType.Network:
                    ReadNetwork(hw, snapshot.Network);
                    break;
                case HardwareType.Storage:
                    ReadStorageActivity(hw, snapshot.Disk);
                    break;
            }
        }

        // Fans are collected in a separate pass so that fan sensors on every hardware type and
        // sub-hardware are included, not only the types handled above.
        foreach (var hw in _computer.Hardware)
            CollectFansRecursive(hw, snapshot.Fans);

        // Fall back to the ASUS WMI fan readings when no fan sensors were found
        if (snapshot.Fans.Count == 0)
            snapshot.Fans.AddRange(AsusFan.Read());

        // Prefer the FPS monitor's value for the foreground app; the hardware
        // FPS sensor is a fallback.
        int hookFps = _fps.CurrentFps;
        // For example, a hook value of 0 with a sensor value of 58 gives 58. If both are 0, Fps is
        // null.
        snapshot.Fps = hookFps > 0 ? hookFps : (fsFps > 0 ? fsFps : null);

        // Runs last and overwrites the disk name with the system drive, while the activity and
        // temperature from the storage sensors are kept.
        ReadSystemDriveSpace(snapshot.Disk);

        return snapshot;
    }

    private static int CountProcesses()
    {
        // Each Process object is disposed after counting. Any failure to enumerate gives 0.
        try { var p = Process.GetProcesses(); int n = p.Length; foreach (var x in p) x.Dispose(); return n; }
        catch { return 0; }
    }

    private static string GetOsName()
    {
        var v = Environment.OSVersion.Version;
        // Any build number below 22000, including earlier Windows versions, is reported as
        // "Windows 10".
        return v.Build >= 22000 ? "Windows 11" : "Windows 10";
    }

    private static void ReadCpu(IHardware hw, CpuInfo cpu)
    {
        cpu.Name = hw.Name;
        var clocks = new List<float>();
        // Keyed by core and thread numbers so CoreLoads comes out in numeric order, as explained
        // at the regex below.
        var cores = new SortedDictionary<(int Core, int Thread), double>();
        foreach (var s in hw.Sensors)
        {
            if (s.Value == null) continue;
            var v = s.Value.Value;
            switch (s.SensorType)
            {
                case SensorType.Load:
                    // The "Total" check runs first, so a total-load sensor is never added to the
                    // per-core list.
                    if (s.Name.Contains("Total"))
                        cpu.LoadPercent = Math.Round(v, 1);
                    else if (s.Name.StartsWith("CPU Core #"))
                    {
                        // key the load by the numbers in the sensor name: "CPU Core #12" keys as
                        // (12, 0) and "CPU Core #1 Thread #2" as (1, 2). The sorted dictionary then
                        // orders CoreLoads numerically, with 2 before 10. A repeated key keeps the
                        // last value.
                        var nums = System.Text.RegularExpressions.Regex.Matches(s.Name, @"\d+");
                        // A name with no digits, such as "CPU Core #" alone, is skipped.
                        if (nums.Count > 0)
                            cores[(int.Parse(nums[0].Value), nums.Count > 1 ? int.Parse(nums[1].Value) : 0)] = Math.Round(v, 0);
                    }
                    break;
                case SensorType.Temperature:
                    // When several sensors match, the last one read wins.
                    if (s.Name.Contains("Package") || s.Name.Contains("Tdie") || s.Name.Contains("Tctl"))
                        cpu.TemperatureC = Math.Round(v, 1);
                    break;
                case SensorType.Clock:
                    if (s.Name.StartsWith("CPU Core"))
                        clocks.Add(v);
                    break;
                case SensorType.Power:
                    if (s.Name.Contains("Package"))
                        cpu.PowerWatts = Math.Round(v, 1);
                    break;
            }
        }
        // For example, core clocks of 4000, 4200 and 4100 average to 4100 MHz. With no core
        // clocks, ClockMhz is left unchanged.
        if (clocks.Count > 0) cpu.ClockMhz = Math.Round(clocks.Average(), 0);
        // Assigned on every call, so a CPU with no per-core load sensors ends up with an empty
        // list.
        cpu.CoreLoads = cores.Values.ToList();
    }

    private static void ReadGpu(IHardware hw, GpuInfo gpu)
    {
        gpu.Name = hw.Name;
        foreach (var s in hw.Sensors)
        {
            if (s.Value == null) continue;
            var v = s.Value.Value;
            switch (s.SensorType)
            {
                // Load, temperature and clock need an exact "GPU Core" name. Power accepts either
                // name form, and when several sensors match, the last one read wins.
                case SensorType.Load when s.Name == "GPU Core":
                    gpu.LoadPercent = Math.Round(v, 1);
                    break;
                case SensorType.Temperature when s.Name == "GPU Core":
                    gpu.TemperatureC = Math.Round(v, 1);
                    break;
                case SensorType.Clock when s.Name == "GPU Core":
                    gpu.CoreClockMhz = Math.Round(v, 0);
                    break;
                case SensorType.Power when s.Name.Contains("Package") || s.Name == "GPU Power":
                    gpu.PowerWatts = Math.Round(v, 1);
                    break;
                case SensorType.SmallData:
                    if (s.Name == "GPU Memory Used") gpu.MemoryUsedMb = Math.Round(v, 0);
                    else if (s.Name == "GPU Memory Total") gpu.MemoryTotalMb = Math.Round(v, 0);
                    break;
            }
        }
    }

    /// <summary>FPS sensors exposed by GPU software (MSI Afterburner, etc.).</summary>
    private static double ReadFullscreenFps(IHardware hw)
    {
        // Returns the first Factor sensor whose name contains "FPS" with a positive value, rounded
        // to whole frames. Returns 0 when none matches.
        foreach (var s in hw.Sensors)
            if (s.SensorType == SensorType.Factor &&
                s.Name.Contains("FPS", StringComparison.OrdinalIgnoreCase) &&
                s.Value is float v && v > 0 && !float.IsNaN(v))
                return Math.Round(v, 0);
        return 0;
    }

    private static void ReadMemory(IHardware hw, MemoryInfo mem)
    {
        // A missing sensor counts as 0. The total is derived from used plus available, so 10.24
        // and 21.5 give a total of 31.7.
        float used = 0, available = 0;
        foreach (var s in hw.Sensors)
        {
            if (s.Value == null) continue;
            if (s.SensorType == SensorType.Data && s.Name == "Memory Used") used = s.Value.Value;
            else if (s.SensorType == SensorType.Data && s.Name == "Memory Available") available = s.Value.Value;
        }
        mem.UsedGb = Math.Round(used, 1);
        mem.TotalGb = Math.Round(used + available, 1);
    }

    private static void ReadNetwork(IHardware hw, NetworkInfo net)
    {
        // Aggregate: pick the busiest interface’s download/upload
        foreach (var s in hw.Sensors)
        {
            if (s.Value == null) continue;
            if (s.SensorType == SensorType.Throughput)
            {
                // For example, 12,500,000 B/s × 8 / 1,000,000 = 100 Mbit/s.
                double mbps = s.Value.Value * 8.0 / 1_000_000.0; // B/s -> Mbit/s
                // The comparison is against the values left by earlier adapters, so the busiest
                // one wins, and on a tie the later adapter wins. InterfaceName follows download
                // only, so the upload figure can come from a different adapter.
                if (s.Name.Contains("Download") && mbps >= net.DownloadMbps)
                {
                    net.DownloadMbps = Math.Round(mbps, 2);
                    net.InterfaceName = hw.Name;
                }
                else if (s.Name.Contains("Upload") && mbps >= net.UploadMbps)
                    net.UploadMbps = Math.Round(mbps, 2);
            }
        }
    }

    private static void ReadStorageActivity(IHardware hw, DiskInfo disk)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value == null) continue;
            if (s.SensorType == SensorType.Load && s.Name.Contains("Total Activity"))
                disk.ActivityPercent = Math.Max(disk.ActivityPercent ?? 0, Math.Round(s.Value.Value, 0));
            else if (s.SensorType == SensorType.Temperature)
            {
                // Only the first temperature across all drives is kept.
                if (disk.TemperatureC == null)
                    disk.TemperatureC = Math.Round(s.Value.Value, 0);
            }
        }
    }

    private static void ReadSystemDriveSpace(DiskInfo disk)
    {
        try
        {
            // Falls back to "C:\" if the system directory has no root. A drive that is not ready
            // leaves the disk fields unchanged.
            var drive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var di = new DriveInfo(drive);
            if (di.IsReady)
            {
                disk.Name = drive.TrimEnd('\\');
                // Uses decimal gigabytes, so 512,000,000,000 bytes shows as 512.0.
                disk.TotalGb = Math.Round(di.TotalSize / 1_000_000_000.0, 1);
                disk.UsedGb = Math.Round((di.TotalSize - di.TotalFreeSpace) / 1_000_000_000.0, 1);
            }
        }
        catch { /* ignore */ }
    }

    private static void CollectFansRecursive(IHardware hw, List<FanInfo> fans)
    {
        // Only control sensors on this device that have a value can be matched. Sub-hardware
        // duties are matched when the recursion reaches that sub-hardware.
        var duties = hw.Sensors.Where(s => s.SensorType == SensorType.Control && s.Value is float).ToList();
        foreach (var s in hw.Sensors)
        {
            // Fans reading null or 0 RPM, such as stopped or unconnected headers, are left out.
            if (s.SensorType != SensorType.Fan || s.Value == null || s.Value.Value <= 0) continue;
            // match duty % by the digits in the name (e.g. "#1")
            var duty = duties.FirstOrDefault(c => DigitsOf(c.Name) == DigitsOf(s.Name));
            fans.Add(new FanInfo
            {
                Name = string.IsNullOrWhiteSpace(s.Name) ? hw.Name : s.Name,
                Rpm = Math.Round(s.Value.Value, 0),
                PercentDuty = duty?.Value is float f ? Math.Round(f, 0) : null
            });
        }
        // Recurses so that fans on sensor chips under the motherboard are also collected.
        foreach (var sub in hw.SubHardware)
            CollectFansRecursive(sub, fans);
    }

    /// <summary>
    /// Joins every digit in the name, so "Fan #1 #2" gives "12". A name with no digits gives an
    /// empty string, which matches the first duty sensor that also has no digits.
    /// </summary>
    private static string DigitsOf(string s) => new(s.Where(char.IsDigit).ToArray());

    public void Dispose()
    {
        _timer?.Dispose();
        // Close failures are ignored so Dispose does not throw.
        try { _computer.Close(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Used by every update path: VisitComputer walks the top-level hardware, and VisitHardware
    /// updates each device before recursing into its sub-hardware. Sensors and parameters need no
    /// action because updating the device refreshes their values.
    /// </summary>
    private sealed class UpdateVisitor : LibreHardwareMonitor.Hardware.IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
                sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }
}
