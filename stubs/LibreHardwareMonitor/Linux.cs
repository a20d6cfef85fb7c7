// Stand-in for LibreHardwareMonitorLib: the Linux readers behind Computer (see Hardware.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

/// <summary>Load from /proc/stat deltas, clocks from /proc/cpuinfo, package temperature from
/// /sys/class/thermal.</summary>
internal sealed class LinuxCpu : Hardware
{
    private readonly Sensor _total;
    private readonly Sensor[] _loads, _clocks;
    private readonly Sensor? _temp;
    private readonly string? _thermal;
    private long[][]? _last;   // [cpu line][busy, all] at the last reading of each line

    public LinuxCpu() : base(CpuInfo().FirstOrDefault(kv => kv.Key == "model name").Value ?? "CPU", HardwareType.Cpu)
    {
        _total = Add("CPU Total", SensorType.Load);
        int cores = Stat().Length - 1;
        _loads = Enumerable.Range(1, cores).Select(i => Add($"CPU Core #{i}", SensorType.Load)).ToArray();
        _clocks = Enumerable.Range(1, cores).Select(i => Add($"CPU Core #{i}", SensorType.Clock)).ToArray();
        var zones = Directory.Exists("/sys/class/thermal")
            ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").Where(z => File.Exists(Path.Combine(z, "temp"))).ToList()
            : new List<string>();
        // The x86 package zone is the package temperature; any other zone stands in for it.
        _thermal = zones.FirstOrDefault(z => Read(Path.Combine(z, "type")).Trim() == "x86_pkg_temp") ?? zones.FirstOrDefault();
        if (_thermal != null) _temp = Add("CPU Package", SensorType.Temperature);
    }

    public override void Update()
    {
        var now = Stat();
        if (_last == null || _last.Length != now.Length) _last = now;
        for (int i = 0; i < now.Length; i++)
        {
            long all = now[i][1] - _last[i][1];
            if (all <= 0) continue;   // no time has passed on this line yet: keep its baseline
            float load = 100f * (now[i][0] - _last[i][0]) / all;
            if (i == 0) _total.Value = load;
            else if (i - 1 < _loads.Length) _loads[i - 1].Value = load;
            _last[i] = now[i];
        }

        var mhz = CpuInfo().Where(kv => kv.Key == "cpu MHz").Select(kv => Parse(kv.Value)).ToList();
        for (int i = 0; i < _clocks.Length && i < mhz.Count; i++) _clocks[i].Value = mhz[i];

        if (_temp != null && long.TryParse(Read(Path.Combine(_thermal!, "temp")).Trim(), out long milli))
            _temp.Value = milli / 1000f;
    }

    /// <summary>The "cpu" and "cpuN" lines of /proc/stat as [busy, all] jiffies.</summary>
    private static long[][] Stat() =>
        Lines("/proc/stat").Where(l => l.StartsWith("cpu"))
            .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray())
            .Select(v => new[] { v.Sum() - v[3] - (v.Length > 4 ? v[4] : 0), v.Sum() })   // idle and iowait are not busy
            .ToArray();

    private static IEnumerable<KeyValuePair<string, string>> CpuInfo() =>
        Lines("/proc/cpuinfo").Where(l => l.Contains(':'))
            .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf(':')).Trim(), l.Substring(l.IndexOf(':') + 1).Trim()));

    internal static string[] Lines(string path) => File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
    internal static string Read(string path) { try { return File.ReadAllText(path); } catch { return ""; } }
    internal static float Parse(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}

/// <summary>"Memory Used" and "Memory Available" in GB from /proc/meminfo.</summary>
internal sealed class LinuxMemory : Hardware
{
    private readonly Sensor _used, _available;

    public LinuxMemory() : base("Generic Memory", HardwareType.Memory)
    {
        _used = Add("Memory Used", SensorType.Data);
        _available = Add("Memory Available", SensorType.Data);
    }

    public override void Update()
    {
        var kb = LinuxCpu.Lines("/proc/meminfo").Select(l => l.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2).ToDictionary(p => p[0], p => long.Parse(p[1]));
        if (!kb.TryGetValue("MemTotal", out long total) || !kb.TryGetValue("MemAvailable", out long available)) return;
        _available.Value = available / 1048576f;
        _used.Value = (total - available) / 1048576f;
    }
}

/// <summary>One adapter: download and upload speed in B/s from /proc/net/dev deltas.</summary>
internal sealed class LinuxNetwork : Hardware
{
    private readonly Sensor _down, _up;
    private long _rx = -1, _tx;
    private DateTime _at;

    private LinuxNetwork(string name) : base(name, HardwareType.Network)
    {
        _up = Add("Upload Speed", SensorType.Throughput);
        _down = Add("Download Speed", SensorType.Throughput);
    }

    /// <summary>Every interface but loopback.</summary>
    public static IEnumerable<IHardware> All() => Counters().Keys.Where(n => n != "lo").Select(n => new LinuxNetwork(n));

    public override void Update()
    {
        if (!Counters().TryGetValue(Name, out var c)) return;
        var now = DateTime.UtcNow;
        double seconds = (now - _at).TotalSeconds;
        if (_rx >= 0 && seconds > 0)
        {
            _down.Value = (float)((c.Rx - _rx) / seconds);
            _up.Value = (float)((c.Tx - _tx) / seconds);
        }
        (_rx, _tx, _at) = (c.Rx, c.Tx, now);
    }

    /// <summary>Received and sent byte counters by interface name.</summary>
    private static Dictionary<string, (long Rx, long Tx)> Counters() =>
        LinuxCpu.Lines("/proc/net/dev").Where(l => l.Contains(':'))
            .Select(l => (Name: l.Substring(0, l.IndexOf(':')).Trim(),
                          F: l.Substring(l.IndexOf(':') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            .ToDictionary(x => x.Name, x => (long.Parse(x.F[0]), long.Parse(x.F[8])));
}

/// <summary>One whole disk: "Total Activity" is the share of time it spent on I/O, from
/// /proc/diskstats.</summary>
internal sealed class LinuxStorage : Hardware
{
    private readonly Sensor _activity;
    private long _busyMs = -1;
    private DateTime _at;

    private LinuxStorage(string name) : base(name, HardwareType.Storage) => _activity = Add("Total Activity", SensorType.Load);

    /// <summary>The block devices in /sys/block, less loop and RAM disks.</summary>
    public static IEnumerable<IHardware> All() =>
        (Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : Array.Empty<string>())
            .Select(Path.GetFileName).Where(n => !n!.StartsWith("loop") && !n.StartsWith("ram"))
            .Select(n => new LinuxStorage(n!));

    public override void Update()
    {
        var fields = LinuxCpu.Lines("/proc/diskstats").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(f => f.Length > 12 && f[2] == Name);
        if (fields is null) return;
        long busy = long.Parse(fields[12]);   // milliseconds spent doing I/O
        var now = DateTime.UtcNow;
        double ms = (now - _at).TotalMilliseconds;
        if (_busyMs >= 0 && ms > 0) _activity.Value = (float)Math.Min(100, (busy - _busyMs) * 100 / ms);
        (_busyMs, _at) = (busy, now);
    }
}
