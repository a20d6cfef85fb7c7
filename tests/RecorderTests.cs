/*
 * Drives the agent's recording routes over HTTP and checks the clips they leave. Each test builds
 * its own Agent, posts a start body naming displays and an optional quality preset, waits, and
 * posts stop. It then runs ffprobe on the file under the recorder's SaveDir to read the codec,
 * width and height. One test puts a logging wrapper ahead of ffmpeg on PATH so it can also check
 * the arguments a preset produces.
 */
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

    /// <summary>ffprobe's codec, width and height of the clip's video stream.</summary>
    private static string[] Probe(string file)
    {
        // With csv=p=0, ffprobe prints one line such as h264,640,800 for the first video stream,
        // which is split on commas. If nothing is printed, the result is a single empty string.
        var psi = new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=codec_name,width,height -of csv=p=0 \"{file}\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var line = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return line.Split(',');
    }

    /// <summary>Records about a second with this start body and returns the clip's probe.</summary>
    private static string[] Record(Agent agent, string body)
    {
        var started = Json(agent.Post("/api/record/start", body));
        Assert.True(started.GetProperty("recording").GetBoolean(), started.ToString());
        // Waiting 1.2 s makes the clip span more than a second before stop is posted.
        Thread.Sleep(1200);
        // Web defaults bind the camelCase name field to RecordingInfo.Name, which is joined to
        // SaveDir to find the clip.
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
        // Two seconds of recording makes elapsedSeconds and durationSeconds exceed 1 with margin.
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
        // Stop is posted before any start, so there is no recording to end.
        Assert.Equal(HttpStatusCode.NotFound, agent.Post("/api/record/stop", "").StatusCode);

        var first = Json(agent.Post("/api/record/start", "{}"));
        // The second start names another display and preset, yet it still reports recording with
        // the same fileName, so the first recording is kept.
        var second = Json(agent.Post("/api/record/start", "{\"displays\":[1],\"quality\":\"480p30\"}"));
        Assert.True(second.GetProperty("recording").GetBoolean());
        Assert.Equal(first.GetProperty("fileName").GetString(), second.GetProperty("fileName").GetString());
        Assert.Equal(HttpStatusCode.OK, agent.Post("/api/record/stop", "").StatusCode);
    }

    [Fact]
    public void The_preset_sets_height_and_frame_rate_and_an_unknown_id_gives_the_default()
    {
        // A wrapper first on PATH logs the arguments the recorder hands to ffmpeg: the frame rate
        // the clip ends up with is whatever x11grab's wall-clock stamps make of it.
        var dir = TestEnv.Dir("ffmpeg");
        var log = Path.Combine(dir, "args.txt");
        // The wrapper appends its argument line to args.txt, then execs the ffmpeg in StubBin with
        // the same arguments.
        File.WriteAllText(Path.Combine(dir, "ffmpeg"), $"#!/bin/sh\necho \"$*\" >> '{log}'\nexec '{Path.Combine(TestEnv.StubBin, "ffmpeg")}' \"$@\"\n");
        Process.Start("chmod", $"+x \"{Path.Combine(dir, "ffmpeg")}\"")!.WaitForExit();
        // Prepending puts the wrapper ahead of StubBin. The change stays in the process
        // environment after this test.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string LastCapture() => File.ReadAllLines(log).Last(l => l.Contains("gdigrab"));
        using var agent = new Agent();

        // For 480p30 on the 640x800 head, scale=-2:480 keeps the aspect ratio with an even width:
        // 640 × 480 / 800 = 384.
        Assert.Equal(new[] { "h264", "384", "480" }, Record(agent, "{\"displays\":[0],\"quality\":\"480p30\"}").Take(3));
        // The trailing space keeps 30 from matching the start of a longer number such as 300.
        Assert.Contains("-framerate 30 ", LastCapture());
        Assert.Contains("-vf scale=-2:480 ", LastCapture());

        // An unknown preset falls back to 60 frames a second with no scale filter, so the clip
        // keeps the head's 640x800.
        Assert.Equal(new[] { "h264", "640", "800" }, Record(agent, "{\"displays\":[0],\"quality\":\"no-such-preset\"}").Take(3));
        Assert.Contains("-framerate 60 ", LastCapture());
        Assert.DoesNotContain("scale=", LastCapture());
    }

    [Fact]
    public void Two_displays_record_their_bounding_rectangle()
    {
        using var agent = new Agent();
        // Heads of 640x800 and 800x480, both at the origin, are covered by a box of the larger
        // width (800) by the larger height (800).
        Assert.Equal(new[] { "h264", "800", "800" }, Record(agent, "{\"displays\":[0,1]}").Take(3));
    }
}
