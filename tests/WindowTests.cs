/*
 * Checks the status window and the hardware readings behind it. OpenWindow waits for a CPU and
 * memory reading, stops the HardwareMonitor so Latest no longer changes, and builds a StatusForm
 * from it. The tests walk the control tree to find dial cards by their title label and read each
 * gauge's CenterText through reflection. Other tests use the monitor alone: CPU load under busy
 * threads, core ordering through the private ReadCpu with fake LibreHardwareMonitor sensors, and
 * memory figures compared against /proc/meminfo.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using CyneVex.Shared;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace CyneVex.Agent.Tests;

/// <summary>The status window and the snapshot it shows (build-and-start issue).</summary>
public class WindowTests
{
    /// <summary>
    /// Both layout tests write this file in the settings folder before building the Agent and the
    /// window.
    /// </summary>
    private static readonly string OrderFile = Path.Combine(TestEnv.Settings, "dial_order.json");

    /// <summary>The window as Program builds it, once the monitor has a reading; the monitor is
    /// stopped so the snapshot on the dials is the one the test reads.</summary>
    private static (StatusForm Form, MetricsSnapshot Snapshot) OpenWindow(Agent agent)
    {
        var hw = agent.Get<HardwareMonitor>();
        // Waits for a CPU name and a memory total, so the dials show real values.
        Wait.Until(() => hw.Latest.Cpu.Name.Length > 0 && hw.Latest.Memory.TotalGb > 0);
        hw.StopAsync(default).Wait();
        // The short pause gives any reading already in progress time to land before Latest is
        // captured.
        Thread.Sleep(200);
        var form = new StatusForm(hw, agent.Get<SecurityService>(), Program.Address(agent.Port), () => agent.Host.StopAsync());
        return (form, hw.Latest);
    }

    /// <summary>
    /// A depth-first walk that yields each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>The dial card titled <paramref name="title"/>.</summary>
    private static Control Card(Form form, string title) =>
        All(form).First(c => c.Controls.Cast<Control>().Any(x => x is Label && x.Text == title));

    private static string DialText(Form form, string title)
    {
        // Single throws unless the card holds exactly one control whose type is named
        // GaugeControl. Its CenterText field is read by reflection.
        var gauge = Card(form, title).Controls.Cast<Control>().Single(c => c.GetType().Name == "GaugeControl");
        return (string)gauge.GetType().GetField("CenterText")!.GetValue(gauge)!;
    }

    [Fact]
    public void Window_shows_the_snapshot_the_paired_count_and_the_saved_dial_order()
    {
        Directory.CreateDirectory(TestEnv.Settings);
        File.WriteAllText(OrderFile, JsonSerializer.Serialize(new[] { "fps", "mem", "gpu", "cpu" }));
        using var agent = new Agent();
        var sec = agent.Get<SecurityService>();
        sec.UnpairAll();
        Assert.NotNull(sec.ConfirmPin(sec.GeneratePin()));

        var (form, m) = OpenWindow(agent);
        using (form)
        {
            // Dial text is the load rounded to a whole number, for example 42.6 shows as 43. FPS
            // with no reading shows a dash.
            Assert.Equal($"{m.Cpu.LoadPercent:0}", DialText(form, "CPU"));
            Assert.Equal($"{m.Memory.LoadPercent:0}", DialText(form, "MEMORY"));
            Assert.Equal("—", DialText(form, "FPS"));
            Assert.Contains(All(form), c => c.Text == "1 PAIRED");
            Assert.Contains(All(form), c => c.Text == m.MachineName);
            Assert.Contains(All(form), c => c.Text == $"http://{new Uri(Program.Address(agent.Port)).Host}:{agent.Port}");
            // Saved order fps, mem, gpu, cpu: FPS takes the first slot, CPU the last.
            Assert.Equal(new Point(18, 188), Card(form, "FPS").Location);
            // With two columns, the second column's x is 18 + card width 196 + gap 12 = 226, and
            // the second row's y is 188 + 152 = 340. The fourth slot is therefore (226, 340).
            Assert.Equal(new Point(18 + 196 + 12, 188 + 152), Card(form, "CPU").Location);
        }
        sec.UnpairAll();
    }

    [Fact]
    public void An_invalid_saved_order_falls_back_to_the_dial_order()
    {
        Directory.CreateDirectory(TestEnv.Settings);
        // The duplicate cpu and missing fps make this order invalid, so the default puts CPU in
        // the first slot and FPS in the fourth.
        File.WriteAllText(OrderFile, JsonSerializer.Serialize(new[] { "cpu", "cpu", "gpu", "mem" }));
        using var agent = new Agent();
        var (form, _) = OpenWindow(agent);
        using (form)
        {
            Assert.Equal(new Point(18, 188), Card(form, "CPU").Location);
            Assert.Equal(new Point(18 + 196 + 12, 188 + 152), Card(form, "FPS").Location);
            Assert.Contains(All(form), c => c.Text == "NOT PAIRED");
        }
        // Removing the file makes later windows use the default order.
        File.Delete(OrderFile);
    }

    [Fact]
    public void Cpu_load_comes_from_the_stand_in_computer_and_rises_under_load()
    {
        using var agent = new Agent();
        var hw = agent.Get<HardwareMonitor>();
        // Waits until there is one core load per logical processor.
        Wait.Until(() => hw.Latest.Cpu.CoreLoads.Count == Environment.ProcessorCount);
        Assert.NotEqual("", hw.Latest.Cpu.Name);

        using var stop = new CancellationTokenSource();
        // One busy-loop task per processor drives the load up. The finally cancels and joins them
        // even if the wait times out.
        var spinners = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(_ => Task.Run(() => { while (!stop.IsCancellationRequested) { } })).ToArray();
        try { Wait.Until(() => hw.Latest.Cpu.LoadPercent > 60, seconds: 8); }
        finally { stop.Cancel(); Task.WaitAll(spinners); }
        // Even at full load the figure stays within 0 to 100.
        Assert.InRange(hw.Latest.Cpu.LoadPercent, 0, 100);
    }

    /// <summary>
    /// A minimal load sensor that returns the name and value it was given.
    /// </summary>
    private sealed class Load : ISensor
    {
        public Load(string name, float value) { Name = name; Value = value; }
        public string Name { get; }
        public SensorType SensorType => SensorType.Load;
        public int Index => 0;
        public float? Value { get; }
    }

    /// <summary>A CPU with only the given load sensors.</summary>
    private sealed class Cpu : IHardware
    {
        public Cpu(params ISensor[] sensors) => Sensors = sensors;
        public string Name => "CPU";
        public HardwareType HardwareType => HardwareType.Cpu;
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware => Array.Empty<IHardware>();
        /// <summary>
        /// Update and Accept do nothing, so ReadCpu sees only the sensors passed in.
        /// </summary>
        public void Update() { }
        public void Accept(IVisitor visitor) { }
    }

    [Fact]
    public void Core_loads_are_ordered_by_core_then_thread()
    {
        // A hybrid CPU: cores with two threads beside single-thread cores.
        var hw = new Cpu(new Load("CPU Core #12", 9), new Load("CPU Core #1 Thread #2", 2),
            new Load("CPU Core #1 Thread #1", 1), new Load("CPU Core #2", 3));
        var cpu = new CpuInfo();
        // ReadCpu is private and static, so reflection invokes it with the fake hardware and the
        // CpuInfo it fills.
        typeof(HardwareMonitor).GetMethod("ReadCpu", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { hw, cpu });
        // The order is numeric by core, then thread: Core #1 Thread #1, Core #1 Thread #2, Core
        // #2, Core #12. A string sort would put #12 before #2.
        Assert.Equal(new double[] { 1, 2, 3, 9 }, cpu.CoreLoads);
    }

    [Fact]
    public void Memory_figures_come_from_proc_meminfo()
    {
        using var agent = new Agent();
        var hw = agent.Get<HardwareMonitor>();
        Wait.Until(() => hw.Latest.Memory.TotalGb > 0);
        // A line such as MemTotal: 16777216 kB maps its key to the number before the unit.
        var kb = File.ReadAllLines("/proc/meminfo").ToDictionary(l => l.Split(':')[0], l => long.Parse(l.Split(':')[1].Trim().Split(' ')[0]));
        var mem = hw.Latest.Memory;
        // Dividing kB by 1048576 gives GB, for example 16777216 / 1048576 = 16.0. The comparison
        // is to one decimal place.
        Assert.Equal(kb["MemTotal"] / 1048576.0, mem.TotalGb, 1);
        Assert.InRange(mem.UsedGb, 0.01, mem.TotalGb);
        // Load is used over total as a percent, rounded to one decimal; for example, 4 of 16 GB
        // gives 25.0.
        Assert.Equal(Math.Round(mem.UsedGb / mem.TotalGb * 100, 1), mem.LoadPercent);
        // A new MemoryInfo with no total reports a load of 0.
        Assert.Equal(0, new MemoryInfo().LoadPercent);
    }
}

internal static class Wait
{
    /// <summary>
    /// Polls every 50 ms and throws TimeoutException once the deadline (5 s by default) has passed.
    /// A condition that is already true returns at once.
    /// </summary>
    public static void Until(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            Thread.Sleep(50);
        }
    }
}
