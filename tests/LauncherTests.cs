using System.Diagnostics;
using System.Net;
using System.Text.Json;
using CyneVex.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Xunit;

namespace CyneVex.Agent.Tests;

/// <summary>The launcher routes and the detection rules under them (launcher issue).</summary>
public class LauncherTests
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>A Steam install at a temporary folder, registered where AppCatalog looks for it.</summary>
    private static string SteamLibrary(params (string AppId, string Name)[] games)
    {
        var steam = TestEnv.Dir("steam");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        foreach (var (id, name) in games)
            File.WriteAllText(Path.Combine(steam, "steamapps", $"appmanifest_{id}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n}}\n");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        key.SetValue("SteamPath", steam);
        return steam;
    }

    /// <summary>Puts a script named xdg-open first on PATH that writes each URL it is handed to
    /// the returned file.</summary>
    private static string RecordUrlHandler()
    {
        var dir = TestEnv.Dir("handler");
        var log = Path.Combine(dir, "urls.txt");
        Script(Path.Combine(dir, "xdg-open"), $"echo \"$1\" >> '{log}'");
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    private static void Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
    }

    private static void WithUninstallKeys(Action<RegistryKey> fill, Action check)
    {
        using (var root = Registry.LocalMachine.CreateSubKey(Uninstall)) fill(root);
        try { check(); }
        finally { Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false); }
    }

    private static void Entry(RegistryKey root, string sub, string publisher, string name, string? icon = null, int? systemComponent = null)
    {
        using var k = root.CreateSubKey(sub);
        k.SetValue("Publisher", publisher);
        k.SetValue("DisplayName", name);
        if (icon != null) k.SetValue("DisplayIcon", icon);
        if (systemComponent is int sc) k.SetValue("SystemComponent", sc, RegistryValueKind.DWord);
    }

    [Fact]
    public void Apps_lists_the_users_apps_and_steam_games_pinned_first_and_serves_icons()
    {
        var icon = Path.Combine(TestEnv.Dir("icon"), "tool.exe");
        File.WriteAllText(icon, "not really an exe");
        Directory.CreateDirectory(TestEnv.Settings);
        File.WriteAllText(Path.Combine(TestEnv.Settings, "apps.json"), JsonSerializer.Serialize(new[]
        {
            new LaunchItem { Id = "app:notes", Name = "Notes", Kind = LaunchKind.Executable, Target = "/bin/true" },
            new LaunchItem { Id = "app:zed", Name = "Zed Tool", Kind = LaunchKind.Executable, Target = "/bin/true", Pinned = true, IconPath = icon },
        }));
        SteamLibrary(("440", "Team Fortress 2"));
        var urls = RecordUrlHandler();
        using var agent = new Agent();

        var mine = new[] { "app:zed", "app:notes", "steam:440" };
        var apps = Json(agent.Text("/api/apps")).EnumerateArray().Where(a => mine.Contains(a.GetProperty("id").GetString())).ToList();
        Assert.Equal(mine, apps.Select(a => a.GetProperty("id").GetString()));
        var tf2 = apps[2];
        Assert.Equal((int)LaunchKind.SteamApp, tf2.GetProperty("kind").GetInt32());
        Assert.Equal("440", tf2.GetProperty("target").GetString());
        Assert.Equal("https://steamcdn-a.akamaihd.net/steam/apps/440/library_600x900.jpg", tf2.GetProperty("imageUrl").GetString());

        var launched = Json(agent.Post("/api/launch", "{\"target\":\"steam:440\"}").Content.ReadAsStringAsync().Result);
        Assert.True(launched.GetProperty("success").GetBoolean(), launched.ToString());
        Wait.Until(() => File.Exists(urls) && File.ReadAllText(urls).Contains("steam://rungameid/440"));

        var png = agent.Http.GetAsync("/api/apps/icon?id=app:zed").Result;
        Assert.Equal("image/png", png.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Content.ReadAsByteArrayAsync().Result.Take(4));
        Assert.Equal(HttpStatusCode.NotFound, agent.Http.GetAsync("/api/apps/icon?id=app:notes").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, agent.Http.GetAsync("/api/apps/icon?id=nothing").Result.StatusCode);
        File.Delete(Path.Combine(TestEnv.Settings, "apps.json"));
    }

    [Fact]
    public void Launch_runs_a_typed_path_and_reports_unknown_and_empty_targets()
    {
        var dir = TestEnv.Dir("launch");
        var marker = Path.Combine(dir, "ran");
        Script(Path.Combine(dir, "game.sh"), $"touch '{marker}'");
        using var agent = new Agent();

        var ok = Json(agent.Post("/api/launch", JsonSerializer.Serialize(new { target = Path.Combine(dir, "game.sh") })).Content.ReadAsStringAsync().Result);
        Assert.True(ok.GetProperty("success").GetBoolean());
        Wait.Until(() => File.Exists(marker));

        var unknown = Json(agent.Post("/api/launch", "{\"target\":\"steam:does-not-exist\"}").Content.ReadAsStringAsync().Result);
        Assert.False(unknown.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrEmpty(unknown.GetProperty("error").GetString()));

        var empty = Json(agent.Post("/api/launch", "{\"target\":\"\"}").Content.ReadAsStringAsync().Result);
        Assert.Equal("Empty target.", empty.GetProperty("error").GetString());
    }

    [Fact]
    public void Steam_skips_steamworks_and_reads_every_library_folder()
    {
        var steam = SteamLibrary(("228980", "Steamworks Common Redistributables"), ("570", "Dota 2"));
        var second = TestEnv.Dir("library");
        Directory.CreateDirectory(Path.Combine(second, "steamapps"));
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_620.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"620\"\n\t\"name\"\t\t\"Portal 2\"\n}\n");
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second}\"\n\t}}\n}}\n");

        var ids = new AppCatalog(NullLogger<AppCatalog>.Instance).GetAll().Select(i => i.Id).ToList();
        Assert.Contains("steam:570", ids);
        Assert.Contains("steam:620", ids);
        Assert.DoesNotContain("steam:228980", ids);
    }

    [Fact]
    public void Epic_skips_non_applications_and_needs_location_and_executable_for_an_icon()
    {
        var epic = "/usr/share/Epic";
        bool created = !Directory.Exists(epic);
        var manifests = Directory.CreateDirectory(Path.Combine(epic, "EpicGamesLauncher", "Data", "Manifests")).FullName;
        try
        {
            File.WriteAllText(Path.Combine(manifests, "a.item"), "{\"DisplayName\":\"Fortnite\",\"AppName\":\"Fortnite\",\"InstallLocation\":\"/games/Fortnite\",\"LaunchExecutable\":\"FortniteLauncher.exe\"}");
            File.WriteAllText(Path.Combine(manifests, "b.item"), "{\"bIsApplication\":false,\"DisplayName\":\"A Plugin\",\"AppName\":\"Plugin\"}");
            File.WriteAllText(Path.Combine(manifests, "c.item"), "{\"DisplayName\":\"Rocket League\",\"AppName\":\"Sugar\",\"InstallLocation\":\"/games/RL\"}");
            File.WriteAllText(Path.Combine(manifests, "d.item"), "{ broken");

            var items = GameLaunchers.Epic().OrderBy(i => i.Name).ToList();
            Assert.Equal(new[] { "Fortnite", "Rocket League" }, items.Select(i => i.Name));
            Assert.Equal(Path.Combine("/games/Fortnite", "FortniteLauncher.exe"), items[0].IconPath);
            Assert.Null(items[1].IconPath);
            Assert.Equal(LaunchKind.ProtocolUrl, items[1].Kind);
            Assert.Equal("com.epicgames.launcher://apps/Sugar?action=launch&silent=true", items[1].Target);
        }
        finally { Directory.Delete(created ? epic : manifests, true); }
    }

    [Fact]
    public void Battle_net_maps_known_games_to_codes_longest_name_first()
    {
        WithUninstallKeys(root =>
        {
            Entry(root, "sc2", "Blizzard Entertainment", "StarCraft II");
            Entry(root, "sc1", "Blizzard Entertainment", "StarCraft");
            Entry(root, "d4", "Blizzard Entertainment", "Diablo IV", "/games/Diablo IV/Diablo IV.exe");
            Entry(root, "bnet", "Blizzard Entertainment", "Battle.net", "/games/Battle.net/Battle.net.exe");
        }, () =>
        {
            var items = GameLaunchers.BattleNet().ToDictionary(i => i.Name);
            Assert.Equal("battlenet://S2", items["StarCraft II"].Target);
            Assert.Equal("battlenet://S1", items["StarCraft"].Target);
            Assert.Equal(LaunchKind.ProtocolUrl, items["StarCraft II"].Kind);
            Assert.Equal(LaunchKind.Executable, items["Diablo IV"].Kind);
            Assert.Equal("/games/Diablo IV/Diablo IV.exe", items["Diablo IV"].Target);
            Assert.False(items.ContainsKey("Battle.net"));
        });
    }

    [Fact]
    public void Uninstall_entries_trim_the_icon_index_and_skip_components_and_launchers()
    {
        WithUninstallKeys(root =>
        {
            Entry(root, "apex", "Electronic Arts", "Apex Legends", "\"/games/Apex/r5apex.exe\",0");
            Entry(root, "sims", "EA", "The Sims 4", "/games/Sims/TS4.exe");
            Entry(root, "helper", "Electronic Arts", "EA Helper", "/games/helper.exe", systemComponent: 1);
            Entry(root, "app", "Electronic Arts", "EA app", "/games/EA/EADesktop.exe");
            Entry(root, "other", "Someone Else", "Other Game", "/games/other.exe");
        }, () =>
        {
            var items = GameLaunchers.Ea().OrderBy(i => i.Name).ToList();
            Assert.Equal(new[] { "Apex Legends", "The Sims 4" }, items.Select(i => i.Name));
            Assert.Equal("/games/Apex/r5apex.exe", items[0].Target);
            Assert.Equal("/games/Apex/r5apex.exe", items[0].IconPath);
        });
    }

    [Fact]
    public void Xbox_lists_titles_with_a_launch_helper_in_content()
    {
        var xbox = "/XboxGames";
        bool created = !Directory.Exists(xbox);
        var content = Directory.CreateDirectory(Path.Combine(xbox, "Halo Test", "Content")).FullName;
        Directory.CreateDirectory(Path.Combine(xbox, "No Helper", "Content"));
        try
        {
            File.WriteAllText(Path.Combine(content, "gamelaunchhelper.exe"), "helper");
            File.WriteAllText(Path.Combine(content, "halo.exe"), "the bigger game binary");
            var items = GameLaunchers.Xbox().Where(i => i.Id.StartsWith("xbox:")).ToList();
            var halo = Assert.Single(items);
            Assert.Equal("xbox:Halo Test", halo.Id);
            Assert.Equal(Path.Combine(content, "gamelaunchhelper.exe"), halo.Target);
            Assert.Equal(Path.Combine(content, "halo.exe"), halo.IconPath);
        }
        finally
        {
            if (created) Directory.Delete(xbox, true);
            else { Directory.Delete(Path.Combine(xbox, "Halo Test"), true); Directory.Delete(Path.Combine(xbox, "No Helper"), true); }
        }
    }

    [Fact]
    public void Browse_lists_folders_and_exe_files_with_the_parent()
    {
        var dir = TestEnv.Dir("browse");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.exe"), "");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "");
        using var agent = new Agent();

        var r = Json(agent.Text("/api/browse?path=" + Uri.EscapeDataString(dir)));
        Assert.Equal(Path.GetDirectoryName(dir), r.GetProperty("parent").GetString());
        Assert.Equal(new[] { "sub" }, r.GetProperty("folders").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(new[] { "a.exe" }, r.GetProperty("files").EnumerateArray().Select(e => e.GetProperty("name").GetString()));

        var drives = Json(agent.Text("/api/browse?path="));
        Assert.Contains(drives.GetProperty("folders").EnumerateArray(), e => e.GetProperty("path").GetString() == "/");
    }
}
