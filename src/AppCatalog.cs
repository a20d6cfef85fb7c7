using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyneVex.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace CyneVex.Agent;

/// <summary>
/// Merged launcher list: user-configured apps (%AppData%\CyneVex\apps.json)
/// plus games auto-detected from installed game launchers.
/// </summary>
public sealed class AppCatalog
{
    private readonly ILogger<AppCatalog> _log;
    private readonly string _configPath;
    private List<LaunchItem>? _gamesCache;
    private DateTime _gamesCacheAt;

    public AppCatalog(ILogger<AppCatalog> log)
    {
        _log = log;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyneVex");
        Directory.CreateDirectory(dir);
        _configPath = Path.Combine(dir, "apps.json");
    }

    public IReadOnlyList<LaunchItem> GetAll()
    {
        var list = new List<LaunchItem>();
        list.AddRange(LoadUserItems());
        list.AddRange(DetectGames());
        // De-dupe by id, keep first occurrence, user items first, pinned first.
        return list.GroupBy(i => i.Id)
                   .Select(g => g.First())
                   .OrderByDescending(i => i.Pinned)
                   .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>Auto-detected games from every major launcher, cached ~30s so the
    /// UI can refresh quickly without rescanning the disk constantly.</summary>
    private List<LaunchItem> DetectGames()
    {
        if (_gamesCache != null && DateTime.UtcNow - _gamesCacheAt < TimeSpan.FromSeconds(30))
            return _gamesCache;

        var all = new List<LaunchItem>();
        all.AddRange(DetectSteamGames());
        all.AddRange(GameLaunchers.Epic());
        all.AddRange(GameLaunchers.Ea());
        all.AddRange(GameLaunchers.BattleNet());
        all.AddRange(GameLaunchers.Xbox());
        all.AddRange(GameLaunchers.Ubisoft());

        _gamesCache = all;
        _gamesCacheAt = DateTime.UtcNow;
        return all;
    }

    /// <summary>
    /// Unified launch entry point: accepts a cataloged item id OR an exe/folder
    /// path typed in the manual launch box.
    /// </summary>
    public LaunchResult LaunchTarget(string target)
    {
        if (GetAll().Any(i => i.Id == target)) return Launch(target);

        if (string.IsNullOrWhiteSpace(target))
            return new LaunchResult { Success = false, Error = "Empty target." };

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
                WorkingDirectory = SafeWorkingDir(target)
            });
            _log.LogInformation("Launched path {Target}", target);
            return new LaunchResult { Success = true };
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to launch {Target}", target);
            return new LaunchResult { Success = false, Error = ex.Message };
        }
    }

    private static string SafeWorkingDir(string target)
    {
        try
        {
            return target.Contains("://")
                ? ""
                : Path.GetDirectoryName(target) ?? "";
        }
        catch { return ""; }
    }

    public LaunchItem? Find(string id) => GetAll().FirstOrDefault(i => i.Id == id);

    public LaunchResult Launch(string itemId)
    {
        var item = GetAll().FirstOrDefault(i => i.Id == itemId);
        if (item is null) return new LaunchResult { Success = false, Error = "Item not found." };

        try
        {
            switch (item.Kind)
            {
                case LaunchKind.SteamApp:
                    StartShell($"steam://rungameid/{item.Target}");
                    break;
                case LaunchKind.ProtocolUrl:
                    StartShell(item.Target);
                    break;
                default:
                    var psi = new ProcessStartInfo
                    {
                        FileName = item.Target,
                        Arguments = item.Arguments ?? "",
                        WorkingDirectory = Path.GetDirectoryName(item.Target) ?? "",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    break;
            }
            _log.LogInformation("Launched {Name} ({Kind})", item.Name, item.Kind);
            return new LaunchResult { Success = true };
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to launch {Name}", item.Name);
            return new LaunchResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Hands a URL to the desktop's URL handler. Mono's shell execute finds xdg-open on
    /// PATH but never starts it, so off Windows xdg-open is run directly.</summary>
    internal static void StartShell(string uri)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return;
        }
        var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        psi.ArgumentList.Add(uri);
        Process.Start(psi);
    }

    private List<LaunchItem> LoadUserItems()
    {
        try
        {
            if (!File.Exists(_configPath)) return new();
            var json = File.ReadAllText(_configPath);
            return JsonSerializer.Deserialize<List<LaunchItem>>(json) ?? new();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read {Path}", _configPath);
            return new();
        }
    }

    /// <summary>Installed apps from the Start Menu shortcuts (*.lnk). Name +
    /// shortcut path is what gets listed and launched.</summary>
    public List<LaunchItem> GetInstalledApps()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
        };

        // Dedupe by friendly name across the two Start Menu locations.
        var seen = new Dictionary<string, LaunchItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots.Distinct())
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

            IEnumerable<string> lnks;
            try { lnks = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories); }
            catch { continue; }

            foreach (var lnk in lnks)
            {
                var name = Path.GetFileNameWithoutExtension(lnk);
                // Skip the noisy entries that aren't actual programs.
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (SkipWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                if (seen.ContainsKey(name)) continue;

                seen[name] = new LaunchItem
                {
                    Id = "lnk:" + lnk,
                    Name = name,
                    Kind = LaunchKind.Executable,
                    Target = lnk
                };
            }
        }

        return seen.Values.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Lists drives and folders for the folder-browse dialog. Empty path
    /// returns the available drives. Only folders and .exe files are returned.</summary>
    public BrowseResult Browse(string path)
    {
        var result = new BrowseResult { Path = path ?? "" };

        if (string.IsNullOrWhiteSpace(path))
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                result.Folders.Add(new BrowseEntry { Name = $"{d.Name} ({d.VolumeLabel})", Path = d.RootDirectory.FullName });
            return result;
        }

        try
        {
            var di = new DirectoryInfo(path);
            result.Parent = di.Parent?.FullName;

            foreach (var sub in di.EnumerateDirectories())
            {
                if (sub.Attributes.HasFlag(FileAttributes.Hidden | FileAttributes.System)) continue;
                result.Folders.Add(new BrowseEntry { Name = sub.Name, Path = sub.FullName });
            }
            foreach (var f in di.EnumerateFiles("*.exe"))
                result.Files.Add(new BrowseEntry { Name = f.Name, Path = f.FullName });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Browse failed for {Path}", path);
        }

        result.Folders = result.Folders.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        result.Files = result.Files.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return result;
    }

    // --- Steam auto-detect ---

    private List<LaunchItem> DetectSteamGames()
    {
        var items = new List<LaunchItem>();
        var steamPath = GetSteamPath();
        if (steamPath is null) return items;

        foreach (var lib in GetSteamLibraryFolders(steamPath))
        {
            var appsDir = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(appsDir)) continue;

            foreach (var manifest in Directory.EnumerateFiles(appsDir, "appmanifest_*.acf"))
            {
                try
                {
                    var text = File.ReadAllText(manifest);
                    var appId = Match(text, "appid");
                    var name = Match(text, "name");
                    if (appId is null || name is null) continue;
                    if (name.Contains("Steamworks", StringComparison.OrdinalIgnoreCase)) continue; // skip SDK

                    items.Add(new LaunchItem
                    {
                        Id = $"steam:{appId}",
                        Name = name,
                        Kind = LaunchKind.SteamApp,
                        Target = appId,
                        ImageUrl = $"https://steamcdn-a.akamaihd.net/steam/apps/{appId}/library_600x900.jpg"
                    });
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Bad acf {File}", manifest);
                }
            }
        }
        return items;
    }

    private static string? GetSteamPath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") as string;
    }

    private static IEnumerable<string> GetSteamLibraryFolders(string steamPath)
    {
        yield return steamPath;
        var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;

        var text = File.ReadAllText(vdf);
        foreach (Match m in Regex.Matches(text, @"""path""\s*""([^""]+)"""))
            yield return m.Groups[1].Value.Replace(@"\\", @"\");
    }

    private static string? Match(string text, string key)
    {
        var m = Regex.Match(text, @$"""{key}""\s*""([^""]*)""");
        return m.Success ? m.Groups[1].Value : null;
    }

    private static readonly string[] SkipWords =
    {
        "uninstall", "readme", "read me", "help", "manual", "website",
        "homepage", "documentation", "license"
    };
}
