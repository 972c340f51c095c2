/*
 * Provides the interface's Windows-side helpers: localized messages for error codes, clipboard
 * snapshot and restore, a delayed-render clipboard that reports whether one target process read
 * the offered text, a model download dialog, a scripted first-run check, a focus check that
 * decides whether text may go into the foreground control, and help topics read from embedded
 * JSON. The clipboard classes keep their state per instance; the delayed one holds its text until
 * Windows asks for it or until Preserve or Dispose renders it. FocusTarget must get InspectInitial
 * before CanInsert, because CanInsert refuses unless that first inspection succeeded and recorded
 * an element id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Globalization;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using MixSpeech;

namespace MixVoice;

internal static class UiErrors
{
    /// <summary>
    /// Any code not in the list, including a null code from ErrorMessages, falls to the generic
    /// network-and-folder message, so every exception yields some text.
    /// </summary>
    internal static string Message(Exception e)
    {
        switch (ErrorMessages.Code(e))
        {
            case "ModelDiskSpace": return L10n.T("Недостаточно места для модели и временных файлов.");
            case "ModelHashMismatch": return L10n.T("Проверка SHA-256 не пройдена. Повторите загрузку.");
            case "ModelBusy": return L10n.T("Модель используется:");
            case "ModelRevoked": return L10n.T("Ревизия отозвана. Выберите другую установленную модель.");
            case "StorageReadOnly": return L10n.T("Папка недоступна для записи. Выберите другую папку.");
            case "CatalogSignature": return L10n.T("Неверная подпись каталога. Прежний каталог сохранён.");
            case "CatalogRollback": return L10n.T("Версия каталога не новее принятой. Прежний каталог сохранён.");
            // Schema, size and unsupported-archive failures share one message, because the user
            // can do nothing different for each of them.
            case "CatalogSchema": case "CatalogSize": case "CatalogArchiveUnsupported": return L10n.T("Формат каталога не поддерживается. Прежний каталог сохранён.");
            case "UnsafeModelPath": return L10n.T("Небезопасный путь модели отклонён.");
            default: return L10n.T("Не удалось выполнить действие. Проверьте сеть и папку, затем повторите.");
        }
    }
}

internal class WindowsClipboard : IClipboardStore
{
    public uint Sequence { get { return Native.GetClipboardSequenceNumber(); } }
    /// <summary>
    /// Builds a detached DataObject that holds copies of every format currently on the clipboard,
    /// so the contents can be put back after this app writes its own text. An empty clipboard gives
    /// an empty snapshot, which Restore turns into Clear.
    /// </summary>
    public object Capture()
    {
        IDataObject current = Clipboard.GetDataObject();
        DataObject snapshot = new DataObject();
        if (current == null) return snapshot;
        foreach (string format in current.GetFormats(false))
        {
            object value = current.GetData(format, false);
            // A format that lists itself but returns no data makes the whole capture fail, so
            // Restore never brings back a partial clipboard.
            if (value == null) throw new ExternalException();
            MemoryStream stream = value as MemoryStream;
            // Streams are copied into fresh buffers, and images and arrays are cloned, so the
            // snapshot does not share objects the clipboard owner can later change or dispose.
            // Strings and value types are kept as they are, and any other reference type aborts
            // the capture.
            if (stream != null) value = new MemoryStream(stream.ToArray());
            else if (value is System.Drawing.Image) value = ((System.Drawing.Image)value).Clone();
            else if (value is Array) value = ((Array)value).Clone();
            else if (!(value is string) && !value.GetType().IsValueType) throw new ExternalException();
            snapshot.SetData(format, false, value);
        }
        return snapshot;
    }
    /// <summary>
    /// Uses copy=true so the text stays after this process exits, and retries up to 5 times, 20 ms
    /// apart, while another program holds the clipboard open.
    /// </summary>
    public virtual void Write(string text) { Clipboard.SetDataObject(text, true, 5, 20); }
    public void Restore(object data)
    {
        DataObject d = (DataObject)data;
        if (d.GetFormats(false).Length == 0) Clipboard.Clear(); else Clipboard.SetDataObject(d, true, 5, 20);
    }
}

/// <summary>
/// Puts text on the clipboard with a null handle, so Windows asks the hidden owner window for the
/// real data only when some program pastes. This lets Received tell apart a read by the target
/// window's process from any other reader.
/// </summary>
internal sealed class DeferredClipboard : WindowsClipboard, IReceiptClipboard, IClipboardStore, IDisposable
{
    private readonly OwnerWindow owner;
    /// <summary>
    /// Process id of the window passed to the constructor; only a request that comes from this
    /// process counts as the target reading the text.
    /// </summary>
    private readonly uint targetProcess;
    private string pending;
    /// <summary>
    /// rendered: real data has been supplied once. targetRead: the target process asked for it.
    /// lost: another owner emptied the clipboard after our Write.
    /// </summary>
    private bool rendered, targetRead, lost;
    /// <summary>
    /// Clipboard sequence number recorded after the last offer or render, so callers can see
    /// whether anything changed the clipboard since then.
    /// </summary>
    private uint offered;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardOwner();
    [DllImport("user32.dll")] private static extern IntPtr GetOpenClipboardWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr size);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr memory);
    internal DeferredClipboard(IntPtr target)
    {
        GetWindowThreadProcessId(target, out targetProcess);
        owner = new OwnerWindow(this);
    }
    /// <summary>
    /// Receipt holds only while the target has read, the clipboard was not taken over, the owner
    /// window still owns it and no window has it open at this moment.
    /// </summary>
    public bool Received { get { return targetRead && !lost && GetClipboardOwner() == owner.Handle && GetOpenClipboardWindow() == IntPtr.Zero; } }
    public uint OfferedSequence { get { return offered; } }
    public override void Write(string text)
    {
        // Opening with the owner window's handle makes that window the clipboard owner after
        // EmptyClipboard, so the render requests are sent to it.
        if (!OpenClipboard(owner.Handle)) throw new ExternalException();
        try
        {
            if (!EmptyClipboard()) throw new ExternalException();
            pending = text;
            lost = false;
            // Registers format 13 with no data handle, which defers the content until it is
            // requested; lost is reset first so an earlier takeover does not block the new text.
            SetClipboardData(13, IntPtr.Zero);
            offered = Sequence;
        }
        finally { CloseClipboard(); }
    }
    /// <summary>
    /// Called by the owner window, with the clipboard already open, when data is requested
    /// (request=true), or by Preserve (request=false). It does nothing if there is no text or if
    /// the clipboard passed to another owner.
    /// </summary>
    private void Render(bool request)
    {
        if (pending == null || lost || GetClipboardOwner() != owner.Handle) return;
        uint requestorProcess;
        // The window that has the clipboard open at request time stands for the reader; its
        // process is compared with the target below.
        GetWindowThreadProcessId(GetOpenClipboardWindow(), out requestorProcess);
        // A trailing NUL is appended and the string is encoded as UTF-16, e.g. "ab" becomes 6
        // bytes: two 2-byte characters and a 2-byte terminator.
        byte[] raw = Encoding.Unicode.GetBytes(pending + "\0");
        IntPtr memory = GlobalAlloc(0x0042, new UIntPtr((uint)raw.Length));
        if (memory == IntPtr.Zero) return;
        try
        {
            IntPtr locked = GlobalLock(memory);
            if (locked == IntPtr.Zero) return;
            try { Marshal.Copy(raw, 0, locked, raw.Length); }
            finally { GlobalUnlock(memory); Array.Clear(raw, 0, raw.Length); }
            if (SetClipboardData(13, memory) != IntPtr.Zero)
            {
                // When SetClipboardData succeeds the system owns the block, so the handle is
                // cleared to keep the finally from freeing memory that is no longer ours.
                memory = IntPtr.Zero;
                rendered = true;
                offered = Sequence;
                // A render forced by Preserve, or one requested by any other process, never sets
                // targetRead.
                if (request && requestorProcess != 0 && requestorProcess == targetProcess) targetRead = true;
            }
        }
        finally { if (memory != IntPtr.Zero) GlobalFree(memory); }
    }
    /// <summary>
    /// Fills in the deferred format with real data, when it has not been rendered yet and we still
    /// own the clipboard, so the text stays available after the owner window goes away. The owner
    /// is checked again after opening, because ownership can change in between.
    /// </summary>
    public void Preserve()
    {
        if (rendered || pending == null || lost || GetClipboardOwner() != owner.Handle) return;
        if (!OpenClipboard(owner.Handle)) return;
        try { if (GetClipboardOwner() == owner.Handle) Render(false); }
        finally { CloseClipboard(); }
    }
    /// <summary>
    /// Preserve must run before pending is cleared and the window destroyed; otherwise the
    /// clipboard would be left with a format that nobody can render.
    /// </summary>
    public void Dispose()
    {
        Preserve();
        pending = null;
        owner.Dispose();
    }

    private sealed class OwnerWindow : NativeWindow, IDisposable
    {
        private readonly DeferredClipboard clipboard;
        internal OwnerWindow(DeferredClipboard clipboard)
        {
            this.clipboard = clipboard;
            // The window is never shown; it exists only to receive clipboard messages for the
            // instance that created it.
            CreateHandle(new CreateParams { Caption = "MixVoice Clipboard", Parent = new IntPtr(-3) });
        }
        protected override void WndProc(ref Message m)
        {
            // Requests for format 13 are answered here and not passed on. The next message renders
            // without counting a read, and the third marks the offer lost before default handling.
            if (m.Msg == 0x0305 && m.WParam.ToInt32() == 13) { clipboard.Render(true); return; }
            if (m.Msg == 0x0306) { clipboard.Preserve(); return; }
            if (m.Msg == 0x0307) clipboard.lost = true;
            base.WndProc(ref m);
        }
        public void Dispose() { DestroyHandle(); }
    }
}

/// <summary>
/// Dialog that installs the recommended model into the engine's model root on a background task,
/// with progress, cancel, retry and a link to the full catalog. Closing while a download runs
/// cancels it first and closes once Run finishes.
/// </summary>
internal sealed class DownloadWindow : AppWindow
{
    private readonly SpeechEngine engine;
    private readonly bool ownsEngine;
    private readonly Label status;
    private readonly MixMeter progress;
    private readonly Button download;
    private readonly LinkLabel other;
    private CancellationTokenSource cancellation;
    private bool busy, closeRequested;
    /// <summary>
    /// An engine built here from a path is owned and disposed with the window; an engine passed in
    /// stays the caller's.
    /// </summary>
    public DownloadWindow(string root) : this(new SpeechEngine(root), true, false) { }
    public DownloadWindow(SpeechEngine engine, bool owns = false, bool sample = false)
    {
        this.engine = engine;
        ownsEngine = owns;
        Text = "MixVoice";
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ClientSize = new Size(620, 260);
        Label title = new Label { Left = 24, Top = 16, Width = 576, Height = 56,
            Text = L10n.T("Для локального распознавания нужна модель Parakeet v3 int8. Загрузка: 640 МБ. Лицензия CC BY 4.0.") };
        // With sample=true the box shows a fixed example path and not the engine's real model
        // root.
        TextBox location = new TextBox { Left = 18, Top = 78, Width = 580, ReadOnly = true, Text = sample ? @"C:\MixVoice\Data\models" : engine.ModelRoot, TabStop = false };
        status = new Label { Left = 18, Top = 115, Width = 580, Height = 40, Text = L10n.T("Модель останется на этом компьютере. Нажмите «Скачать».") };
        progress = new MixMeter { Left = 18, Top = 163, Width = 580, Height = 16, Maximum = 1000 };
        download = new MixButton { Left = 18, Top = 201, Width = 320, Height = 34, Text = L10n.T("Скачать рекомендуемую модель"), Primary = true };
        other = new LinkLabel { Left = 360, Top = 210, AutoSize = true, Text = L10n.T("Другие модели…") };
        download.Click += async (_, __) => await Run();
        other.LinkClicked += (_, __) =>
        { using (var w = new CatalogWindow(engine, false, null)) w.ShowDialog(this); if (engine.EnumerateModels().Length > 0) Close(); };
        Controls.AddRange(new Control[] { title, location, status, progress, download, other });
        Theme.Apply(this);
        // Closing is refused while busy; closeRequested makes Run's finally call Close again once
        // the download has stopped.
        FormClosing += (sender, e) => { if (busy) { closeRequested = true; cancellation.Cancel(); status.Text = L10n.T("Отмена загрузки…"); e.Cancel = true; } };
    }
    private async Task Run()
    {
        busy = true; other.Enabled = false; cancellation = new CancellationTokenSource();
        download.Text = L10n.T("Отменить"); download.Enabled = false;
        status.Text = L10n.T("Загрузка и проверка модели…");
        // A separate Cancel button is placed over the disabled download button for the length of
        // the download.
        MixButton cancel = new MixButton { Left = 18, Top = 201, Width = 320, Height = 34, Text = L10n.T("Отменить") };
        cancel.Click += (_, __) => cancellation.Cancel();
        Controls.Add(cancel); cancel.BringToFront();
        try
        {
            // Progress runs on the UI thread; a fraction is scaled to 0..1000 and clamped, e.g.
            // 0.4237 becomes 423 and 1.2 becomes 1000. Updates stop once busy is cleared or the
            // form is disposed.
            IProgress<double> reporter = new Progress<double>(value => { if (!IsDisposed && busy) progress.Value = Math.Max(0, Math.Min(1000, (int)(value * 1000))); });
            await Task.Run(() => ModelDownloader.Install(engine.ModelRoot, reporter, cancellation.Token));
            // A successful install closes the dialog through the same finally path as a close
            // during the download.
            closeRequested = true;
        }
        catch (OperationCanceledException) { status.Text = L10n.T("Отменено"); }
        catch (Exception e) { status.Text = UiErrors.Message(e); }
        finally
        {
            Controls.Remove(cancel); cancel.Dispose();
            busy = false; cancellation.Dispose(); cancellation = null;
            // After failure or cancel the same button offers a retry with the catalog link enabled
            // again.
            download.Enabled = other.Enabled = true; download.Text = L10n.T("Повторить");
            if (closeRequested) Close();
        }
    }
    protected override void Dispose(bool disposing) { if (disposing && ownsEngine) engine.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Runs the welcome flow on a fresh profile without network: it seeds a model, installs it, steps
/// through every page, transcribes a WAV file and writes a PASS file. Any failed check throws, so
/// returning 0 means all checks passed.
/// </summary>
internal static class FirstRunTest
{
    private static void Assert(bool ok) { if (!ok) throw new InvalidOperationException(); }
    internal static int Run(string root, string audio)
    {
        Directory.CreateDirectory(root);
        using (var target = new SpeechEngine(Path.Combine(root, "models")))
        using (var probe = new SpeechEngine(null))
        {
            using (WelcomeWindow w = new WelcomeWindow(target, () => { }, false, 0))
            {
                Assert(target.EnumerateModels().Length == 0 && !w.CanContinue);
                CatalogModel starter = target.Store.Catalog.Find("whisper-base-int8");
                ModelInfo source = probe.EnumerateModels().First(m => m.Id == starter.id);
                string staging = Path.Combine(target.Store.Root, starter.id, ".partial-" + starter.revision);
                // Fills the target's staging folder for the starter revision with each artifact
                // file from the probe's copy of that model.
                Directory.CreateDirectory(staging);
                foreach (Artifact a in starter.artifacts) File.Copy(Path.Combine(source.Directory, a.path), Path.Combine(staging, a.path), true);
                Task install = w.DownloadForTest(starter);
                // Pumps window messages every 10 ms so work queued to this thread can run while
                // the install task is pending; GetResult then rethrows any failure.
                while (!install.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
                install.GetAwaiter().GetResult();
                Assert(w.CanContinue && target.EnumerateModels().Length == 1);
                w.Navigate(1); Assert(w.Step == 1);
                w.Navigate(1); Assert(w.Step == 2);
                // Step 3 cannot be left until a transcription result has been handed to the
                // window.
                w.Navigate(1); Assert(w.Step == 3 && !w.CanContinue);
                float[] samples = ReadSynthetic(audio); ModelInfo model = target.EnumerateModels()[0];
                var watch = Stopwatch.StartNew(); target.LoadModel(model);
                Transcription transcript;
                // The stopwatch restarts after audio is pushed, so the measured time starts at
                // FinishSession and not at model load or audio push.
                using (SpeechSession session = target.StartSession(CancellationToken.None)) { target.PushAudio(session, samples); watch.Restart(); transcript = target.FinishSession(session, null); }
                Array.Clear(samples, 0, samples.Length);
                w.Result(transcript.Text, watch.Elapsed.TotalMilliseconds);
                Assert(w.CanContinue); w.Navigate(1); Assert(w.Step == 4); w.Navigate(1); Assert(Preferences.WelcomeDone);
                File.WriteAllText(Path.Combine(root, "first-run.txt"), "PASS fresh-profile-model-install-five-steps-synthetic-trial\r\nfinal_ms=" + watch.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture));
            }
        }
        return 0;
    }
    /// <summary>
    /// Reads a RIFF/WAVE file and returns the first data chunk as 16-bit signed samples scaled to
    /// -1..1, e.g. 16384 gives 0.5 and -32768 gives -1. The header's format fields are skipped, not
    /// checked.
    /// </summary>
    private static float[] ReadSynthetic(string path)
    {
        using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
        {
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(); r.ReadInt32();
            if ((new string(r.ReadChars(4))) != "WAVE") throw new InvalidDataException();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4)); int size = r.ReadInt32();
                if (id == "data") { float[] output = new float[size / 2]; for (int i = 0; i < output.Length; i++) output[i] = r.ReadInt16() / 32768f; return output; }
                // Chunks other than data are skipped, padded to an even size, e.g. a 3-byte chunk
                // moves 4 bytes. A file with no data chunk ends in InvalidDataException.
                r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        throw new InvalidDataException();
    }
}

/// <summary>
/// Snapshot of the foreground window, its focused child and its process, and a check of whether
/// text may be inserted into that focused element.
/// </summary>
internal sealed class FocusTarget
{
    public IntPtr Window;
    public IntPtr Focus;
    public uint Process;
    /// <summary>
    /// UI Automation runtime id saved at the first successful inspection; later inspections must
    /// find the same element.
    /// </summary>
    public int[] ElementId;
    public bool Safe;
    private bool initialSafe;
    public static FocusTarget Capture()
    {
        FocusTarget target = new FocusTarget();
        target.Window = Native.GetForegroundWindow();
        // Focus stays zero when the GUI thread info call fails, and SameHandles then reports
        // false.
        uint thread = Native.GetWindowThreadProcessId(target.Window, out target.Process);
        Native.GuiInfo gui = new Native.GuiInfo { Size = Marshal.SizeOf(typeof(Native.GuiInfo)) };
        if (Native.GetGUIThreadInfo(thread, ref gui)) target.Focus = gui.Focus;
        return target;
    }
    public bool SameHandles()
    {
        FocusTarget now = Capture();
        // Requires non-zero handles so that two failed captures do not count as a match.
        return Window != IntPtr.Zero && Window == now.Window && Focus != IntPtr.Zero && Focus == now.Focus && Process == now.Process;
    }
    public void InspectInitial()
    {
        // Without UI Automation (Mono) Inspect cannot even be compiled, so its own catch never
        // runs; that also leaves the target unsafe.
        try { Inspect(); } catch { Safe = false; }
        initialSafe = Safe;
    }
    private void Inspect()
    {
        // Starts unsafe, so every early return or exception leaves Safe false.
        Safe = false;
        try
        {
            if (!SameHandles()) return;
            int ourIntegrity = Integrity((uint)System.Diagnostics.Process.GetCurrentProcess().Id);
            int targetIntegrity = Integrity(Process);
            // Refuses when either integrity level cannot be read or the target runs at a higher
            // level than this process.
            if (ourIntegrity < 0 || targetIntegrity < 0 || targetIntegrity > ourIntegrity) return;
            AutomationElement element = AutomationElement.FocusedElement;
            if (element == null || element.Current.IsPassword || element.Current.ProcessId != Process) return;
            StringBuilder className = new StringBuilder(128); Native.GetClassName(Focus, className, className.Capacity);
            // An edit-class window with style bit 0x0020 set is refused, along with elements that
            // UI Automation reports as password fields.
            if (className.ToString().IndexOf("edit", StringComparison.OrdinalIgnoreCase) >= 0 && (Native.GetWindowLongPtr(Focus, -16).ToInt64() & 0x0020) != 0) return;
            bool owned = false;
            AutomationElement current = element;
            // Walks up the raw tree, at most 64 ancestors, until it finds an element whose native
            // handle is the captured window or focus handle.
            for (int steps = 0; current != null && steps < 64; steps++)
            {
                IntPtr owner = new IntPtr(current.Current.NativeWindowHandle);
                if (owner == Window || owner == Focus) { owned = true; break; }
                current = TreeWalker.RawViewWalker.GetParent(current);
            }
            if (!owned) return;
            int[] runtimeId = element.GetRuntimeId();
            if (ElementId != null && !ElementId.SequenceEqual(runtimeId)) return;
            // The handles are checked again last, so a focus change during the inspection makes it
            // unsafe.
            ElementId = runtimeId; Safe = SameHandles();
        }
        catch { Safe = false; }
    }
    /// <summary>
    /// Re-inspects at call time, so insertion is allowed only if the same element, window and
    /// process still pass every check.
    /// </summary>
    public bool CanInsert()
    {
        if (!initialSafe || ElementId == null) return false;
        Inspect(); return Safe;
    }
    /// <summary>
    /// Returns the last sub-authority of the integrity SID from the process token, or -1 when the
    /// process, token or information cannot be read.
    /// </summary>
    private static int Integrity(uint pid)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint TOKEN_QUERY = 0x0008;
        IntPtr handle = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        IntPtr token = IntPtr.Zero, buffer = IntPtr.Zero;
        if (handle == IntPtr.Zero) return -1;
        try
        {
            if (!Native.OpenProcessToken(handle, TOKEN_QUERY, out token)) return -1;
            // The first call passes no buffer and only learns the required length; a zero length
            // means the query failed.
            int length; Native.GetTokenInformation(token, 25, IntPtr.Zero, 0, out length);
            if (length <= 0) return -1;
            buffer = Marshal.AllocHGlobal(length);
            if (!Native.GetTokenInformation(token, 25, buffer, length, out length)) return -1;
            // The SID pointer sits at the start of the returned buffer; its last sub-authority
            // holds the level value that is compared.
            IntPtr sid = Marshal.ReadIntPtr(buffer); byte count = Marshal.ReadByte(Native.GetSidSubAuthorityCount(sid));
            return count == 0 ? -1 : Marshal.ReadInt32(Native.GetSidSubAuthority(sid, count - 1u));
        }
        finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); if (token != IntPtr.Zero) Native.CloseHandle(token); Native.CloseHandle(handle); }
    }
}

/// <summary>
/// Lowercase property names match the JSON keys exactly, because JavaScriptSerializer binds by
/// name.
/// </summary>
internal sealed class HelpTopic
{
    public string id { get; set; }
    public string title { get; set; }
    public string body { get; set; }
}

internal static class HelpContent
{
    internal static HelpTopic[] Topics(string lang)
    {
        // The resource name is built from the resolved language, e.g. "MixVoice.Help." + code +
        // ".json".
        using (Stream stream = typeof(HelpContent).Assembly.GetManifestResourceStream("MixVoice.Help." + L10n.Resolve(lang) + ".json"))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            return new JavaScriptSerializer().Deserialize<HelpTopic[]>(reader.ReadToEnd());
    }
    /// <summary>
    /// Builds one Markdown document: a heading with the app version, then a second-level heading
    /// and body for each topic in file order.
    /// </summary>
    internal static string Markdown(string lang)
    {
        StringBuilder text = new StringBuilder("# MixVoice " + AppInfo.Version + "\n\n");
        foreach (HelpTopic topic in Topics(lang)) text.Append("## ").Append(topic.title).Append("\n\n").Append(topic.body).Append("\n\n");
        return text.ToString();
    }
}
