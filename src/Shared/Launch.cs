namespace CyneVex.Shared;

/// <summary>How a launcher item is started. The numbers are the ones apps.json stores.</summary>
public enum LaunchKind
{
    Executable = 0,
    SteamApp = 1,
    ProtocolUrl = 2,
    Exe = Executable,
    Url = ProtocolUrl,
}

/// <summary>One game or app in the launcher list.</summary>
public sealed class LaunchItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Source { get; set; }
    public LaunchKind Kind { get; set; }
    public string Target { get; set; } = "";
    public string? Arguments { get; set; }
    public string? ImageUrl { get; set; }
    public string? IconPath { get; set; }
    public bool Pinned { get; set; }
}

public sealed class LaunchResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>A folder listing for the manual-launch browse dialog.</summary>
public sealed class BrowseResult
{
    public string Path { get; set; } = "";
    public string? Parent { get; set; }
    public List<BrowseEntry> Folders { get; set; } = new();
    public List<BrowseEntry> Files { get; set; } = new();
}

public sealed class BrowseEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
