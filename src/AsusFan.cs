/*
 * Reads fan speeds through a WMI method exposed under root\wmi, calling DSTS with each known
 * device ID and turning the returned status word into RPM. Read finds the first matching instance,
 * asks TryReadFan about every entry in FanIds on it, and keeps only the fans that answer. A static
 * flag records that the interface is missing or threw, so later Read calls return an empty list
 * without querying again. ReadStatus runs its own query and returns the unfiltered status.
 */
using System.Management;
using CyneVex.Shared;

namespace CyneVex.Agent;

/// <summary>
/// Reads ASUS EC fan sensors via the WMI ACPI interface
/// (root\WMI\AsusAtkWmi_WMNB::DSTS). Reads fan RPM for the known fan devices.
/// </summary>
internal static class AsusFan
{
    public static readonly (string Name, uint DeviceId)[] FanIds =
    {
        ("CPU Fan", 0x00110013),
        ("GPU Fan", 0x00110014),
        ("Mid Fan", 0x00110031)
    };

    /// <summary>
    /// Set when no instance is found or any exception occurs, and never cleared, so one failure
    /// disables Read for the life of the process.
    /// </summary>
    private static bool _unavailable;

    /// <summary>Fans that respond with a reading; devices that are absent or
    /// report no status are left out.</summary>
    public static System.Collections.Generic.List<FanInfo> Read()
    {
        var fans = new System.Collections.Generic.List<FanInfo>();
        if (_unavailable) return fans;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM AsusAtkWmi_WMNB");
            ManagementObject? wmi = null;
            foreach (ManagementObject m in searcher.Get()) { wmi = m; break; }
            // No instance means the interface is absent, so the empty list is returned and the
            // flag stops later queries.
            if (wmi is null) { _unavailable = true; return fans; }

            using (wmi)
                foreach (var (name, deviceId) in FanIds)
                {
                    if (!TryReadFan(wmi, deviceId, out var rpm)) continue;
                    fans.Add(new FanInfo { Name = name, Rpm = rpm });
                }
        }
        catch { _unavailable = true; }
        return fans;
    }

    /// <summary>Probes the EC's knowledge of a device: returns the raw
    /// 32-bit status (MaxValue if the call failed).</summary>
    public static uint ReadStatus(uint deviceId)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM AsusAtkWmi_WMNB");
            foreach (ManagementObject m in searcher.Get())
                using (m)
                {
                    var p = m.GetMethodParameters("DSTS");
                    p["Device_ID"] = deviceId;
                    using var result = m.InvokeMethod("DSTS", p, null);
                    // Only the first instance is queried; an empty result set falls through to
                    // MaxValue.
                    return Convert.ToUInt32(result["device_status"]);
                }
        }
        catch { /* Fall through. */ }
        return uint.MaxValue;
    }

    /// <summary>Reads RPM for one device. The device_status word holds the raw
    /// speed in its low 16 bits (raw EC value * 100 = RPM). Returns false if
    /// the device isn't configured/responding.</summary>
    private static bool TryReadFan(ManagementObject wmi, uint deviceId, out double rpm)
    {
        rpm = 0;
        try
        {
            var p = wmi.GetMethodParameters("DSTS");
            p["Device_ID"] = deviceId;

            using var result = wmi.InvokeMethod("DSTS", p, null);
            var status = Convert.ToUInt32(result["device_status"]);

            // Absent/not-supported device returns 0/~2^32, not an RPM.
            if (status == 0 || status >= 0xFFFFFFFE) return false;

            var value = (status & 0xFFFF) * 100.0;   // low word = measured speed, raw counts -> RPM
            // Clamp anything outside a plausible RPM range.
            rpm = value >= 0 && value < 30000 ? value : 0;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
