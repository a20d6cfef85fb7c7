using System.Reflection;

namespace CyneVex.Agent;

internal static class AppInfo
{
    /// <summary>Assembly version as major.minor.build.</summary>
    public static readonly string Version =
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "1.0.0";
}
