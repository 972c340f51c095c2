/*
 * Shows a borderless, click-through status pill near the bottom of the monitor under a given
 * window, painted as a per-pixel-alpha layered window rather than through normal form painting.
 * Present sets the status text, picks a state, sizes and places the window for that monitor's DPI,
 * then starts a 25 ms timer. Each tick repaints a freshly drawn frame and handles the timed
 * fade-out and hide. SetLevel and SetPartial only store values that the next frame reads. Frame
 * draws in fixed 680×170 logical units, and PaintLayer scales the result to the DPI-adjusted
 * window size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace MixVoice
{
internal sealed class Overlay : Form
{
    /// <summary>
    /// UpdateLayeredWindow replaces the whole window image with a memory DC's bitmap, so Windows
    /// Forms' own painting never appears on screen.
    /// </summary>
    [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screen, ref PointNative dest, ref SizeNative size, IntPtr source, ref PointNative origin, int key, ref Blend blend, int flags);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    struct PointNative { public int X, Y; public PointNative(int x, int y) { X = x; Y = y; } }
    /// <summary>
    /// Pack=1 keeps the four bytes in the BLENDFUNCTION layout the native call expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    struct Blend { public byte Op, Flags, Alpha, Format; }
    struct SizeNative { public int Width, Height; }
    /// <summary>
    /// Ticks every 25 ms while visible and is stopped once the form hides.
    /// </summary>
    readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 25 };
    /// <summary>
    /// Caches one background bitmap per distinct accent ARGB value. The bitmaps live until Dispose.
    /// </summary>
    readonly Dictionary<int, Bitmap> backgrounds = new Dictionary<int, Bitmap>();
    /// <summary>
    /// Time since the current status began. It drives fade-in, fade-out, auto-hide, the pulse, the
    /// waveform and the recording clock.
    /// </summary>
    readonly Stopwatch age = new Stopwatch();
    string key = "Ожидание", symbol = "●", partial = "";
    internal string SessionWarning = "";
    float scale = 1, level;
    internal int FramesPainted { get; private set; }
    int stableCharacters;
    bool canCopy, fading;
    double hideAfter, fadeStarted;
    /// <summary>
    /// Set by Classify: 0 loading, 1 recording, 2 processing, 3 done, 4 copy offer, 5 anything
    /// else.
    /// </summary>
    int state;
    internal string SpeechLanguage = "auto";
    public event Action CopyRequested, Dismissed;
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // Win32 extended styles: no-activate, layered (needed for UpdateLayeredWindow), tool
            // window (kept out of Alt+Tab) and topmost.
            p.ExStyle |= 0x8000000 | 0x80000 | 0x80 | 0x8;
            return p;
        }
    }
    public Overlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        // Manual keeps the bottom-centre location that Present sets before the handle exists.
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        Size = new Size(680, 170);
        AccessibleName = "MixVoice";
        animation.Tick += delegate
        {
            if (!Visible) { animation.Stop(); return; }
            // hideAfter of 0 means the status never auto-hides. Otherwise fading starts once the
            // age passes it, and the window hides 150 ms later.
            if (hideAfter > 0 && age.Elapsed.TotalMilliseconds >= hideAfter && !fading)
            {
                fading = true; fadeStarted = age.Elapsed.TotalMilliseconds;
            }
            if (fading && age.Elapsed.TotalMilliseconds - fadeStarted >= 150) Hide();
            else PaintLayer();
        };
    }
    internal bool AnimationRunning { get { return animation.Enabled; } }
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Dismissed fires on every hide, whether it follows the timed fade or a Hide call made
        // from elsewhere.
        if (!Visible)
        {
            animation.Stop(); age.Stop();
            if (Dismissed != null) Dismissed();
        }
    }
    /// <summary>
    /// Copy offers take priority over the text. Text that matches none of the literals falls into
    /// state 5, which gets the muted accent and a 2.4 s auto-hide.
    /// </summary>
    int Classify(string text, bool copy)
    {
        if (copy) return 4;
        if (text == "Запись") return 1;
        if (text == "Обработка…") return 2;
        if (text == "Готово" || text == "Скопировано") return 3;
        return text.StartsWith("Загрузка") ? 0 : 5;
    }
    public void Present(string text, string symbol, IntPtr window, bool copy)
    {
        // Re-presenting the recording text while loading or already recording keeps the age clock
        // running, so the elapsed time and full opacity carry over instead of restarting.
        bool stableRecording = Visible && (state == 1 || state == 0) && text == "Запись";
        key = text;
        this.symbol = symbol;
        canCopy = copy;
        state = Classify(text, copy);
        fading = false;
        Cursor = copy ? Cursors.Hand : Cursors.Default;
        AccessibleName = "MixVoice · " + L10n.T(key);
        AccessibleDescription = copy ? L10n.T("Копировать") : L10n.T(key);
        uint dpiX, dpiY;
        // Uses the effective DPI of the monitor nearest the window, clamped to a scale of 1–2. For
        // example, 144 dpi gives 1.5 and a 1020×255 window. A failed call or a missing shcore.dll
        // falls back to 1.
        try { scale = GetDpiForMonitor(MonitorFromWindow(window, 2), 0, out dpiX, out dpiY) == 0 ? Math.Max(1, Math.Min(2, dpiX / 96f)) : 1; } catch (DllNotFoundException) { scale = 1; }
        Size = new Size((int)(680 * scale), (int)(170 * scale));
        Rectangle area = Screen.FromHandle(window).WorkingArea;
        // Centres the window horizontally and sits it 18 logical pixels above the bottom of the
        // working area.
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Bottom - Height - (int)(18 * scale));
        // A copy offer stays for 8 s, a done status for 0.6 s and a state 5 status for 2.4 s.
        // Loading, recording and processing stay until the next Present or Hide.
        hideAfter = copy ? 8000 : state == 3 ? 600 : state == 5 ? 2400 : 0;
        if (!stableRecording) age.Restart();
        if (!Visible) Show();
        // The first paint comes right after Restart, so alpha is near 0 and the window fades in
        // over 150 ms through the timer.
        PaintLayer();
        animation.Start();
    }
    /// <summary>
    /// Amplifies the input by 5 and clamps it to 0–1. For example, 0.1 becomes 0.5, which Frame
    /// uses as the waveform's signal factor.
    /// </summary>
    public void SetLevel(float value) { level = Math.Max(0, Math.Min(1, value * 5)); }
    public void SetPartial(string text) { SetPartial(text, 0); }
    public void SetPartial(MixSpeech.PartialResult result) { SetPartial(result.Text, (result.StableText ?? "").Length); }
    /// <summary>
    /// Keeps roughly the last 180 characters. If a space lies within 32 characters of the cut, the
    /// cut moves to just after it. Otherwise it steps past a low surrogate so a pair isn't split.
    /// Example: length 200 gives start 20; a space at 25 moves start to 26; with stable 50 the kept
    /// text has 24 stable characters.
    /// </summary>
    internal void SetPartial(string text, int stable)
    {
        int start = Math.Max(0, text.Length - 180);
        if (start > 0)
        {
            int space = text.IndexOf(' ', start);
            if (space >= 0 && space - start < 32) start = space + 1;
            else if (char.IsLowSurrogate(text[start])) start++;
        }
        partial = text.Substring(start);
        // Shifts the stable count into the trimmed text's coordinates and clamps it to
        // 0..partial.Length.
        stableCharacters = Math.Max(0, Math.Min(partial.Length, stable - start));
    }
    /// <summary>
    /// Sets text, symbol, copy flag and state without resizing, repositioning, painting or touching
    /// the timers.
    /// </summary>
    internal void SetSample(string text)
    {
        key = text; symbol = text == "Готово" ? "✓" : text == "Запись" ? "●" : "!";
        canCopy = text == "Фокус изменился. Нажмите, чтобы скопировать";
        state = Classify(text, canCopy);
    }
    /// <summary>
    /// Recording is red, done is amber, state 5 is muted, and loading, processing and copy offers
    /// are teal.
    /// </summary>
    Color Accent { get { return state == 1 ? Theme.Red : state == 3 ? Theme.Amber : state == 5 ? Theme.Muted : Theme.Teal; } }
    Bitmap BackgroundLayer()
    {
        int argb = Accent.ToArgb();
        Bitmap cached;
        if (backgrounds.TryGetValue(argb, out cached)) return cached;
        // Drawn at the fixed logical size; PaintLayer does the DPI scaling later.
        Bitmap layer = new Bitmap(680, 170, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(layer))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Round(new RectangleF(18, 90, 644, 62), 31))
            {
                // Draws wide, faint strokes first and narrower, stronger ones over them to make a
                // glow. Alpha rises from 2 at width 18 to 10 at width 2.
                for (int i = 18; i >= 2; i -= 2)
                    using (Pen glow = new Pen(Color.FromArgb((int)(12 * (1 - i / 22.0)), Accent), i)) g.DrawPath(glow, path);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, Theme.Card))) g.FillPath(fill, path);
                using (Pen edge = new Pen(Color.FromArgb(190, Accent), 1.2f)) g.DrawPath(edge, path);
            }
        }
        backgrounds.Add(argb, layer);
        return layer;
    }
    /// <summary>
    /// Builds a new bitmap that the caller must dispose. The cached background is only drawn onto
    /// it, never returned.
    /// </summary>
    internal Bitmap Frame(double seconds, float signal = .5f)
    {
        Bitmap bitmap = new Bitmap(680, 170, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
        using (Font titleFont = new Font("Segoe UI", 11))
        using (Font statusFont = new Font("Segoe UI", 10))
        using (SolidBrush ink = new SolidBrush(Theme.Ink))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawImageUnscaled(BackgroundLayer(), 0, 0);
            if (SpeechLanguage != "auto")
                using (SolidBrush teal = new SolidBrush(Theme.Teal))
                    g.DrawString(SpeechLanguage.ToUpperInvariant(), statusFont, teal, 604, 92);
            if (partial.Length > 0)
            using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisWord })
            {
                // The panel holds two status lines and its bottom edge sits at y=62, above the
                // pill that starts at y=90.
                float height = statusFont.GetHeight(g) * 2, top = 62 - height - 16;
                using (GraphicsPath panel = Theme.Round(new RectangleF(42, top, 596, height + 16), 12))
                using (SolidBrush panelFill = new SolidBrush(Color.FromArgb(225, Theme.Card))) g.FillPath(panelFill, panel);
                RectangleF partialBox = new RectangleF(58, top + 8, 566, height + 1);
                using (SolidBrush muted = new SolidBrush(Theme.Muted)) g.DrawString(partial, statusFont, muted, partialBox, format);
                // Redraws the whole string in the ink colour but clips to the measured regions of
                // the stable prefix. The stable part reads dark and the tentative rest stays
                // muted, with the same layout.
                if (stableCharacters > 0)
                {
                    format.SetMeasurableCharacterRanges(new[] { new CharacterRange(0, stableCharacters) });
                    Region[] regions = g.MeasureCharacterRanges(partial, statusFont, partialBox, format);
                    foreach (Region region in regions) using (region)
                    {
                        GraphicsState saved = g.Save();
                        g.SetClip(region, CombineMode.Replace);
                        g.DrawString(partial, statusFont, ink, partialBox, format);
                        g.Restore(saved);
                    }
                }
            }
            if (SessionWarning.Length > 0)
                using (Font warning = new Font("Segoe UI", 8))
                using (SolidBrush amber = new SolidBrush(Theme.Amber))
                using (StringFormat trimming = new StringFormat { Trimming = StringTrimming.EllipsisCharacter })
                    g.DrawString(L10n.T(SessionWarning), warning, amber, new RectangleF(42, 65, 596, 16), trimming);
            if (state == 1)
            {
                // The dot radius oscillates between 2.8 and 5.2 at 4 radians per second.
                float pulse = 4f + (float)(Math.Sin(seconds * 4) * 1.2);
                using (SolidBrush red = new SolidBrush(Accent)) g.FillEllipse(red, 42 - pulse, 121 - pulse, pulse * 2, pulse * 2);
                g.DrawString(L10n.T(key), titleFont, ink, 58, 109);
                // Draws 35 bars at 8-pixel spacing from x=236. Their height grows with the signal
                // level and their colour blends from (87,85,227) to (42,183,202) across the row.
                for (int i = 0; i < 35; i++)
                {
                    float height = 3 + signal * (float)(10 + 20 * Math.Abs(Math.Sin(i * .63 + seconds * 7)));
                    float ratio = i / 34f;
                    using (Pen waveform = new Pen(Color.FromArgb((int)(87 - 45 * ratio), (int)(85 + 98 * ratio), (int)(227 - 25 * ratio)), 3))
                    {
                        waveform.StartCap = waveform.EndCap = LineCap.Round;
                        g.DrawLine(waveform, 236 + i * 8, 121 - height / 2, 236 + i * 8, 121 + height / 2);
                    }
                }
                // Shows minutes and zero-padded seconds using the culture's time separator. For
                // example, 75 s shows 1 and 15 around that separator.
                int elapsed = (int)seconds;
                g.DrawString((elapsed / 60).ToString(L10n.Culture) + L10n.Culture.DateTimeFormat.TimeSeparator + (elapsed % 60).ToString("D2", L10n.Culture), titleFont, ink, 580, 109);
            }
            else
            {
                using (SolidBrush accent = new SolidBrush(Accent)) g.DrawString(symbol, titleFont, accent, 40, 109);
                string text = canCopy ? (key == "Фокус изменился. Нажмите, чтобы скопировать" ? L10n.T("Окно сменилось") : L10n.T("Вставка не выполнена")) : L10n.T(key);
                using (StringFormat layout = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center })
                    g.DrawString(text, titleFont, ink, new RectangleF(66, 98, canCopy ? 420 : 565, 44), layout);
                if (state == 0 || state == 2)
                {
                    // A 60-pixel teal bar sweeps left to right, restarting every 1/0.7 ≈ 1.43 s.
                    float phase = (float)((seconds * .7) % 1);
                    using (Pen teal = new Pen(Theme.Teal, 3)) g.DrawLine(teal, 80 + phase * 440, 143, 140 + phase * 440, 143);
                }
                if (canCopy)
                {
                    // This rectangle must match the hit-test rectangle in WndProc, which scales
                    // the same numbers.
                    using (GraphicsPath button = Theme.Round(new RectangleF(508, 102, 132, 38), 18))
                    using (SolidBrush fill = new SolidBrush(Theme.Indigo)) g.FillPath(fill, button);
                    g.DrawString(L10n.T("Копировать"), titleFont, ink, 520, 110);
                }
                // The amber border fades from alpha 140 to 0 over the first 0.6 s, the same span
                // after which a done status starts hiding.
                if (state == 3)
                    using (Pen settled = new Pen(Color.FromArgb((int)(140 * Math.Max(0, 1 - seconds / .6)), Theme.Amber), 3))
                    using (GraphicsPath border = Theme.Round(new RectangleF(20, 92, 640, 58), 29)) g.DrawPath(settled, border);
            }
        }
        return bitmap;
    }
    void PaintLayer()
    {
        FramesPainted++;
        double milliseconds = age.Elapsed.TotalMilliseconds;
        // Opacity ramps up over the first 150 ms of age, or down over the 150 ms after
        // fadeStarted. For example, at 75 ms in, alpha is 127.
        byte alpha = (byte)(255 * Math.Max(0, Math.Min(1, fading ? 1 - (milliseconds - fadeStarted) / 150 : milliseconds / 150)));
        using (Bitmap frame = Frame(milliseconds / 1000, level))
        using (Bitmap scaled = new Bitmap(frame, Size))
        {
            IntPtr screen = GetDC(IntPtr.Zero), dc = CreateCompatibleDC(screen), old;
            // Color.FromArgb(0) is fully transparent, so transparent pixels stay transparent in
            // the GDI bitmap.
            IntPtr hbitmap = scaled.GetHbitmap(Color.FromArgb(0));
            old = SelectObject(dc, hbitmap);
            try
            {
                PointNative destination = new PointNative(Left, Top), origin = new PointNative(0, 0);
                SizeNative sizeValue = new SizeNative { Width = Width, Height = Height };
                // Format 1 marks the bitmap as carrying per-pixel alpha, and the Alpha byte
                // applies the fade on top of it.
                Blend blend = new Blend { Alpha = alpha, Format = 1 };
                // Flag 0x2 tells the call to use the blend function.
                UpdateLayeredWindow(Handle, screen, ref destination, ref sizeValue, dc, ref origin, 0, ref blend, 0x2);
            }
            finally { SelectObject(dc, old); DeleteObject(hbitmap); DeleteDC(dc); ReleaseDC(IntPtr.Zero, screen); }
        }
    }
    protected override void WndProc(ref Message m)
    {
        // Answers mouse activation with no-activate, so clicking never takes focus from the user's
        // window.
        if (m.Msg == 0x21) { m.Result = (IntPtr)3; return; }
        // A left-button release triggers CopyRequested only when the cursor is on the scaled Copy
        // button. Other releases are swallowed while a copy offer is shown.
        if (m.Msg == 0x202 && canCopy)
        {
            Point p = PointToClient(Cursor.Position);
            if (new RectangleF(508 * scale, 102 * scale, 132 * scale, 38 * scale).Contains(p) && CopyRequested != null) CopyRequested();
            return;
        }
        // For hit tests, every point except the Copy button reports transparent, so clicks pass
        // through to the windows underneath.
        if (m.Msg == 0x84)
        {
            // The screen coordinates are cast to short so negative positions on monitors left of
            // or above the primary one keep their sign.
            Point p = PointToClient(new Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));
            if (!canCopy || !new RectangleF(508 * scale, 102 * scale, 132 * scale, 38 * scale).Contains(p)) { m.Result = (IntPtr)(-1); return; }
        }
        base.WndProc(ref m);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            animation.Dispose();
            // The cached backgrounds are owned here. Frames from Frame are disposed by their
            // callers.
            foreach (Bitmap bitmap in backgrounds.Values) bitmap.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
