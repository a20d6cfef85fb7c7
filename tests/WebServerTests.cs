/*
 * Starts an Agent per test and checks the web server's routes: the dashboard page and icon, the
 * camelCase metrics and sensor JSON, the plain-text diagnostics dump, and PIN pairing. Setup goes
 * through SecurityService directly (generating and confirming PINs, unpairing), while the PIN
 * exchange itself goes over HTTP. WebServer.Allowed is called directly with a caller address, path
 * and Authorization value to check which requests need a token.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace CyneVex.Agent.Tests;

/// <summary>The dashboard, metrics, sensors, diagnostics and pairing routes (web-server issue).</summary>
public class WebServerTests
{
    private static readonly IPAddress Remote = IPAddress.Parse("192.0.2.10");   // a documentation address, never called

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void Dashboard_page_and_live_metrics_in_camel_case()
    {
        using var agent = new Agent();
        var page = agent.Http.GetAsync("/").Result;
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("fetch(\"/api/metrics\"", page.Content.ReadAsStringAsync().Result);
        Assert.Equal("image/svg+xml", agent.Http.GetAsync("/favicon.svg").Result.Content.Headers.ContentType!.MediaType);

        // Waits until the monitor has a memory reading, so the total and load checked below are
        // non-zero.
        Wait.Until(() => agent.Get<HardwareMonitor>().Latest.Memory.TotalGb > 0);
        var m = Json(agent.Text("/api/metrics"));
        Assert.Equal(Environment.MachineName, m.GetProperty("machineName").GetString());
        Assert.InRange(m.GetProperty("cpu").GetProperty("loadPercent").GetDouble(), 0, 100);
        Assert.True(m.GetProperty("memory").GetProperty("totalGb").GetDouble() > 0);
        Assert.True(m.GetProperty("memory").GetProperty("loadPercent").GetDouble() > 0);

        // An unknown API path is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, agent.Http.GetAsync("/api/nothing").Result.StatusCode);
    }

    [Fact]
    public void A_pin_is_exchanged_once_for_a_token()
    {
        using var agent = new Agent();
        var sec = agent.Get<SecurityService>();
        // Clearing pairings first makes DeviceCount below count only this test's device.
        sec.UnpairAll();
        var pin = sec.GeneratePin();

        var first = agent.Post("/api/pair", $"{{\"pin\":\"{pin}\"}}");
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var token = Json(first.Content.ReadAsStringAsync().Result).GetProperty("token").GetString();
        Assert.True(sec.Validate(token));
        Assert.Equal(1, sec.DeviceCount);

        // Posting the same PIN again gets 401, so one PIN yields one token.
        Assert.Equal(HttpStatusCode.Unauthorized, agent.Post("/api/pair", $"{{\"pin\":\"{pin}\"}}").StatusCode);

        // Unpair posted without a token still returns 204. Afterwards the token fails both
        // Validate and Allowed for a remote caller that presents it.
        Assert.Equal(HttpStatusCode.NoContent, agent.Post("/api/unpair", "").StatusCode);
        Assert.False(sec.Validate(token));
        Assert.False(WebServer.Allowed(Remote, "/api/metrics", "Bearer " + token, sec));
        Assert.Equal(0, sec.DeviceCount);
    }

    [Fact]
    public void A_wrong_pin_or_an_unreadable_body_is_refused()
    {
        using var agent = new Agent();
        var pin = agent.Get<SecurityService>().GeneratePin();
        // Picks a six-digit PIN that differs from the real one.
        var wrong = pin == "000000" ? "000001" : "000000";
        Assert.Equal(HttpStatusCode.Unauthorized, agent.Post("/api/pair", $"{{\"pin\":\"{wrong}\"}}").StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, agent.Post("/api/pair", "{not json").StatusCode);
        // Five wrong guesses void the PIN: the right one is refused after them.
        for (int i = 0; i < 4; i++) agent.Post("/api/pair", $"{{\"pin\":\"{wrong}\"}}");
        // The wrong PIN posted before the malformed body counts as a guess, so the loop's four
        // bring the total to five. Even the correct PIN then gets 401, and no device is added.
        Assert.Equal(HttpStatusCode.Unauthorized, agent.Post("/api/pair", $"{{\"pin\":\"{pin}\"}}").StatusCode);
        Assert.Equal(0, agent.Get<SecurityService>().DeviceCount);
    }

    [Fact]
    public void Remote_api_calls_need_a_valid_token_while_pairing_is_required()
    {
        using var agent = new Agent();
        var sec = agent.Get<SecurityService>();
        sec.SetRequirePairing(true);
        var token = sec.ConfirmPin(sec.GeneratePin())!;

        // Loopback passes with no token. For a remote caller, the page and /api/pair stay open,
        // but other API paths need a Bearer value that Validate accepts.
        Assert.True(WebServer.Allowed(IPAddress.Loopback, "/api/metrics", null, sec));
        Assert.True(WebServer.Allowed(Remote, "/", null, sec));
        Assert.True(WebServer.Allowed(Remote, "/api/pair", null, sec));
        Assert.False(WebServer.Allowed(Remote, "/api/metrics", null, sec));
        Assert.False(WebServer.Allowed(Remote, "/api/metrics", "Bearer not-a-token", sec));
        Assert.True(WebServer.Allowed(Remote, "/api/metrics", "Bearer " + token, sec));

        // Switching the requirement off over HTTP opens the API to remote callers without a token.
        Assert.Equal(HttpStatusCode.NoContent, agent.Post("/api/pairing", "{\"required\":false}").StatusCode);
        Assert.False(sec.RequirePairing);
        Assert.True(WebServer.Allowed(Remote, "/api/metrics", null, sec));

        // Puts back the requirement and removes the paired device, since the test changed both.
        sec.SetRequirePairing(true);
        sec.UnpairAll();
    }

    [Fact]
    public void Sensors_list_the_cpu_and_memory_with_values()
    {
        using var agent = new Agent();
        // The stand-in's CPU load needs two readings of /proc/stat some jiffies apart.
        Wait.Until(() => agent.Get<HardwareMonitor>().GetSensors().SelectMany(n => n.Sensors).Any(s => s.Name == "CPU Total" && s.Value != null));
        var nodes = Json(agent.Text("/api/sensors")).EnumerateArray().ToList();
        // Single throws if there is no Cpu node or more than one.
        var cpu = nodes.Single(n => n.GetProperty("type").GetString() == "Cpu");
        Assert.Contains(cpu.GetProperty("sensors").EnumerateArray(), s => s.GetProperty("name").GetString() == "CPU Total"
            && s.GetProperty("unit").GetString() == "%" && s.GetProperty("value").ValueKind == JsonValueKind.Number);
        var mem = nodes.Single(n => n.GetProperty("type").GetString() == "Memory");
        Assert.Contains(mem.GetProperty("sensors").EnumerateArray(), s => s.GetProperty("name").GetString() == "Memory Used"
            && s.GetProperty("unit").GetString() == "GB" && s.GetProperty("value").GetDouble() > 0);
        Assert.DoesNotContain(nodes, n => n.GetProperty("type").GetString() == "Network");
    }

    [Fact]
    public void Diagnostics_dump_every_sensor_as_text()
    {
        using var agent = new Agent();
        var res = agent.Http.GetAsync("/api/diagnostics").Result;
        Assert.Equal("text/plain", res.Content.Headers.ContentType!.MediaType);
        var text = res.Content.ReadAsStringAsync().Result;
        // The dump is checked by fixed text fragments, so changing its labels or column spacing
        // breaks these asserts.
        Assert.Contains("FPS (foreground): 0", text);
        Assert.Contains("[Cpu] ", text);
        Assert.Contains("Load         CPU Total = ", text);
        Assert.Contains("[Memory] Generic Memory", text);
    }
}
