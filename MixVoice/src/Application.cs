/*
 * Shows a pending update's version, localized notes and size, and on confirmation downloads the
 * package into a fresh folder, extracts it to a staging directory and checks the product version
 * of the extracted executable. It then copies a helper updater into that folder, launches it with
 * the application path, the download folder and this process id, and calls the exit callback once
 * the helper signals readiness. UpdateMessages turns the exception message codes raised along that
 * path into user-facing text. UiProbe keeps an overlay idle for a minute, then runs it in
 * recording mode for at least twelve seconds and writes CPU and frame statistics as JSON.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MixSpeech;

namespace MixVoice {
    internal sealed class UpdateWindow : AppWindow {
        readonly UpdateManifest manifest;
        readonly byte[][] signed;
        readonly Action exit;
        readonly Label status;
        readonly Button install;
        readonly Button later;
        readonly MixMeter meter;
        CancellationTokenSource cancellation;
        /// <summary>
        /// True while Run is in progress; during that time the Later button cancels instead of
        /// closing, and the closing handler keeps the window open.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set just before the helper is launched; from then on, closing the window no longer
        /// requests cancellation.
        /// </summary>
        bool committed;

        internal UpdateWindow(UpdateManifest manifest, byte[][] envelope, Action quit, bool sample = false) {
            this.manifest = manifest;
            signed = envelope;
            exit = quit;
            Text = L10n.T("Доступна новая версия");
            ClientSize = new Size(680, 452);

            var title = Theme.Text(L10n.T("Доступна новая версия"), 32, 24, 616, 48);
            title.Font = new Font(Font.FontFamily, 20, FontStyle.Bold);
            Controls.Add(title);
            Controls.Add(Theme.Text("MixVoice " + manifest.version, 32, 82, 616, 32));
            // Falls back to the "en" notes when the current language has none; if "en" is also
            // absent, the indexer throws.
            Controls.Add(Theme.Text(manifest.notes.ContainsKey(L10n.Lang) ? manifest.notes[L10n.Lang] : manifest.notes["en"], 32, 128, 616, 128));
            // Divides by 1048576 to get mebibytes, so 15728640 bytes shows as 15.0.
            Controls.Add(Theme.Text(string.Format(L10n.Culture, L10n.T("Размер обновления: {0:0.0} МБ"), manifest.package.bytes / 1048576.0), 32, 264, 616, 28, true));
            status = Theme.Text("", 32, 300, 616, 48, true);
            Controls.Add(status);
            meter = new MixMeter {Left = 32, Top = 354, Width = 616, Height = 12};
            Controls.Add(meter);

            // With sample set, the button does nothing, so the window can be shown without
            // starting an update.
            install = Theme.Button("Обновить", () => { if (!sample) Run(); }, true);
            install.SetBounds(32, 386, 280, 40);
            // The cancellation source exists only while busy, which is why it is touched only in
            // that branch.
            later = Theme.Button("Позже", () => { if (busy) cancellation.Cancel(); else Close(); }, false);
            later.SetBounds(336, 386, 312, 40);
            Controls.AddRange(new Control[] {install, later});
            Theme.Apply(this);
            // While an update runs, the close is refused; if the helper has not yet been
            // committed, the download is also cancelled.
            FormClosing += (sender, e) => {
                if (busy) {
                    if (!committed) cancellation.Cancel();
                    e.Cancel = true;
                }
            };
        }

        async void Run() {
            busy = true;
            install.Enabled = false;
            later.Text = L10n.T("Отменить");
            cancellation = new CancellationTokenSource();
            string download = null, stage = null, helper = null;
            try {
                status.Text = L10n.T("Загрузка и проверка обновления…");
                var application = AppDomain.CurrentDomain.BaseDirectory;
                // A failure here surfaces in the general catch before anything is downloaded.
                StoragePaths.CheckWritable(application);
                // A new GUID-named folder per attempt keeps repeated attempts from sharing files.
                download = Path.Combine(StoragePaths.UpdatesRoot, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(download);
                UpdateFiles.SaveEnvelope(download, signed, AppInfo.Version);
                // The fraction p is scaled by 1000, so 0.25 sets the meter to 250; the Progress
                // instance is created on the UI thread, so updates are posted back to it.
                var reporter = new Progress<double>(p => meter.Value = (int)(p * 1000));
                var package = Path.Combine(download, "package.zip");
                // The fetch and extraction run off the UI thread; the using block closes the
                // package file before Extract reads it.
                await Task.Run(() => {
                    using (var file = File.Create(package))
                        UpdateTransport.Fetch(manifest.package.url, file, manifest.package.bytes, AppInfo.Version, reporter, cancellation.Token);
                    stage = UpdateFiles.Extract(package, application, manifest, cancellation.Token);
                });
                // Rechecked because Fetch or Extract may return normally after cancellation was
                // requested.
                cancellation.Token.ThrowIfCancellationRequested();
                // A mismatch raises "UpdateVersion", which has no case in UpdateMessages and
                // therefore gets the generic message.
                if (FileVersionInfo.GetVersionInfo(Path.Combine(stage, "MixVoice.exe")).ProductVersion != manifest.version) throw new IOException("UpdateVersion");

                // The updater runs from a copy in the download folder together with the libraries
                // it loads; the main config is copied under the updater's name so it applies to
                // that executable.
                helper = Path.Combine(download, "helper");
                Directory.CreateDirectory(helper);
                foreach (var file in new[] {"MixVoice.Updater.exe", "MixSpeech.dll", "BouncyCastle.Cryptography.dll"})
                    File.Copy(Path.Combine(application, file), Path.Combine(helper, file));
                File.Copy(Path.Combine(application, "MixVoice.exe.config"), Path.Combine(helper, "MixVoice.Updater.exe.config"));
                // This is the last point at which cancelling is honoured; after it, Later is
                // disabled.
                cancellation.Token.ThrowIfCancellationRequested();
                committed = true;
                later.Enabled = false;
                // The trailing backslash is trimmed because a backslash right before a closing
                // quote would escape that quote in Windows argument parsing.
                var startInfo = new ProcessStartInfo(Path.Combine(helper, "MixVoice.Updater.exe"), Quote(application.TrimEnd('\\')) + " " + Quote(download) + " " + Process.GetCurrentProcess().Id) {UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = helper};
                using (var child = Process.Start(startInfo)) {
                    var ready = false;
                    // Polls up to 100 times at 50 ms intervals, roughly five seconds, for the
                    // helper's ready marker, and stops early if the helper exits.
                    for (var i = 0; i < 100; i++) {
                        if (File.Exists(Path.Combine(download, "helper.ready"))) {ready = true; break;}
                        if (child.HasExited) break;
                        await Task.Delay(50);
                    }
                    // A missing marker raises "UpdateHelper"; the finally block then resets
                    // committed and re-enables the buttons.
                    if (!ready) throw new IOException("UpdateHelper");
                }
                // Cleared before Close so the FormClosing handler lets the window close.
                busy = false;
                Close();
                exit();
            } catch (OperationCanceledException) {
                status.Text = L10n.T("Отменено");
            } catch (Exception e) {
                status.Text = UpdateMessages.Message(e);
                // Offers a manual download link alongside the error text.
                var link = Theme.Link("Скачать с сайта", () => Process.Start(new ProcessStartInfo("https://updates.example/mixvoice/#download") {UseShellExecute = true}));
                link.Location = new Point(32, 346);
                Controls.Add(link);
                link.BringToFront();
            } finally {
                busy = false;
                committed = false;
                install.Enabled = true;
                later.Enabled = true;
                later.Text = L10n.T("Позже");
                cancellation.Dispose();
                cancellation = null;
                // Delete errors are ignored so they do not replace the status already shown.
                if (stage != null) try {Directory.Delete(stage, true);} catch (IOException) {} catch (UnauthorizedAccessException) {}
            }
        }

        /// <summary>
        /// Wraps the text in double quotes so a path containing spaces stays a single argument.
        /// </summary>
        static string Quote(string text) {
            return "\"" + text + "\"";
        }
    }

    static class UpdateMessages {
        internal static string Message(Exception e) {
            // Dispatches on the message code carried by the exception; several codes share one
            // text.
            switch (e.Message) {
                case "UpdateRollback": return L10n.T("Установлена актуальная версия.");
                case "UpdateSignature": return L10n.T("Подпись обновления недействительна. Файлы не изменены.");
                case "UpdateHash":
                case "UpdateSize": return L10n.T("Пакет повреждён или имеет неверный размер. Файлы не изменены.");
                case "UpdateZip":
                case "UnsafeModelPath":
                case "UpdateSchema":
                case "UpdateHost": return L10n.T("Формат или адрес обновления недопустим. Файлы не изменены.");
                case "UpdateRequiresUpdater": return L10n.T("Нужна новая версия установщика. Скачайте программу с сайта.");
                case "StorageReadOnly": return L10n.T("Нет прав на папку программы. Скачайте обновление с сайта.");
            }
            // Codes that are not listed fall through here, and permission exceptions get the same
            // text as "StorageReadOnly".
            return e is UnauthorizedAccessException ? L10n.T("Нет прав на папку программы. Скачайте обновление с сайта.") : L10n.T("Не удалось обновить программу. Повторите позже или скачайте с сайта.");
        }
    }

    internal static class UiProbe {
        internal static int Run(string output) {
            using (var overlay = new Overlay()) {
                // The first tick fires after a minute and ends the idle measurement.
                var timer = new System.Windows.Forms.Timer {Interval = 60000};
                try {
                    using (var app = new ApplicationContext()) {
                        var process = Process.GetCurrentProcess();
                        var watch = Stopwatch.StartNew();
                        var cpu = process.TotalProcessorTime;
                        double idleCpu = 0, idleSeconds = 0, recordCpu = 0;
                        var recording = false;
                        timer.Tick += (_, __) => {
                            if (!recording) {
                                idleSeconds = watch.Elapsed.TotalSeconds;
                                idleCpu = (process.TotalProcessorTime - cpu).TotalSeconds;
                                // An animation still running after the idle minute aborts the
                                // probe with an exception.
                                if (overlay.AnimationRunning) throw new InvalidOperationException();
                                recording = true;
                                overlay.Present("Запись", "●", IntPtr.Zero, false);
                                cpu = process.TotalProcessorTime;
                                watch.Restart();
                                // Ticks every 40 ms, about 25 per second, drive the level until
                                // twelve seconds have passed.
                                timer.Interval = 40;
                                return;
                            }
                            // The level oscillates between 0.03 and 0.13.
                            overlay.SetLevel((float)(0.08 + 0.05 * Math.Sin(watch.Elapsed.TotalSeconds * 4)));
                            if (watch.Elapsed.TotalSeconds < 12) return;
                            recordCpu = (process.TotalProcessorTime - cpu).TotalSeconds;
                            var seconds = watch.Elapsed.TotalSeconds;
                            overlay.Hide();
                            timer.Stop();
                            process.Refresh();
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                            // CPU percent is CPU seconds divided by wall seconds and core count,
                            // times 100; 0.6 s over 60 s on 4 cores gives 0.25. The closing brace
                            // is appended outside Format to avoid escaping it.
                            File.WriteAllText(output, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{\"idle_seconds\":{0:F3},\"idle_cpu_s\":{1:F5},\"idle_cpu_percent\":{2:F5},\"record_seconds\":{3:F3},\"record_cpu_s\":{4:F5},\"record_cpu_percent\":{5:F5},\"animation_stopped\":{6},\"frames\":{7},\"fps\":{8:F3}", idleSeconds, idleCpu, idleCpu / idleSeconds / Environment.ProcessorCount * 100, seconds, recordCpu, recordCpu / seconds / Environment.ProcessorCount * 100, !overlay.AnimationRunning ? "true" : "false", overlay.FramesPainted, overlay.FramesPainted / seconds) + "}");
                            app.ExitThread();
                        };
                        timer.Start();
                        // Blocks until the timer handler calls ExitThread.
                        Application.Run(app);
                    }
                } finally {
                    timer.Dispose();
                }
            }
            return 0;
        }
    }
}
