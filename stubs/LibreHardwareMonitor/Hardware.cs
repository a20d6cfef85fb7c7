// Stand-in for LibreHardwareMonitorLib, which is not served. It gives only the members that
// CyneVex's HardwareMonitor uses, and reads live values from Linux /proc and /sys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Network, Storage }

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level,
    Factor, Data, SmallData, Throughput, Energy
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IParameter { }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    int Index { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface IComputer
{
    IList<IHardware> Hardware { get; }
    void Traverse(IVisitor visitor);
}

/// <summary>The machine's hardware; each part is there only when its flag is set before Open.</summary>
public sealed class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        if (IsCpuEnabled) _hardware.Add(new LinuxCpu());
        if (IsMemoryEnabled) _hardware.Add(new LinuxMemory());
        if (IsNetworkEnabled) _hardware.AddRange(LinuxNetwork.All());
        if (IsStorageEnabled) _hardware.AddRange(LinuxStorage.All());
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hw in _hardware) hw.Accept(visitor);
    }
}

internal sealed class Sensor : ISensor
{
    public Sensor(string name, SensorType type, int index) { Name = name; SensorType = type; Index = index; }
    public string Name { get; }
    public SensorType SensorType { get; }
    public int Index { get; }
    public float? Value { get; set; }
}

internal abstract class Hardware : IHardware
{
    protected readonly List<Sensor> Readings = new();

    protected Hardware(string name, HardwareType type) { Name = name; HardwareType = type; }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public ISensor[] Sensors => Readings.ToArray<ISensor>();
    public IHardware[] SubHardware => Array.Empty<IHardware>();
    public abstract void Update();
    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    protected Sensor Add(string name, SensorType type)
    {
        var s = new Sensor(name, type, Readings.Count(r => r.SensorType == type));
        Readings.Add(s);
        return s;
    }
}
