using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using CyneVex.Shared;
using Xunit;

namespace CyneVex.Agent.Tests;

/// <summary>Screen recording through the server (recording issue). The test command's Xvfb has two
/// heads, 640x800 and 800x480, both at the origin; ffmpeg is the stand-in in stubs/bin.</summary>
public class RecorderTests
{
    private static JsonElement Json(HttpResponseMessage res) => JsonDocument.Parse(res.Content.ReadAsStringAsync().Result).RootElement;

    /// <summary>ffprobe's codec, width, height and frame rate of the clip's video stream.</summary>
    private static string[] Probe(string file)
    {
        var psi = new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name,width,height,r_frame_rate -of csv=p=0 \"{file}\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var line = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return line.Split(',');
    }

    /// <summary>ffprobe's frame rate fraction ("60000/1001") in frames per second. x11grab stamps frames
    /// by the wall clock, so the rate ffprobe guesses is near the preset's, not equal to it.</summary>
    private static double Fps(string fraction) => double.Parse(fraction.Split('/')[0]) / double.Parse(fraction.Split('/')[1]);

    /// <summary>Records about a second with this start body and returns the clip's probe.</summary>
    private static string[] Record(Agent agent, string body)
    {
        var started = Json(agent.Post("/api/record/start", body));
        Assert.True(started.GetProperty("recording").GetBoolean(), started.ToString());
        Thread.Sleep(1200);
        var clip = JsonSerializer.Deserialize<RecordingInfo>(agent.Post("/api/record/stop", "").Content.ReadAsStringAsync().Result,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        return Probe(Path.Combine(agent.Get<ScreenRecorder>().SaveDir, clip.Name));
    }

    [Fact]
    public void Records_a_display_to_an_h264_mp4()
    {
        using var agent = new Agent();
        var displays = Json(agent.Http.GetAsync("/api/record/displays").Result).EnumerateArray().ToList();
        Assert.Equal(640, displays[0].GetProperty("width").GetInt32());

        var started = Json(agent.Post("/api/record/start", "{\"displays\":[0]}"));
        Assert.True(started.GetProperty("recording").GetBoolean(), started.ToString());
        Thread.Sleep(2000);
        var status = Json(agent.Http.GetAsync("/api/record/status").Result);
        Assert.True(status.GetProperty("recording").GetBoolean());
        Assert.True(status.GetProperty("elapsedSeconds").GetDouble() > 1);
        var name = status.GetProperty("fileName").GetString()!;
        Assert.EndsWith(".mp4", name);

        var clip = Json(agent.Post("/api/record/stop", ""));
        Assert.Equal(name, clip.GetProperty("name").GetString());
        Assert.True(clip.GetProperty("bytes").GetInt64() > 0);
        Assert.True(clip.GetProperty("durationSeconds").GetDouble() > 1);
        var probe = Probe(Path.Combine(agent.Get<ScreenRecorder>().SaveDir, name));
        Assert.Equal(new[] { "h264", "640", "800" }, probe.Take(3));
    }

    [Fact]
    public void A_second_start_changes_nothing_and_stop_without_a_recording_is_404()
    {
        using var agent = new Agent();
        Assert.Equal(HttpStatusCode.NotFound, agent.Post("/api/record/stop", "").StatusCode);

        var first = Json(agent.Post("/api/record/start", "{}"));
        var second = Json(agent.Post("/api/record/start", "{\"displays\":[1],\"quality\":\"480p30\"}"));
        Assert.True(second.GetProperty("recording").GetBoolean());
        Assert.Equal(first.GetProperty("fileName").GetString(), second.GetProperty("fileName").GetString());
        Assert.Equal(HttpStatusCode.OK, agent.Post("/api/record/stop", "").StatusCode);
    }

    [Fact]
    public void The_preset_sets_height_and_frame_rate_and_an_unknown_id_gives_the_default()
    {
        using var agent = new Agent();
        var low = Record(agent, "{\"displays\":[0],\"quality\":\"480p30\"}");
        Assert.Equal(new[] { "h264", "384", "480" }, low.Take(3));
        Assert.InRange(Fps(low[3]), 25, 35);
        var fallback = Record(agent, "{\"displays\":[0],\"quality\":\"no-such-preset\"}");
        Assert.Equal(new[] { "h264", "640", "800" }, fallback.Take(3));
        Assert.InRange(Fps(fallback[3]), 55, 65);
    }

    [Fact]
    public void Two_displays_record_their_bounding_rectangle()
    {
        using var agent = new Agent();
        Assert.Equal(new[] { "h264", "800", "800" }, Record(agent, "{\"displays\":[0,1]}").Take(3));
    }
}
