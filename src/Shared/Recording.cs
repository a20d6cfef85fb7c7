namespace CyneVex.Shared;

public sealed class RecordDisplay
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public bool Primary { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class RecordStatus
{
    public bool Recording { get; set; }
    public double ElapsedSeconds { get; set; }
    public string? FileName { get; set; }
    public string? Error { get; set; }
}

/// <summary>A saved clip.</summary>
public sealed class RecordingInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
    public long Bytes { get; set; }
    public double DurationSeconds { get; set; }
}

/// <summary>A recording preset. Height 0 keeps the captured size.</summary>
public sealed record RecordQuality(string Id, int Height, int Fps, int BitrateMbps);

public static class RecordQualities
{
    private static readonly RecordQuality[] All =
    {
        new("native", 0, 60, 16),
        new("1080p60", 1080, 60, 12),
        new("720p30", 720, 30, 6),
        new("480p30", 480, 30, 3),
    };

    /// <summary>The preset with this id; null or an unknown id gives the first (native) one.</summary>
    public static RecordQuality ById(string? id) =>
        All.FirstOrDefault(q => string.Equals(q.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
