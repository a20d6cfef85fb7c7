using System;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyneVex.Shared;
using System.Linq;
using System.Text.Json;
using System.IO;

namespace CyneVex.Agent;

public sealed class StatusForm : Form
{
    private static readonly Color Bg       = Color.FromArgb(11, 13, 18);
    private static readonly Color Surface  = Color.FromArgb(21, 23, 30);
    private static readonly Color Accent   = Color.FromArgb(255, 30, 60);
    private static readonly Color Cyan     = Color.FromArgb(0, 229, 255);
    private static readonly Color TextC    = Color.FromArgb(242, 245, 250);
    private static readonly Color Muted    = Color.FromArgb(126, 134, 150);
    private static readonly Color Green    = Color.FromArgb(56, 224, 123);

    /// <summary>4 fixed dial slots (2x2).</summary>
    private readonly List<Rectangle> _slots = new();
    /// <summary>Current widget order; each key maps to one dial (moved via drag handle).</summary>
    private List<string> _order = new() { "cpu", "gpu", "mem", "fps" };

    private readonly HardwareMonitor _hw;
    private readonly SecurityService _sec;
    private readonly Dictionary<string, DialCard> _dials = new();
    private readonly Label _addr = MakeLabel(15, FontStyle.Bold, Cyan);
    private readonly Label _machine = MakeLabel(9, FontStyle.Regular, Muted);
    private readonly Label _paired = MakeLabel(9, FontStyle.Bold, Green);
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 33 }; // ~30 fps
    private double _glow, _phase;  // emblem pulse phase
    private double _scan;          // HUD scanline sweep phase
    private readonly string _address; // local dashboard URL shown to pair from the phone
    private string? _dragKey;      // widget being repositioned by drag-and-drop

    [DllImport("user32.dll")] private static extern int ReleaseCapture();
    [DllImport("user32.dll")] private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    public StatusForm(HardwareMonitor hw, SecurityService sec, string address, Func<Task> onQuit)
    {
        _hw = hw;
        _sec = sec;
        _address = address;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true; // flicker-free glow repaint
        BackColor = Bg;
        ClientSize = new Size(440, 650);
        ShowInTaskbar = true;   // always visible in the taskbar so the app can be brought back
        Text = "CyneVex Agent";

        BuildUi(onQuit);

        _timer.Tick += (_, _) => RefreshReadings();
        // Each tick advances the phase by 0.05, so the emblem pulse repeats about every 126 ticks,
        // roughly 4 seconds at 33 ms. The glow value is mapped into 0..1.
        _anim.Tick += (_, _) => { _phase += 0.05; _glow = (Math.Sin(_phase) * 0.5 + 0.5); _scan += 1; Invalidate();
                                  foreach (var d in _dials.Values) d.Gauge.Step(); };
        RefreshReadings();
        Resize += (_, _) => ApplyRoundedRegion(); // rounded window (rebuild region on size change)
        ApplyRoundedRegion();
        VisibleChanged += (_, _) =>
        {
            // Both timers run only while the window is visible, so a hidden window does no
            // sampling or repainting. On becoming visible it refreshes at once rather than waiting
            // up to a second.
            if (Visible)
            {
                _timer.Start();
                _anim.Start();
                RefreshReadings();
                BringToForeground();
            }
            else
            {
                _timer.Stop();
                _anim.Stop();
            }
        };
        Shown += (_, _) => BringToForeground();
    }

    /// <summary>
    /// Pops the window to the front and focuses it. Windows restricts a background
    /// process's calls to SetForegroundWindow (it only flashes the taskbar button),
    /// so a TopMost pulse is the reliable way to raise it above other windows.
    /// The window stays resizable/closable; it is NOT left always-on-top.
    /// </summary>
    private void BringToForeground()
    {
        TopMost = true;
        Activate();
        BringToFront();
        // TopMost is set only briefly. Clearing it right away keeps the window in normal z-order
        // after it has been raised.
        TopMost = false;
    }

    private void BuildUi(Func<Task> onQuit)
    {
        // Top accent strip (4px bar along the top edge).
        Controls.Add(new Panel { BackColor = Accent, Bounds = new Rectangle(0, 0, ClientSize.Width, 4) });

        // Close (minimize to tray). Flat glyph — no built-in chrome (borderless).
        var close = new Label
        {
            Text = "✕",
            Font = Fonts.Get(12, FontStyle.Regular),
            ForeColor = Muted,
            Bounds = new Rectangle(ClientSize.Width - 42, 20, 30, 30),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Hide();
        Controls.Add(close);

        // Drag region: press in the top 80px to move the borderless window.
        MouseDown += (_, e) =>
        {
            // Only presses in the top 80px, the title and emblem band, move the window. Presses on
            // child controls go to those controls and never reach this handler.
            if (e.Button == MouseButtons.Left && e.Y < 80)
            {
                // The left press has captured the mouse for the form. Capture is released so the
                // posted caption click can start the system's own window-move loop.
                ReleaseCapture();
                // This posts a title-bar press (0xA1 with hit-test 2), which lets Windows move the
                // borderless window as if its caption had been dragged.
                SendMessage(Handle, 0xA1, 2, 0); // WM_NCLBUTTONDOWN | HTCAPTION
            }
        };

        // Pairing panel — an HUD-style chamfered accent panel.
        var panel = MakePanel(18, 84, ClientSize.Width - 36, 92);
        Controls.Add(panel);
        // Section tick above the CONNECT label.
        panel.Controls.Add(new TickControl { Bounds = new Rectangle(14, 14, 3, 13), BackColor = Surface });
        var addrLabel = MakeLabel(8, FontStyle.Bold, Muted);
        addrLabel.Text = "CONNECT FROM PHONE";
        addrLabel.Bounds = new Rectangle(24, 12, 300, 16);
        panel.Controls.Add(addrLabel);
        _addr.Bounds = new Rectangle(14, 30, panel.Width - 28, 30);
        panel.Controls.Add(_addr);
        _machine.Bounds = new Rectangle(14, 62, 190, 18);
        panel.Controls.Add(_machine);
        _paired.Bounds = new Rectangle(panel.Width - 150, 62, 136, 18);
        _paired.TextAlign = ContentAlignment.MiddleRight;
        panel.Controls.Add(_paired);

        // ----- draggable gauges (mouse-draggable widgets) -----
        int gw = (ClientSize.Width - 36 - 12) / 2;  // two columns
        // Each column is (440 - 36 - 12) / 2 = 196 px wide. The second row starts at 188 + 140 +
        // 12 = 340.
        int x0 = 18, rowY1 = 188, rowY2 = 188 + 140 + 12, rowH = 140;
        _slots.Add(new Rectangle(x0, rowY1, gw, rowH));
        _slots.Add(new Rectangle(x0 + gw + 12, rowY1, gw, rowH));
        _slots.Add(new Rectangle(x0, rowY2, gw, rowH));
        _slots.Add(new Rectangle(x0 + gw + 12, rowY2, gw, rowH));

        // Gauges with a drag handle — grab the dots in the top-right corner to move.
        CreateDial("cpu", "CPU", "%");
        CreateDial("gpu", "GPU", "%");
        CreateDial("mem", "MEMORY", "%");
        CreateDial("fps", "FPS", "fps", Cyan);

        // This runs after all CreateDial calls, because LoadOrder validates the saved file against
        // the keys already in _dials.
        _order = LoadOrder();
        ApplyOrder();

        // The buttons start 12 px below the second dial row, at 340 + 140 + 12 = 492. With three
        // rows of buttons this fills the 650px height.
        int by = rowY2 + rowH + 12;
        Controls.Add(MakeButton("PAIR A DEVICE", 18, by, ClientSize.Width - 36, 44, true,
            (_, _) => { _sec.GeneratePin(); }));
        Controls.Add(MakeButton("OPEN DASHBOARD IN BROWSER", 18, by + 52, ClientSize.Width - 36, 44, false,
            (_, _) => OpenDashboard()));
        Controls.Add(MakeButton("HIDE", 18, by + 104, gw, 42, false, (_, _) => Hide()));
        Controls.Add(MakeButton("QUIT", 18 + gw + 12, by + 104, gw, 42, false, async (_, _) =>
        {
            // Errors from the quit callback are swallowed, so Application.Exit is always reached.
            _timer.Stop(); try { await onQuit(); } catch { }
            Application.Exit();
        }));
    }

    /// <summary>Opens the agent's local dashboard page in the default browser.</summary>
    private void OpenDashboard()
    {
        // Build from the live port so it works whatever port the agent is serving on.
        int port = 5005;
        // If the address does not parse as a URI, the port falls back to 5005. The browser is
        // always opened on localhost, whatever host the address names.
        try { port = new Uri(_address).Port; } catch { }
        var url = $"http://localhost:{port}/";
        // A failure to launch the browser is swallowed, so a missing default handler does not
        // crash the UI thread.
        try { AppCatalog.StartShell(url); } catch { }
    }

    private void CreateDial(string key, string title, string unit, Color? fixedColor = null)
    {
        var card = new CardPanel { BackColor = Surface };
        // Section tick in the card's top-left corner.
        card.Controls.Add(new TickControl { Bounds = new Rectangle(12, 12, 3, 13), BackColor = Surface });
        var t = MakeLabel(8, FontStyle.Bold, TextC);
        t.Text = title;
        card.Controls.Add(t);
        var handle = new HandleControl { BackColor = Surface };
        card.Controls.Add(handle);
        var gauge = new GaugeControl(Surface) { Unit = unit };
        if (fixedColor is Color fc) gauge.FixedColor = fc;
        card.Controls.Add(gauge);
        Controls.Add(card);
        _dials[key] = new DialCard { Key = key, Panel = card, Gauge = gauge, Title = t, Handle = handle };

        handle.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) { _dragKey = key; handle.Capture = true; }
        };
        // MouseMove also fires without a button held, so highlighting happens only while a drag
        // started by MouseDown is in progress.
        handle.MouseMove += (_, _) => { if (_dragKey != null) HighlightSlotAt(Cursor.Position); };
        handle.MouseUp += (_, _) =>
        {
            if (_dragKey == null) return;
            handle.Capture = false;
            // Cursor.Position is in screen coordinates. Because the handle holds mouse capture,
            // the drop can land over any card, not only over the handle that received the press.
            int slot = SlotIndexAt(Cursor.Position);
            if (slot >= 0)
            {
                // Dropping onto another slot swaps the two dials, so the order stays a permutation
                // of the keys. Dropping outside every slot (-1) or back on the dial's own slot
                // changes nothing, and nothing is saved.
                int from = _order.IndexOf(_dragKey);
                if (from >= 0 && slot != from)
                {
                    (_order[from], _order[slot]) = (_order[slot], _order[from]);
                    ApplyOrder();
                    SaveOrder();
                }
            }
            ClearHighlights();
            _dragKey = null;
        };
    }

    // Assign each dial key a fixed slot, in the current custom order.
    private void ApplyOrder()
    {
        // The loop below reads _order[i] for every slot and looks each key up in _dials, so the
        // order must hold exactly the dial keys, each once. Any mismatch falls back to the dial
        // creation order instead of throwing. This also assumes there are as many slots as dials
        // (four of each).
        if (_order.Count != _dials.Count || _order.Any(k => !_dials.ContainsKey(k)) || _order.Distinct().Count() != _dials.Count)
            _order = _dials.Keys.ToList();

        for (int i = 0; i < _slots.Count; i++)
        {
            var r = _slots[i];
            var d = _dials[_order[i]];
            d.Panel.Bounds = r;
            // Child bounds are relative to each card. The title leaves 56 px on the right for the
            // drag handle.
            d.Title.Bounds = new Rectangle(22, 10, r.Width - 56, 16);
            d.Handle.Bounds = new Rectangle(r.Width - 28, 6, 22, 22);
            d.Gauge.Bounds = new Rectangle(5, 30, r.Width - 10, r.Height - 36);
        }
    }

    private int SlotIndexAt(Point screen)
    {
        var p = PointToClient(screen);
        for (int i = 0; i < _slots.Count; i++)
            if (_slots[i].Contains(p)) return i;
        return -1;
    }

    private void HighlightSlotAt(Point screen)
    {
        int over = SlotIndexAt(screen);
        for (int i = 0; i < _slots.Count; i++)
        {
            var key = _order[i];
            // The slot under the dragged dial itself is never outlined; only a different dial's
            // slot shows as the drop target.
            bool target = i == over && key != _dragKey;
            if (_dials[key].Panel.Highlight != target) { _dials[key].Panel.Highlight = target; _dials[key].Panel.Invalidate(); }
        }
    }

    private void ClearHighlights()
    {
        foreach (var d in _dials.Values)
            if (d.Panel.Highlight) { d.Panel.Highlight = false; d.Panel.Invalidate(); }
    }

    // ----- custom order persistence -----
    private static string LayoutFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyneVex", "dial_order.json");

    private List<string> LoadOrder()
    {
        try
        {
            if (File.Exists(LayoutFile))
            {
                var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LayoutFile));
                // A saved list is used only if it has the same count and the same keys as the
                // dials, with no duplicates. A stale, truncated or hand-edited file falls through
                // to the default order. A missing or unreadable file does the same.
                if (list != null && list.Count == _dials.Count && list.All(_dials.ContainsKey) && list.Distinct().Count() == _dials.Count)
                    return list;
            }
        }
        catch { }
        return _dials.Keys.ToList();
    }

    private void SaveOrder()
    {
        try
        {
            // The settings folder may not exist on first save. Any failure is swallowed, so the
            // new order still applies for the rest of the session.
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile)!);
            File.WriteAllText(LayoutFile, JsonSerializer.Serialize(_order));
        }
        catch { }
    }

    private void RefreshReadings()
    {
        var m = _hw.Latest;
        _addr.Text = _address;
        _machine.Text = m.MachineName;
        // This label is recomputed on every timer tick, so pairing or unpairing shows up within
        // about a second.
        _paired.Text = _sec.DeviceCount > 0 ? $"{_sec.DeviceCount} PAIRED" : "NOT PAIRED";
        _paired.ForeColor = _sec.DeviceCount > 0 ? Green : Muted;

        SetDial("cpu", m.Cpu.LoadPercent, $"{m.Cpu.LoadPercent:0}");
        SetDial("gpu", m.Gpu.LoadPercent, $"{m.Gpu.LoadPercent:0}");
        SetDial("mem", m.Memory.LoadPercent, $"{m.Memory.LoadPercent:0}");
        // FPS has no natural maximum, so 240 fps fills the ring and anything higher is capped at
        // 100%. For example, 120 fps gives 50%. With no FPS reading the ring goes to 0 and the
        // text shows a dash.
        SetDial("fps", Math.Min((m.Fps ?? 0) / 240.0 * 100, 100), m.Fps is double f ? $"{f:0}" : "—");
    }

    private void SetDial(string key, double target, string text)
    {
        // An unknown key is ignored, so a missing dial never throws during a refresh.
        if (!_dials.TryGetValue(key, out var d)) return;
        d.Gauge.Target = target;
        d.Gauge.CenterText = text;
    }

    private Panel MakePanel(int x, int y, int w, int h) =>
        new CardPanel { BackColor = Surface, Bounds = new Rectangle(x, y, w, h) };

    private Button MakeButton(string text, int x, int y, int w, int h, bool accent, EventHandler onClick)
    {
        var b = new RoundButton
        {
            Text = text,
            Bounds = new Rectangle(x, y, w, h),
            Font = Fonts.Get(11, FontStyle.Regular),
            ForeColor = accent ? Color.White : TextC,
            Cut = 10,
            Backdrop = Color.FromArgb(9, 10, 14),
        };
        if (accent)
        {
            b.Fill = Accent; b.Fill2 = Color.FromArgb(255, 0, 102); b.BorderW = 0;
        }
        else
        {
            b.Fill = Surface; b.HoverFill = Color.FromArgb(30, 34, 43);
            b.NeonBorder = true; // chamfered scan-line frame + neon halo
            b.BorderW = 1;
        }
        b.Click += onClick;
        return b;
    }

    // ----- rounded window (GDI region) -----
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    private void ApplyRoundedRegion()
    {
        // Region coords in pixels (HRGN units) — not DIP-scaled — so it rounds correctly on
        // any display scale. Background is painted with the same corner values in OnPaintBackground.
        // FromHrgn copies the region, so the handle is deleted once the copy is made; the
        // region it replaces is released too.
        var hrgn = CreateRoundRectRgn(0, 0, Width, Height, 22, 22);
        var old = Region;
        Region = Region.FromHrgn(hrgn);
        DeleteObject(hrgn);
        old?.Dispose();
    }

    // ----- custom HUD painting -----
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics; Gfx.Hq(g);
        int w = Width, h = Height;

        // Background: dark vertical gradient + faint scanlines + deep ambient glow.
        using (var bg = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(18, 18, 27), Color.FromArgb(5, 5, 7), LinearGradientMode.Vertical))
            g.FillRectangle(bg, ClientRectangle);

        using (var line = new Pen(Color.FromArgb(13, 150, 170, 200)))
        {
            const double spacing = 40;
            // The horizontal lines drift downward at 0.6 px per tick and wrap every 40 px.
            // Starting one spacing above zero keeps the top edge covered.
            double offY = (_scan * 0.6) % spacing;
            for (double y = offY - spacing; y < h; y += spacing)
                g.DrawLine(line, 0, (float)y, w, (float)y);
            // Subtle vertical scanlines drifting the other way for a HUD grid feel.
            double offX = (-_scan * 0.25) % spacing; if (offX < 0) offX += spacing;
            for (double x = offX - spacing; x < w; x += spacing)
                g.DrawLine(line, (float)x, 0, (float)x, h);
        }

        using (var amb = new GraphicsPath())
        {
            float ax = (float)(w * 0.18 + Math.Sin(_scan * 0.01) * 32), ay = 64;
            amb.AddEllipse(ax - 230, ay - 230, 460, 460);
            using (var amp = new PathGradientBrush(amb)
            {
                CenterColor = Color.FromArgb(46, 255, 30, 60),
                SurroundColors = new[] { Color.Transparent },
            })
                g.FillPath(amp, amb);
        }

        // Top glow bar.
        using (var hot = new LinearGradientBrush(new Rectangle(0, 0, w, 80),
            Color.FromArgb(40, 255, 30, 60), Color.Transparent, LinearGradientMode.Vertical))
            g.FillRectangle(hot, new Rectangle(0, 0, w, 80));

        // Moving scan-light sweeping down the window.
        float sy = (float)((_scan * 1.1) % (h + 160) - 80);
        using var scanBrush = new SolidBrush(Color.FromArgb(46, 0, 229, 255));
        g.FillRectangle(scanBrush, 0, sy, w, 2);
        using var scanGlow = new SolidBrush(Color.FromArgb(16, 0, 229, 255));
        g.FillRectangle(scanGlow, 0, sy - 3, w, 1);
        g.FillRectangle(scanGlow, 0, sy + 3, w, 1);

        // Thin rounded border, drawn with the smooth rounded rect helper so the rounding stays uniform.
        using (var path = RoundButton.RoundedRect(new Rectangle(0, 0, w - 1, h - 1), 11))
        using (var pen = new Pen(Color.FromArgb(120, 255, 30, 60), 1.5f))
            g.DrawPath(pen, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        DrawEmblem(e.Graphics, EmblemRect, _glow);
        DrawTitle(e.Graphics);
    }

    private static readonly Rectangle EmblemRect = new(16, 16, 56, 56);

    private void DrawTitle(Graphics g)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        var sf = StringFormat.GenericTypographic;

        // "CORE" + "STREAM", single line, next to the 56px logo.
        using var tf = Fonts.Get(19f);
        using var tw = new SolidBrush(TextC);
        using var ta = new SolidBrush(Accent);
        float coreW = g.MeasureString("CORE", tf, PointF.Empty, sf).Width;
        g.DrawString("CORE", tf, tw, 84, 20, sf);
        g.DrawString("STREAM", tf, ta, 84 + coreW, 20, sf);

        using var sub = Fonts.Get(8f);
        using var subC = new SolidBrush(Muted);
        g.DrawString("AGENT", sub, subC, 86, 55, sf);
        float subW = g.MeasureString("AGENT", sub, PointF.Empty, sf).Width;
        using var verC = new SolidBrush(Color.FromArgb(170, 0, 229, 255));
        g.DrawString("v" + AppInfo.Version, sub, verC, 86 + subW + 9, 55, sf);
    }

    /// <summary>The logo: a red gauge ring wrapping a cyan power pulse with an accent spark.</summary>
    private static void DrawEmblem(Graphics g, Rectangle bounds, double glow)
    {
        Gfx.Hq(g);
        // The emblem is drawn in a 456-unit design space. For the 56px emblem the scale is 56/456,
        // about 0.123 px per unit.
        float scale = System.Math.Min(bounds.Width, bounds.Height) / 456f;

        float cx = bounds.X, cy = bounds.Y;
        float mx = cx + bounds.Width / 2f, my = cy + bounds.Height / 2f;
        float r = 150f * scale;
        var circle = new RectangleF(mx - r, my - r, 2 * r, 2 * r);

        // Ring track (dim, pulsing 270° arc) — gives the gauge its shape.
        int trackA = (int)(35 + glow * 150);
        using (var track = new Pen(Color.FromArgb(trackA, 255, 30, 60), 58f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(track, circle, 135, 270);
        // Bright gradient arc over the track.
        using (var ringBrush = new LinearGradientBrush(new PointF(mx - r, my - r), new PointF(mx + r, my + r),
                Accent, Color.FromArgb(255, 0, 102)))
        using (var ring = new Pen(ringBrush, 34f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(ring, circle, 135, 270);

        // Power pulse polyline (design coordinates, scaled into the logo).
        float[] pulse =
        {
            146, 230, 190, 230, 212, 170, 240, 300, 264, 200, 288, 230, 332, 230,
        };
        var pts = new PointF[pulse.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(cx + pulse[i * 2] * scale, cy + pulse[i * 2 + 1] * scale);
        using (var line = new Pen(Cyan, 17f * scale)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) g.DrawLines(line, pts);

        // Accent spark dot (r=21 at (334,334) with a white core r=9).
        using (var s = new SolidBrush(Color.FromArgb(255, 0, 102))) g.FillEllipse(s, cx + 334 * scale - 21 * scale, cy + 334 * scale - 21 * scale, 42 * scale, 42 * scale);
        using (var w = new SolidBrush(Color.White)) g.FillEllipse(w, cx + 334 * scale - 9 * scale, cy + 334 * scale - 9 * scale, 18 * scale, 18 * scale);
    }

    private static Label MakeLabel(float size, FontStyle style, Color color) => new SmoothLabel
    {
        Font = style.HasFlag(FontStyle.Bold) ? Fonts.Get(size) : Fonts.Medium(size),
        ForeColor = color,
        AutoSize = false,
        BackColor = Surface,  // parent panel color so subpixel AA composites correctly
        TextAlign = ContentAlignment.MiddleLeft,
    };

    protected override void Dispose(bool disposing)
    {
        // The timers are disposed with the form so their ticks cannot reach controls that have
        // already been disposed.
        if (disposing) { _timer.Dispose(); _anim.Dispose(); }
        base.Dispose(disposing);
    }

    private sealed class DialCard
    {
        public required string Key;
        public required CardPanel Panel;
        public required GaugeControl Gauge;
        public required Label Title;
        public required HandleControl Handle;
    }

    /// <summary>Animated gauge dial: eases toward a target, draws a track + progress arc + centered text.</summary>
    private sealed class GaugeControl : Control
    {
        public double Target;
        public Color? FixedColor;
        private double _shown;
        public string CenterText = "";
        public string Unit = "";
        public GaugeControl(Color bg) { DoubleBuffered = true; BackColor = bg; }

        /// <summary>Advance the displayed value toward the target (ease). Called on the anim tick.</summary>
        public void Step()
        {
            // Each animation tick closes 20% of the remaining gap. A jump from 0 to 100 shows 20,
            // 36, 48.8, and so on. Once within 0.1 it snaps to the target, so the value settles
            // exactly instead of creeping forever.
            _shown += (Target - _shown) * 0.2;
            if (Math.Abs(Target - _shown) < 0.1) _shown = Target;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Gfx.Hq(g);
            float size = Math.Min(Width, Height);
            float stroke = size * 0.11f;               // slimmer relative ring
            float inset = stroke / 2f + 6f;
            var r = new RectangleF((Width - size) / 2f + inset, (Height - size) / 2f + inset, size - 2 * inset, size - 2 * inset);

            using (var track = new Pen(Color.FromArgb(27, 31, 41), stroke))
                g.DrawEllipse(track, r);
            double p = Math.Clamp(_shown / 100.0, 0, 1);
            // Below 60% the arc is green, from 60% to under 85% it is amber, and above that it is
            // red. A FixedColor, as used by the FPS dial, overrides this scale.
            var color = FixedColor ?? (p < 0.6 ? Green : p < 0.85 ? Color.FromArgb(255, 176, 32) : Color.FromArgb(255, 59, 59));
            // Below this the arc is skipped, so a zero reading does not draw a round-capped dot at
            // the top of the ring.
            if (p > 0.001)
            {
                float sweep = (float)(360 * p);
                using (var glow = new Pen(Color.FromArgb(70, color), stroke * 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(glow, r, -90, sweep);
                using (var arc = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, r, -90, sweep);
            }

            // Value + unit group, centered. The center space is narrow, so the value size
            // is clamped to the ring width (e.g. "888" must not overflow the dial).
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            bool hasUnit = !string.IsNullOrEmpty(Unit);
            // The usable text width is the ring's inner diameter less almost two stroke widths,
            // which keeps the digits clear of the thick arc.
            float maxW = r.Width - stroke * 1.8f;
            float big = size * 0.30f;
            // The value font is sized so that the three-digit sample "888" fits inside the ring.
            // If it would overflow, the font is scaled down by maxW/w, so every value up to three
            // digits fits.
            using (var measureFont = Fonts.Get(big)) { float w = g.MeasureString("888", measureFont).Width; if (w > maxW) big *= (maxW / w); }
            using var bigFont = Fonts.Get(big);
            using var numBrush = new SolidBrush(TextC);
            var szN = g.MeasureString(CenterText, bigFont, PointF.Empty, StringFormat.GenericTypographic);
            using var unitFont = Fonts.Medium(size * 0.10f);
            var szU = hasUnit ? g.MeasureString(Unit, unitFont, PointF.Empty, StringFormat.GenericTypographic) : SizeF.Empty;
            float gap = hasUnit ? size * 0.05f : 0f;
            float totalH = szN.Height + (hasUnit ? szU.Height + gap : 0f);
            float top = (Height - totalH) / 2f;
            g.DrawString(CenterText, bigFont, numBrush, (Width - szN.Width) / 2f, top, StringFormat.GenericTypographic);
            if (hasUnit)
            {
                using var unitBrush = new SolidBrush(Muted);
                g.DrawString(Unit, unitFont, unitBrush, (Width - szU.Width) / 2f, top + szN.Height + gap, StringFormat.GenericTypographic);
            }
        }
    }

    // Chamfered dial card via polygon (GDI has no native miter-cut). 14px chamfers; gradient
    // border, a short accent strip along the top, and a cyan outline when another dial is
    // dragged over it.
    private sealed class CardPanel : Panel
    {
        public bool Highlight;
        private const int Cut = 14;
        public CardPanel() { DoubleBuffered = true; }

        private static GraphicsPath Chamfer(int w, int h, int c)
        {
            var p = new GraphicsPath();
            p.AddPolygon(new[] { new Point(0, 0), new Point(w - c, 0), new Point(w, c), new Point(w, h), new Point(c, h), new Point(0, h - c) });
            return p;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A zero-sized panel produces a degenerate path, so the region is left unchanged until
            // the panel has a real size.
            if (Width <= 0 || Height <= 0) return;
            using var path = Chamfer(Width, Height, Cut);
            Region = new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Gfx.Hq(g);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);

            // The outline path is one pixel smaller than the region so the 1.4px pen stays inside
            // the clipped area.
            using (var path = Chamfer(Width - 1, Height - 1, Cut))
            {
                // Thin gradient border — red/cyan hologram feel.
                using (var border = new LinearGradientBrush(rect, Color.FromArgb(220, 255, 30, 60), Color.FromArgb(150, 0, 229, 255), 130f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(225, 255, 30, 60), Color.FromArgb(150, 255, 0, 102), Color.FromArgb(140, 0, 229, 255) },
                        Positions = new[] { 0f, 0.5f, 1f },
                    },
                })
                using (var pen = new Pen(border, 1.4f))
                    g.DrawPath(pen, path);

                // Red->pink accent strip along the top (ends before the corner cut).
                using (var acc = new LinearGradientBrush(new Rectangle(0, 0, Width, 3), Accent, Color.FromArgb(255, 0, 102), LinearGradientMode.Horizontal))
                    g.FillRectangle(acc, new Rectangle(10, 0, Width - 10 - Cut, 2));

                // This outline is repainted only when Highlight changes, because the panel is
                // invalidated only then.
                if (Highlight) // another gauge being dragged over this slot
                    using (var pen = new Pen(Cyan, 2f)) g.DrawPath(pen, path);
            }
        }
    }

    /// <summary>Precise drag grip: two columns of three steel dots.</summary>
    private sealed class HandleControl : Control
    {
        public HandleControl()
        {
            DoubleBuffered = true;
            Cursor = Cursors.SizeAll;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Gfx.Hq(g);
            using var dot = new SolidBrush(Color.FromArgb(160, 126, 134, 150));
            // Two columns 6 px apart, offset 3 px left, are centered on the control. The three
            // rows sit 6 px apart around the vertical center.
            float cx = Width / 2f - 3, cy = Height / 2f, r = 1.7f;
            foreach (var col in new float[] { cx, cx + 6 })
                foreach (var rowY in new float[] { cy - 6, cy, cy + 6 })
                    g.FillEllipse(dot, col - r, rowY - r, 2 * r, 2 * r);
        }
    }

    /// <summary>3x13 red->pink section tick.</summary>
    private sealed class TickControl : Control
    {
        public TickControl() { DoubleBuffered = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var br = new LinearGradientBrush(ClientRectangle, Accent, Color.FromArgb(255, 0, 102), LinearGradientMode.Vertical);
            g.FillRectangle(br, ClientRectangle);
        }
    }
}
