/*
 * Builds lists of LaunchItem entries for games installed through several PC platforms by reading
 * what each platform leaves on the machine: Epic manifest JSON files, Ubisoft registry install
 * keys, Windows Uninstall registry entries filtered by publisher for Battle.net and EA, and
 * XboxGames folders on fixed drives. Each public method gathers its own list. Work on each entry
 * runs inside its own try that drops only the failing entry, and an outer try means an error ends
 * the scan with whatever was already collected. Every result goes through Dedup, and IconPath
 * falls back on FindExe where no icon is recorded.
 */
using System.Text.Json;
using CyneVex.Shared;
using Microsoft.Win32;

namespace CyneVex.Agent;

/// <summary>
/// Launchers de plataforma (Epic, Ubisoft, Battle.net, EA, Xbox).
/// </summary>
internal static class GameLaunchers
{
    /// <summary>
    /// An item is skipped when bIsApplication is explicitly false, or when DisplayName or AppName
    /// is missing or not a string. For example, AppName "X" gives Id "epic:X" and a launcher URL
    /// containing "apps/X".
    /// </summary>
    public static List<LaunchItem> Epic()
    {
        var items = new List<LaunchItem>();
        try
        {
            string manifests = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifests)) return items;

            foreach (var f in Directory.EnumerateFiles(manifests, "*.item"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    var r = doc.RootElement;
                    // Only an explicit false skips the entry; a missing property, or true, keeps
                    // it.
                    if (r.TryGetProperty("bIsApplication", out var app) && app.ValueKind == JsonValueKind.False)
                        continue;
                    string? name = Str(r, "DisplayName");
                    string? appName = Str(r, "AppName");     // ID corto para el URL
                    if (name is null || appName is null) continue;
                    string? loc = Str(r, "InstallLocation");
                    string? exe = Str(r, "LaunchExecutable");
                    // The icon needs both InstallLocation and a non-empty LaunchExecutable.
                    // Otherwise it stays null.
                    string? icon = (loc is not null && !string.IsNullOrEmpty(exe)) ? Path.Combine(loc, exe) : null;

                    items.Add(new LaunchItem
                    {
                        Id = "epic:" + appName,
                        Name = name,
                        Source = "Epic Games",
                        Kind = LaunchKind.Url,
                        Target = "com.epicgames.launcher://apps/" + appName + "?action=launch&silent=true",
                        IconPath = icon,
                    });
                }
                catch { }
            }
        }
        catch { }
        return Dedup(items);
    }

    public static List<LaunchItem> Ubisoft()
    {
        var items = new List<LaunchItem>();
        try
        {
            // The WOW6432Node path is tried first, and the native path is used only when that key
            // does not exist.
            using var baseKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs");
            if (baseKey is null) return items;

            // Each subkey name is used as-is in both the Id and the uplay launch URL.
            foreach (var sub in baseKey.GetSubKeyNames()) // sub = game ID
            {
                try
                {
                    using var k = baseKey.OpenSubKey(sub);
                    string? dir = k?.GetValue("InstallDir") as string;
                    if (dir is null || string.IsNullOrWhiteSpace(dir)) continue;

                    // Trailing slashes are trimmed first, so "C:\Games\Foo\" yields "Foo" rather
                    // than an empty name.
                    string name = new DirectoryInfo(dir.TrimEnd('\\', '/')).Name;
                    items.Add(new LaunchItem
                    {
                        Id = "uplay:" + sub,
                        Name = name,
                        Source = "Ubisoft",
                        Kind = LaunchKind.Url,
                        Target = "uplay://launch/" + sub + "/0",
                        IconPath = FindExe(dir),
                    });
                }
                catch { }
            }
        }
        catch { }
        return Dedup(items);
    }

    public static List<LaunchItem> BattleNet()
    {
        var items = new List<LaunchItem>();
        try
        {
            // EnumUninstall has already dropped launcher self-entries, system components and
            // repeated display names. The install location it returns is ignored here.
            foreach (var (name, _, icon) in EnumUninstall(p => p.Contains("Blizzard", StringComparison.OrdinalIgnoreCase)))
            {
                // intentar mapear a un código conocido; si no, lanzar el ejecutable
                var code = BnetCodes.FirstOrDefault(c => name.Contains(c.Name, StringComparison.OrdinalIgnoreCase)).Code;
                if (code is not null)
                    items.Add(new LaunchItem { Id = "bnet:" + code, Name = name, Source = "Battle.net", Kind = LaunchKind.Url, Target = "battlenet://" + code, IconPath = icon });
                else if (!string.IsNullOrEmpty(icon) && icon!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    items.Add(new LaunchItem { Id = "bnet:" + name, Name = name, Source = "Battle.net", Kind = LaunchKind.Exe, Target = icon, IconPath = icon });
            }
        }
        catch { }
        return Dedup(items);
    }

    public static List<LaunchItem> Ea()
    {
        var items = new List<LaunchItem>();
        try
        {
            // The publisher must contain "Electronic Arts" or be exactly "EA", ignoring case.
            foreach (var (name, _, icon) in EnumUninstall(p => p.Contains("Electronic Arts", StringComparison.OrdinalIgnoreCase) || p.Equals("EA", StringComparison.OrdinalIgnoreCase)))
            {
                // EA titles are launched directly, so an entry needs an .exe icon path to be kept.
                if (!string.IsNullOrEmpty(icon) && icon!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    items.Add(new LaunchItem
                    {
                        Id = "ea:" + name,
                        Name = name,
                        Source = "EA",
                        Kind = LaunchKind.Exe,
                        Target = icon!,
                        IconPath = icon,
                    });
                }
            }
        }
        catch { }
        return Dedup(items);
    }

    public static List<LaunchItem> Xbox()
    {
        // Los juegos de Xbox (PC) se instalan en unidades fijas en \XboxGames\<TitleName>\Content\
        // y se lanzan a través de gamelaunchhelper.exe.
        var items = new List<LaunchItem>();
        try
        {
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var d in drives)
            {
                // Only fixed drives that report ready are searched. Each one is checked for an
                // XboxGames folder at its root.
                if (d.DriveType != System.IO.DriveType.Fixed || !d.IsReady) continue;
                var xbDir = System.IO.Path.Combine(d.RootDirectory.FullName, "XboxGames");
                if (!System.IO.Directory.Exists(xbDir)) continue;

                foreach (var titleDir in System.IO.Directory.EnumerateDirectories(xbDir))
                {
                    try
                    {
                        var content = System.IO.Path.Combine(titleDir, "Content");
                        var helper = System.IO.Path.Combine(content, "gamelaunchhelper.exe");
                        // A title folder counts only when its Content subfolder holds
                        // gamelaunchhelper.exe, which becomes the launch target.
                        if (!System.IO.File.Exists(helper)) continue;

                        var titleName = new System.IO.DirectoryInfo(titleDir).Name;
                        // FindExe skips names containing "launchhelper", so the icon is the
                        // largest other executable in Content. The helper itself is used only when
                        // no other executable is found.
                        var icon = FindExe(content) ?? helper;
                        items.Add(new LaunchItem
                        {
                            Id = "xbox:" + titleName,
                            Name = titleName,
                            Source = "Xbox",
                            Kind = LaunchKind.Exe,
                            Target = helper,
                            IconPath = icon,
                        });
                    }
                    catch { }
                }
            }
        }
        catch { }
        return Dedup(items);
    }

    /// <summary>
    /// Order matters because matching takes the first substring hit. "StarCraft II" sits before
    /// "StarCraft", so a name containing "StarCraft II" maps to S2 rather than S1.
    /// </summary>
    private static readonly (string Name, string Code)[] BnetCodes =
    {
        ("World of Warcraft", "WoW"), ("Diablo III", "D3"), ("Diablo II: Resurrected", "OSI"),
        ("Hearthstone", "WTCG"), ("Overwatch", "Pro"), ("StarCraft II", "S2"),
        ("StarCraft", "S1"), ("Heroes of the Storm", "Hero"), ("Warcraft III", "W3"),
    };

    /// <summary>
    /// These names are compared exactly, ignoring case. A name that only contains one of them, such
    /// as one with an extra suffix, is not excluded.
    /// </summary>
    private static readonly string[] LauncherSelfNames =
    {
        "Battle.net", "Blizzard Battle.net", "EA app", "EA Desktop", "Origin",
        "Epic Games Launcher", "Ubisoft Connect", "Uplay", "Steam", "Xbox",
    };

    private static bool IsLauncherSelf(string name) => LauncherSelfNames.Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase));

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GroupBy keeps groups in the order of first appearance, so the earliest item for each Id
    /// survives and the list order is otherwise unchanged. The Id comparison is case-sensitive.
    /// </summary>
    private static List<LaunchItem> Dedup(List<LaunchItem> items)
        => items.GroupBy(i => i.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// Only the top level of the folder is searched. The largest .exe whose name contains none of
    /// "unins", "crash" or "launchhelper" is chosen. Returns null when the folder is missing, no
    /// file qualifies, or enumeration fails.
    /// </summary>
    private static string? FindExe(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return null;
            return Directory.EnumerateFiles(dir, "*.exe")
                .Where(f => { var n = Path.GetFileName(f); return !n.Contains("unins", StringComparison.OrdinalIgnoreCase) && !n.Contains("crash", StringComparison.OrdinalIgnoreCase) && !n.Contains("launchhelper", StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Enumera entradas de Uninstall filtradas por Publisher, devolviendo DisplayName, InstallLocation y ruta de icono/exe.</summary>
    private static IEnumerable<(string Name, string? Loc, string? Icon)> EnumUninstall(Func<string, bool> publisherMatch)
    {
        // The three Uninstall locations are read in this order, so when a display name appears in
        // more than one, the entry read first is kept.
        var paths = new (RegistryKey Hive, string Path)[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        // The seen set spans all three locations and compares names ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, path) in paths)
        {
            using var key = hive.OpenSubKey(path); if (key is null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                (string Name, string? Loc, string? Icon)? row = null;
                try
                {
                    using var k = key.OpenSubKey(sub);
                    // A missing or non-string Publisher becomes an empty string and is then passed
                    // to the filter.
                    string publisher = k?.GetValue("Publisher") as string ?? "";
                    if (!publisherMatch(publisher)) continue;
                    string? name = k!.GetValue("DisplayName") as string;
                    if (name is null || string.IsNullOrWhiteSpace(name)) continue;
                    if (IsLauncherSelf(name)) continue;
                    // SystemComponent is read as a DWORD, which comes back as int, and a value of
                    // 1 hides the entry.
                    if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                    // A name is claimed only after it passes every filter above, so a rejected
                    // entry does not block a later entry with the same name.
                    if (!seen.Add(name)) continue; // ya cogido por otra rama de la key (uninstall principal vs WOW6432Node)
                    string? loc = k.GetValue("InstallLocation") as string;
                    string? icon = k.GetValue("DisplayIcon") as string;
                    // DisplayIcon often has the form path,index. The text is cut at the first
                    // comma when that comma is not the first character, then surrounding quotes
                    // are removed, so "\"C:\G\g.exe\",0" becomes C:\G\g.exe.
                    if (icon is not null) { int ci = icon.IndexOf(','); if (ci > 0) icon = icon[..ci]; icon = icon.Trim('"'); }
                    row = (name, loc, icon);
                }
                catch { }
                if (row is not null) yield return row.Value;
            }
        }
    }
}
