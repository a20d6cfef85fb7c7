using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyneVex.Shared;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CyneVex.Agent;

/// <summary>
/// Records the screen (H.264 via GPU encoder) together with system audio +
/// microphone (AAC, mixed) into an MP4 using the FFmpeg binary.
/// Video: ffmpeg's ddagrab (desktop duplication) or gdigrab as a fallback.
/// Audio: NAudio WASAPI -> mixed -> raw PCM s16le over a named pipe that
/// ffmpeg reads as a second input, so A/V stay locked in one muxed file.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    private const string PipeName = "cynevex_audio";
    private const int SampleRate = 48000;
    private const int Channels = 2;
    private const int StartProbeMs = 700;

    private readonly object _lock = new();
    private Process? _ffmpeg;
    private string? _currentPath;
    private int? _ddaOutputIdx;                     // desktop-duplication output index (per capture plan)
    /// <summary>
    /// For example, (1920, 0, 2560, 1440) crops the monitor right of the primary one, and
    /// (-1920, 0, 1920, 1080) the one left of it.
    /// </summary>
    private (int X, int Y, int W, int H)? _region;  // crop relative to the primary monitor's top-left corner; null = full desktop
    private readonly List<string> _planDevices = new(); // GDI device names being recorded (for cap fps)
    private int _captureFps = 60;                   // effective capture fps (<= monitor refresh)
    private RecordQuality _quality = RecordQualities.ById(null);
    private bool _forceGdi;
    private DateTime _startedUtc;
    private string? _lastError;
    private string? _ffLog;
    private volatile bool _stopRequested;

    // ── audio (only meaningful while recording) ────────────────────────
    private WasapiLoopbackCapture? _loopback;
    private WasapiCapture? _mic;
    private NamedPipeServerStream? _pipe;
    private Thread? _pump;
    private MixingSampleProvider? _mixer;
    private volatile bool _pumping;
    private static bool? _ddaSupported;

    public string SaveDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CyneVex");

    public bool IsRecording
    {
        get
        {
            // A process that has exited but not yet been cleared by Stop reports as not recording.
            lock (_lock) return _ffmpeg is { HasExited: false };
        }
    }

    /// <summary>Enumerates this machine's monitors in virtual-desktop order.</summary>
    public static List<RecordDisplay> ListDisplays()
    {
        var screens = Screen.AllScreens;
        var list = new List<RecordDisplay>(screens.Length);
        for (int i = 0; i < screens.Length; i++)
        {
            Rectangle b = screens[i].Bounds;
            bool primary = screens[i].Primary;
            list.Add(new RecordDisplay
            {
                Index = i,
                Primary = primary,
                X = b.X,
                Y = b.Y,
                Width = b.Width,
                Height = b.Height,
                Name = $"Display {i + 1} · {b.Width}×{b.Height}{(primary ? " (Primary)" : "")}",
            });
        }
        return list;
    }

    public RecordStatus GetStatus()
    {
        lock (_lock)
        {
            var running = _ffmpeg is { HasExited: false };
            return new RecordStatus
            {
                Recording = running,
                ElapsedSeconds = running ? (DateTime.UtcNow - _startedUtc).TotalSeconds : 0,
                FileName = _currentPath is null ? null : Path.GetFileName(_currentPath),
                Error = _lastError,
            };
        }
    }

    /// <summary>
    /// Begins recording. Returns the status; Recording=false + Error==null
    /// means it's already running; Error set means it failed to start.
    /// </summary>
    public RecordStatus Start(int[]? displayIndexes = null, string? qualityId = null)
    {
        lock (_lock)
        {
            if (_ffmpeg is { HasExited: false })
                return GetStatus(); // already recording
            // An ffmpeg that exited on its own still holds its process, captures and pipe.
            if (_ffmpeg is not null) Stop();

            _lastError = null;
            _ffLog = null;
            _stopRequested = false;
            try
            {
                /* What to capture: several displays → gdigrab region crop over their
                   bounding rect; single display → DDA on that output; none → full desktop.
                   Filled by PlanCapture; _ddaOutputIdx is the output when region != null. */
                PlanCapture(displayIndexes);
                _quality = RecordQualities.ById(qualityId);
                _captureFps = ComputeCaptureFps();

                Directory.CreateDirectory(SaveDir);
                var name = $"clip-{DateTime.Now:yyyyMMdd-HHmmss}.mp4";
                _currentPath = Path.Combine(SaveDir, name);

                string? failure;
                // With _forceGdi already true, as for multi-display plans, there is no second
                // method to try.
                if (TryLaunch(_forceGdi, out failure))
                    return GetStatus();

                // If DDA didn't come up, fall back to the slower-but-universal
                // gdigrab path so recording still works.
                if (!_forceGdi)
                {
                    // Reset the state left by the failed first attempt so the gdigrab retry starts
                    // clean.
                    _lastError = null;
                    _ffLog = null;
                    _stopRequested = false;
                    if (TryLaunch(forceGdi: true, out failure))
                        return GetStatus();
                }

                _lastError = string.IsNullOrWhiteSpace(failure) ? "Couldn't start recording." : failure;
                return new RecordStatus { Recording = false, Error = _lastError };
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                CleanupAudio();
                _ffmpeg = null;
                return new RecordStatus { Recording = false, Error = ex.Message };
            }
        }
    }

    /// <summary>
    /// One attempt at launching: optional audio pipe, then ffmpeg. Returns
    /// false (with <paramref name="error"/>) when ffmpeg died within the probe
    /// window so the caller can retry with a different capture method.
    /// </summary>
    private bool TryLaunch(bool forceGdi, out string? error)
    {
        error = null;
        bool audio = TryStartAudio();

        try { _ffmpeg = StartFfmpeg(_currentPath!, audio, forceGdi); }
        catch (Exception ex)
        {
            error = ex.Message;
            CleanupAudio();
            _ffmpeg = null;
            return false;
        }
        _startedUtc = DateTime.UtcNow;
        if (audio) StartPump();

        // Probe: ffmpeg exits quickly when its capture input can't
        // initialize — use that to detect failures and retry another method.
        if (_ffmpeg.WaitForExit(StartProbeMs))
        {
            // Set before cleanup so the Exited handler does not overwrite the error returned here.
            _stopRequested = true;
            error = string.IsNullOrWhiteSpace(_ffLog) ? "recording ended immediately" : _ffLog;
            CleanupAudio();
            try { _ffmpeg.Dispose(); } catch { }
            _ffmpeg = null;
            return false;
        }
        return true;
    }

    /// <summary>Stops recording and returns the saved clip (or null if none).</summary>
    public RecordingInfo? Stop()
    {
        Process? p;
        string? path;
        // The lock is held only to take the process and path. Waiting for ffmpeg happens outside
        // it, so status queries are not blocked for up to about 10 s.
        lock (_lock)
        {
            p = _ffmpeg;
            path = _currentPath;
            if (p is null) return null;
        }

        // Raised before sending 'q' so the resulting exit is not reported as an error.
        _stopRequested = true;
        try
        {
            if (!p.HasExited)
            {
                // 'q' on stdin asks ffmpeg to finalize the MP4 cleanly.
                try { p.StandardInput.Write("q"); p.StandardInput.Flush(); } catch { }
                // Allow 8 s for the MP4 to be finalized before killing ffmpeg. A killed process
                // can leave the file without its index.
                if (!p.WaitForExit(8000))
                {
                    try { p.Kill(); } catch { }
                    p.WaitForExit(2000);
                }
            }
        }
        catch { /* best effort */ }
        finally
        {
            CleanupAudio();
            lock (_lock) _ffmpeg = null;
            p.Dispose();
        }

        if (path is null || !File.Exists(path)) return null;
        var fi = new FileInfo(path);
        return new RecordingInfo
        {
            Id = Path.GetFileNameWithoutExtension(path),
            Name = fi.Name,
            CreatedUtc = fi.CreationTimeUtc.ToString("o"),
            Bytes = fi.Length,
            DurationSeconds = (DateTime.UtcNow - _startedUtc).TotalSeconds,
        };
    }

    // ── capture planning (DDA vs gdigrab, region vs full desktop) ──────

    private void PlanCapture(int[]? displayIndexes)
    {
        _ddaOutputIdx = null;
        _region = null;
        _forceGdi = false;
        _planDevices.Clear();

        if (displayIndexes is null || displayIndexes.Length == 0) return; // full desktop

        var all = ListDisplays();
        if (all.Count == 0) return;

        // De-dupe and keep valid selections, in the order given.
        var sel = displayIndexes.Distinct()
            .Select(i => all.FirstOrDefault(d => d.Index == i))
            .Where(d => d is not null)
            .Select(d => d!)
            .ToList();
        if (sel.Count == 0) return;

        if (sel.Count == 1)
        {
            var d = sel[0];
            var screens = Screen.AllScreens;
            string? dev = d.Index >= 0 && d.Index < screens.Length ? screens[d.Index].DeviceName : null;
            // Prefer the DXGI mapping, because DDA output order can differ from Screen.AllScreens
            // order. The display index is only the fallback.
            _ddaOutputIdx = (dev is null ? null : DdaOutputIndexForDevice(dev)) ?? d.Index;   // DDA output for this monitor
            _region = (d.X, d.Y, d.Width, d.Height);
            if (dev != null) _planDevices.Add(dev);
            return;
        }

        // Multi-display: compose the bounding rect of the selected monitors,
        // grabbed from the desktop via region crop (at the monitors' own coordinates).
        int minX = sel.Min(d => d.X), minY = sel.Min(d => d.Y);
        int maxR = sel.Max(d => d.X + d.Width), maxB = sel.Max(d => d.Y + d.Height);
        // Bounding rectangle of all selected monitors, including any gap between them. For
        // example, monitors at (0,0,1920,1080) and (1920,0,2560,1440) give 4480×1440.
        _region = (minX, minY, maxR - minX, maxB - minY);
        _forceGdi = true; // multi-display uses gdigrab across the bounding rect

        var allScreens = Screen.AllScreens;
        foreach (var d in sel)
            if (d.Index >= 0 && d.Index < allScreens.Length) _planDevices.Add(allScreens[d.Index].DeviceName);
    }

    private Process StartFfmpeg(string outPath, bool audio, bool forceGdi)
    {
        bool useDda = DdaSupported() && !forceGdi;
        var args = new List<string> { "-y" };
        if (audio)
        {
            // Audio is added first, so it is input 0 whenever present. The video input index below
            // depends on this order.
            args.AddRange(new[]{
                "-thread_queue_size", "512",
                "-f", "s16le", "-ar", SampleRate.ToString(), "-ac", Channels.ToString(),
                "-i", $@"\\.\pipe\{PipeName}"
            });
        }

        if (useDda)
        {
            // GPU desktop duplication — the fastest path: captures the selected
            // output (the planned one, or output 0 for the full desktop) and
            // downloads the frames from the GPU for encoding.
            int idx = _ddaOutputIdx ?? 0;
            // Width -2 keeps the aspect ratio and rounds to an even value, which yuv420p requires.
            string vf = _quality.Height > 0 ? $",scale=-2:{_quality.Height}" : "";
            args.AddRange(new[]{
                "-filter_complex", $"ddagrab=output_idx={idx}:framerate={_captureFps},hwdownload,format=bgra{vf}[v]",
                "-map", "[v]",
            });
            if (audio) args.AddRange(new[] { "-map", "0:a" });
        }
        else
        {
            // gdigrab is the compatibility path for multi-display and when DDA
            // is unavailable; a selection is a region crop at a screen-coordinate offset.
            args.AddRange(new[] { "-thread_queue_size", "512", "-f", "gdigrab", "-framerate", _captureFps.ToString() });
            // gdigrab takes the offsets relative to the primary monitor's top-left corner (negative
            // left of or above it), which is how PlanCapture computes the region.
            if (_region is { } r && r.W > 0 && r.H > 0)
                args.AddRange(new[] { "-offset_x", r.X.ToString(), "-offset_y", r.Y.ToString(),
                                      "-video_size", $"{r.W}x{r.H}" });
            args.AddRange(new[] { "-i", "desktop" });
            // With audio, gdigrab is the second input (1); without audio, it is the only input
            // (0).
            args.AddRange(new[] { "-map", audio ? "1:v" : "0:v" });
            if (audio) args.AddRange(new[] { "-map", "0:a" });
            if (_quality.Height > 0)
                args.AddRange(new[] { "-vf", $"scale=-2:{_quality.Height}" }); // w = computed even, keep aspect
        }

        if (audio)
            args.AddRange(new[] { "-c:a", "aac", "-b:a", "160k" });

        args.AddRange(new[] {
            // Hardware H.264 encoder via Media Foundation (h264_mf).
            "-c:v", "h264_mf", "-b:v", $"{_quality.BitrateMbps}M",
            "-pix_fmt", "yuv420p",
            "-movflags", "+faststart",
            outPath,
        });

        var psi = new ProcessStartInfo
        {
            FileName = FindFfmpeg(),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,  // we send 'q' to stop
            RedirectStandardError = true,  // ffmpeg logs progress + errors here
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Only the latest stderr line is kept. It serves as the error text when ffmpeg fails.
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) _ffLog = e.Data; };
        p.Exited += (_, _) =>
        {
            try
            {
                // A non-zero exit is reported as an error only if no stop was requested. Stop and
                // the start probe set the flag first, so their own exits are not reported.
                if (!_stopRequested && p.ExitCode != 0)
                    _lastError = _ffLog ?? "recording ended unexpectedly";
            }
            catch { }
        };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }

    private static string FindFfmpeg()
    {
        // Prefer a bundled ffmpeg if shipped next to the agent; otherwise fall back to PATH.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
        };
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        return "ffmpeg";
    }

    /// <summary>
    /// Runs the DDA capability probe ahead of time so the first Start doesn't pay for it.
    /// </summary>
    public static void Prewarm()
    {
        DdaSupported();
    }

    ///  Capability gate for the ddagrab path: does this FFmpeg build carry the
    ///  filter AND can DXGI Desktop Duplication run on this machine?
    ///  Detected once, by running the exact pipeline we'd use and confirming
    ///  it produced real output (exit 0).
    private static bool DdaSupported()
    {
        // The result is cached for the process lifetime, so the probe (up to 5 s) runs at most
        // once per successful evaluation.
        if (_ddaSupported is { } cached) return cached;
        try
        {
            var psi = new ProcessStartInfo(FindFfmpeg())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error",
                "-filter_complex", "ddagrab=output_idx=0:framerate=30,hwdownload,format=bgra",
                "-frames:v", "2", "-f", "null", "-" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.BeginErrorReadLine();
            // Support means the probe produced its two frames and exited cleanly within 5 s. A
            // hang counts as unsupported.
            _ddaSupported = p.WaitForExit(5000) && p.ExitCode == 0;
            if (!p.HasExited) { try { p.Kill(); } catch { } _ddaSupported = false; }
        }
        catch { _ddaSupported = false; }
        return _ddaSupported.Value;
    }

    /// <summary>
    /// DDA output index for a GDI device name, without spawning ffmpeg — via DXGI.
    /// DXGI numbers outputs like ddagrab: adapter-major, then output order. Null when
    /// it can't be resolved (caller falls back to the display index).
    /// </summary>
    private static int? DdaOutputIndexForDevice(string deviceName)
    {
        try
        {
            var map = Dxgi.OutputIndexByDevice();
            return map.TryGetValue(deviceName, out int idx) ? idx : null;
        }
        catch { return null; }
    }

    /// <summary>Native DXGI COM walk: device name ("\\.\DISPLAY4") → DDA output index.</summary>
    private static class Dxgi
    {
        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory(ref Guid riid, out IDXGIFactory ppFactory);

        private static readonly Guid IID_IDXGIFactory = new("7b7166ec-21c7-44ae-b21a-c9ae321ae369");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_OUTPUT_DESC
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public RECT DesktopCoordinates;
            [MarshalAs(UnmanagedType.Bool)] public bool AttachedToDesktop;
            public uint Rotation;
            public IntPtr Monitor;
        }
        private struct RECT { public int Left, Top, Right, Bottom; }

        [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIOutput
        {
            /// <summary>
            /// Placeholders that occupy the inherited IDXGIObject vtable slots, in order, so the
            /// real method lands on the correct slot. They must not be removed or reordered.
            /// </summary>
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            [MethodImpl(MethodImplOptions.PreserveSig)] int GetDesc(out DXGI_OUTPUT_DESC pDesc);
        }

        [ComImport, Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIAdapter
        {
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            [MethodImpl(MethodImplOptions.PreserveSig)] int EnumOutputs(uint output, out IDXGIOutput? ppOutput);
        }

        [ComImport, Guid("7b7166ec-21c7-44ae-b21a-c9ae321ae369"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIFactory
        {
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            [MethodImpl(MethodImplOptions.PreserveSig)] int EnumAdapters(uint adapter, out IDXGIAdapter? ppAdapter);
        }

        public static Dictionary<string, int> OutputIndexByDevice()
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Guid iid = IID_IDXGIFactory;
            // A failed factory yields an empty map, so the caller falls back to the display index.
            if (CreateDXGIFactory(ref iid, out IDXGIFactory? factory) != 0 || factory is null) return map;
            try
            {
                // The output counter runs across all adapters instead of restarting per adapter,
                // giving adapter-major numbering.
                int outIdx = 0;
                for (uint a = 0; factory.EnumAdapters(a, out IDXGIAdapter? adapter) == 0 && adapter is not null; a++)
                {
                    try
                    {
                        for (uint o = 0; adapter.EnumOutputs(o, out IDXGIOutput? output) == 0 && output is not null; o++, outIdx++)
                        {
                            try
                            {
                                if (output.GetDesc(out DXGI_OUTPUT_DESC desc) == 0 && !string.IsNullOrEmpty(desc.DeviceName))
                                    map[desc.DeviceName] = outIdx;
                            }
                            finally { Marshal.ReleaseComObject(output); }
                        }
                    }
                    finally { Marshal.ReleaseComObject(adapter); }
                }
            }
            finally { Marshal.ReleaseComObject(factory); }
            return map;
        }
    }

    /// <summary>
    /// Recording frame rate: at most the quality preset's target, and never
    /// above the refresh rate(s) of what's being captured (capping gdigrab /
    /// ddagrab at the monitor Hz avoids resending identical frames that bloat
    /// the file).
    /// </summary>
    private int ComputeCaptureFps()
    {
        // With no planned devices (full desktop), the primary monitor's refresh rate is the cap.
        var devices = _planDevices.Count > 0 ? _planDevices : new List<string> { PrimaryDevice() };
        int hz = 0;
        foreach (var dev in devices)
        {
            if (string.IsNullOrEmpty(dev)) continue;
            int m = RefreshHzForDevice(dev);
            // The slowest monitor wins. For example, 144 Hz and 60 Hz capture at 60, and a 30 fps
            // preset stays at 30.
            if (m > 0) hz = hz == 0 ? m : Math.Min(hz, m);
        }
        // If no refresh rate could be read, the preset's rate is used unchanged.
        return hz <= 0 ? _quality.Fps : Math.Min(_quality.Fps, hz);
    }

    private static string PrimaryDevice()
    {
        return Screen.PrimaryScreen?.DeviceName
               ?? Screen.AllScreens.FirstOrDefault()?.DeviceName
               ?? "";
    }

    [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string? lpszDriver, string lpszDevice, string? lpszOutput, IntPtr lpInitData);

    // Raw device-context refresh rate — no DXGI enumeration.
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    /// <summary>
    /// Reports the monitor's current refresh rate (e.g. 120), via
    /// CreateDC + GetDeviceCaps(VREFRESH); 0 when unknown (&lt;=1 = default).
    /// </summary>
    private static int RefreshHzForDevice(string deviceName)
    {
        IntPtr hdc = IntPtr.Zero;
        try
        {
            hdc = CreateDC(null, deviceName, null, IntPtr.Zero);
            if (hdc == IntPtr.Zero) return 0;
            int hz = GetDeviceCaps(hdc, 116); // VREFRESH
            // GetDeviceCaps returns 0 or 1 for the hardware default rate, which is treated as
            // unknown.
            return hz > 1 ? hz : 0;
        }
        catch { return 0; }
        finally { if (hdc != IntPtr.Zero) DeleteDC(hdc); }
    }

    // ── audio plumbing ─────────────────────────────────────────────────
    //
    // Each source is converted to the mixer's format (stereo, 48 kHz float).
    // The pipe gets 16-bit PCM so it matches ffmpeg's `-f s16le`.

    private bool TryStartAudio()
    {
        _mixer = new MixingSampleProvider(
            WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels))
        { ReadFully = true };

        bool any = false;

        try
        {
            _loopback = new WasapiLoopbackCapture();
            _mixer.AddMixerInput(BuildSource(_loopback));
            _loopback.StartRecording();
            any = true;
        }
        catch { try { _loopback?.Dispose(); } catch { } _loopback = null; }

        try
        {
            _mic = new WasapiCapture();
            _mixer.AddMixerInput(BuildSource(_mic));
            _mic.StartRecording();
            any = true;
        }
        catch { try { _mic?.Dispose(); } catch { } _mic = null; }

        // Audio counts as available if either loopback or microphone started. With neither,
        // recording continues video-only.
        if (!any) { _mixer = null; return false; }

        try
        {
            // The pipe must exist before ffmpeg starts, because ffmpeg opens it as its first
            // input. It allows a single instance, so only one recording can use it at a time.
            _pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        catch { CleanupAudio(); return false; }
        return true;
    }

    /// <summary>
    /// Builds one capture source: copies the device's samples into a buffer
    /// (on the capture's own thread — never block it) and hands back a
    /// provider already converted to our target format: stereo, 48 kHz,
    /// 32-bit float (the mixer's native format).
    /// </summary>
    private ISampleProvider BuildSource(IWaveIn capture)
    {
        var captureFormat = capture.WaveFormat;
        // Two seconds of headroom per source. On overflow the newest data is discarded instead of
        // blocking the capture thread.
        var buffer = new BufferedWaveProvider(captureFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(2),
        };
        // Samples are only buffered while the pump runs. Audio captured before ffmpeg connects is
        // dropped rather than queued, which would push the audio late against the video.
        capture.DataAvailable += (_, e) => { if (_pumping) buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); };

        ISampleProvider sp = buffer.ToSampleProvider();   // float, captureFormat rate + channels
        if (captureFormat.Channels == 1)
            sp = new MonoToStereoSampleProvider(sp);
        else if (captureFormat.Channels > 2)
            sp = new MultiplexingSampleProvider(new[] { sp }, 2);
        // The mixer only accepts inputs at exactly 48 kHz, so other device rates are resampled
        // here.
        if (sp.WaveFormat.SampleRate != SampleRate)
            sp = new WdlResamplingSampleProvider(sp, SampleRate);
        return sp;
    }

    private void StartPump()
    {
        _pumping = true;
        _pump = new Thread(() =>
        {
            var pipe = _pipe!;
            // Blocks until ffmpeg opens the pipe. If the pipe is disposed first, this throws and
            // the thread just exits.
            try { pipe.WaitForConnection(); } catch { return; }

            var mixer = _mixer;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long samplesWritten = 0;   // per channel
            const int chunkFrames = 4800; // 100 ms
            var floats = new float[chunkFrames * Channels];
            var bytes = new byte[floats.Length * 2]; // 16-bit PCM

            try
            {
                // The loop also ends when ffmpeg exits, since later writes would have no reader.
                while (_pumping && _ffmpeg is { HasExited: false })
                {
                    // Pace output by wall-clock time; the mixer fills silence when
                    // no source has audio, so A/V stay locked.
                    long target = (long)(clock.Elapsed.TotalSeconds * SampleRate);
                    long due = target - samplesWritten;
                    // Never write more than one 100 ms chunk per pass. After a stall, the backlog
                    // is drained over several passes instead of overflowing the buffers.
                    int n = (int)Math.Min(due, chunkFrames);
                    // Nothing is due yet, so back off briefly rather than spin.
                    if (n <= 0) { Thread.Sleep(5); continue; }

                    int totalSamples = n * Channels;
                    // ReadFully on the mixer means this returns the full count, padded with
                    // silence, even when the sources have nothing buffered.
                    int read = mixer!.Read(floats, 0, totalSamples);
                    // Convert float -> s16le.
                    int o = 0;
                    for (int i = 0; i < read; i++)
                    {
                        // Scale to 16-bit and clamp so mixed peaks above 1.0 saturate instead of
                        // wrapping around.
                        short v = (short)Math.Clamp(floats[i] * 32767f, -32768f, 32767f);
                        // Low byte first, to match ffmpeg's little-endian `-f s16le` input.
                        bytes[o++] = (byte)(v & 0xFF);
                        bytes[o++] = (byte)((v >> 8) & 0xFF);
                    }
                    pipe.Write(bytes, 0, o);
                    samplesWritten += read / Channels;
                }
            }
            catch { /* pipe closed when ffmpeg stops */ }
        })
        { IsBackground = true, Name = "CyneVex-AudioPump" };
        _pump.Start();
    }

    private void CleanupAudio()
    {
        _pumping = false;
        // Wait for the pump to leave its loop before the pipe it writes to is disposed.
        try { _pump?.Join(1500); } catch { }
        _pump = null;
        try { _loopback?.StopRecording(); } catch { }
        try { _mic?.StopRecording(); } catch { }
        try { _loopback?.Dispose(); } catch { }
        try { _mic?.Dispose(); } catch { }
        _loopback = null; _mic = null;
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        _mixer = null;
    }

    public void Dispose()
    {
        // Finalizes any running clip so disposal doesn't leave an unfinished file, and releases
        // one whose ffmpeg already exited.
        try { Stop(); } catch { }
    }
}
