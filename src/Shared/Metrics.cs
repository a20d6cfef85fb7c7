namespace CyneVex.Shared;

/// <summary>One reading of the whole PC, published by the hardware monitor once a second.</summary>
public sealed class MetricsSnapshot
{
    public DateTime TimestampUtc { get; set; }
    public string MachineName { get; set; } = "";
    public string OsName { get; set; } = "";
    public double UptimeSeconds { get; set; }
    public int ProcessCount { get; set; }
    public string? ForegroundApp { get; set; }
    public double? Fps { get; set; }
    public CpuInfo Cpu { get; set; } = new();
    public GpuInfo Gpu { get; set; } = new();
    public MemoryInfo Memory { get; set; } = new();
    public NetworkInfo Network { get; set; } = new();
    public DiskInfo Disk { get; set; } = new();
    public List<FanInfo> Fans { get; set; } = new();
}

public sealed class CpuInfo
{
    public string Name { get; set; } = "";
    public double LoadPercent { get; set; }
    public double? TemperatureC { get; set; }
    public double? ClockMhz { get; set; }
    public double? PowerWatts { get; set; }
    public List<double> CoreLoads { get; set; } = new();
}

public sealed class GpuInfo
{
    public string Name { get; set; } = "";
    public double LoadPercent { get; set; }
    public double? TemperatureC { get; set; }
    public double? CoreClockMhz { get; set; }
    public double? PowerWatts { get; set; }
    public double? MemoryUsedMb { get; set; }
    public double? MemoryTotalMb { get; set; }
}

public sealed class MemoryInfo
{
    public double UsedGb { get; set; }
    public double TotalGb { get; set; }
    /// <summary>Derived from UsedGb and TotalGb; 0 while no total is known.</summary>
    public double LoadPercent => TotalGb > 0 ? Math.Round(UsedGb / TotalGb * 100, 1) : 0;
}

public sealed class NetworkInfo
{
    public string? InterfaceName { get; set; }
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
}

public sealed class DiskInfo
{
    public string? Name { get; set; }
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
    public double? ActivityPercent { get; set; }
    public double? TemperatureC { get; set; }
}

public sealed class FanInfo
{
    public string Name { get; set; } = "";
    public double Rpm { get; set; }
    public double? PercentDuty { get; set; }
}

/// <summary>A device in the sensor explorer tree.</summary>
public sealed class HardwareNode
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public List<SensorReading> Sensors { get; set; } = new();
    public List<HardwareNode> SubHardware { get; set; } = new();
}

public sealed class SensorReading
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double? Value { get; set; }
    public string Unit { get; set; } = "";
}
