/*
 * Starts either the tray application or one of several command-line diagnostic modes, and also
 * defines a key-event state machine for a recording shortcut. Main treats an exactly-single
 * --updated or --update-failed argument as a normal start; any other non-empty argument list is a
 * diagnostic request that returns an exit code without starting the tray app. The --dump-ui mode
 * renders overlay frames, windows and menus into PNG files per language, sharing the static
 * dumpScale and two check lists between DumpUi, SaveWindow and CheckLayout. RecordingKeyPolicy is
 * fed raw key events and polled with Tick, and turns holds of a chosen trigger key into Press,
 * Release and Cancel actions.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MixSpeech;

namespace MixVoice
{
    static class Program
    {
        /// <summary>
        /// WinForms dialogs such as FolderBrowserDialog need a single-threaded apartment, so the
        /// attribute must stay on Main.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Any exception that escapes a mode or the message loop reaches the bare catch at the
            // end and becomes exit code 1; exit code 2 is used for unrecognised or out-of-range
            // arguments.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Both flags count only when they are the sole argument; "--updated x" falls into
                // the diagnostic branch and returns 2.
                bool updated = args.Length == 1 && args[0] == "--updated";
                bool updateFailed = args.Length == 1 && args[0] == "--update-failed";
                if (args.Length > 0 && !updated && !updateFailed)
                {
                    // Runs before the settings root is redirected, so icon export never touches
                    // that environment variable.
                    if (args[0] == "--make-ico" && args.Length == 2)
                    {
                        IconFactory.WriteIco(args[1]);
                        return 0;
                    }
                    // An existing value is kept. Otherwise, for example, "--selftest C:\fx" gives
                    // C:\fx\settings as a full path, and "--ui-probe out" gives <exe
                    // folder>\probe\settings. The variable is set before any later diagnostic mode
                    // runs.
                    if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("MIXVOICE_SETTINGS_ROOT")))
                    {
                        string fixtureRoot = args.Length > 1 && (args[0] == "--selftest" || args[0] == "--dump-ui")
                            ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "probe");
                        Environment.SetEnvironmentVariable("MIXVOICE_SETTINGS_ROOT", Path.Combine(Path.GetFullPath(fixtureRoot), "settings"));
                    }
                    if (args[0] == "--dump-help" && args.Length == 2)
                    {
                        DumpHelp(args[1]);
                        return 0;
                    }
                    if (args[0] == "--startup-state-test" && args.Length == 2)
                    {
                        return SelfTest.StartupState(args[1]);
                    }
                    if (args[0] == "--selftest")
                    {
                        return SelfTest.Run(args.Length > 1 ? args[1] :
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest"));
                    }
                    if (args[0] == "--dump-ui" && args.Length >= 2 && args.Length <= 4)
                    {
                        // The third argument is a percentage, so "150" becomes 1.5; a non-numeric
                        // value throws and Main returns 1.
                        dumpScale = args.Length >= 3 ?
                            Int32.Parse(args[2], CultureInfo.InvariantCulture) / 100f : 1f;
                        if (dumpScale < 1f || dumpScale > 2f) return 2;
                        // The optional fourth argument is a comma list such as "ru,en"; any name
                        // missing from L10n.Languages makes DumpUi throw.
                        DumpUi(args[1], args.Length == 4 ? args[3].Split(',') : L10n.Languages);
                        // Exit code 1 signals that at least one layout check recorded a CLIP line
                        // during the dump.
                        return layoutChecks.Exists(x => x.StartsWith("CLIP ", StringComparison.Ordinal)) ? 1 : 0;
                    }
                    if (args[0] == "--ui-probe" && args.Length == 2)
                    {
                        return UiProbe.Run(args[1]);
                    }
                    if (args[0] == "--first-run-test" && args.Length == 3)
                    {
                        return FirstRunTest.Run(args[1], args[2]);
                    }
                    if (args[0] == "--idle-probe" && args.Length >= 3)
                    {
                        // args[2] is the output file and an optional args[3] of --load-model
                        // requests a timed model load.
                        int seconds = Int32.Parse(args[1], CultureInfo.InvariantCulture);
                        if (seconds < 1 || seconds > 90) return 2;
                        using (TrayApp app = new TrayApp(true))
                        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                        {
                            timer.Interval = seconds * 1000;
                            // The load runs before the message loop starts, so the file holds its
                            // synchronous duration, formatted like 1.2345 → "1.235", or "0.000"
                            // without the flag.
                            double loadSeconds = args.Length > 3 && args[3] == "--load-model" ?
                                app.DiagnosticLoad() : 0.0;
                            File.WriteAllText(args[2], loadSeconds.ToString("F3", CultureInfo.InvariantCulture));
                            // The timer ends the message loop after the interval, e.g. 30 → 30000
                            // ms, after which both using blocks dispose the app and the timer.
                            timer.Tick += delegate { app.ExitThread(); };
                            timer.Start();
                            Application.Run(app);
                        }
                        return 0;
                    }
                    return 2;
                }
                Preferences.ApplyLanguage();
                // If either folder cannot be written, the user is told why and must choose a data
                // folder; cancelling exits with 1 before any instance check.
                try
                {
                    StoragePaths.CheckWritable(StoragePaths.SettingsRoot);
                    StoragePaths.CheckWritable(StoragePaths.ModelRoot);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiErrors.Message(ex), "MixVoice",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = L10n.T("Выберите папку для настроек и моделей");
                        if (dialog.ShowDialog() != DialogResult.OK) return 1;
                        StoragePaths.UseDataDirectory(dialog.SelectedPath);
                    }
                }
                // The mutex is requested as initially owned; when another process in the same
                // session already holds the name, this one exits quietly with 0.
                using (Mutex guard = new Mutex(true, @"Local\MixVoice.SingleInstance", out bool owner))
                {
                    if (!owner) return 0;
                    // The finally releases the mutex after the message loop ends, including when
                    // the loop throws.
                    try
                    {
                        using (TrayApp app = new TrayApp(false))
                        {
                            // After an update run, a marker file named update.ready that contains
                            // the running version is written next to the executable.
                            if (updated)
                            {
                                File.WriteAllText(Path.Combine(
                                    AppDomain.CurrentDomain.BaseDirectory, "update.ready"),
                                    AppInfo.Version);
                            }
                            else if (!updateFailed)
                            {
                                // Leftover update files are cleaned up only on an ordinary start,
                                // and I/O or permission errors are ignored so they cannot stop
                                // startup.
                                try { UpdateFiles.Cleanup(AppDomain.CurrentDomain.BaseDirectory); }
                                catch (IOException) { }
                                catch (System.UnauthorizedAccessException) { }
                            }
                            if (updateFailed)
                            {
                                MessageBox.Show(L10n.T("Не удалось установить обновление. Предыдущая версия восстановлена."),
                                    "MixVoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            Application.Run(app);
                        }
                    }
                    finally { guard.ReleaseMutex(); }
                }
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Writes one HELP.&lt;language&gt;.md per entry in L10n.Languages; UTF8Encoding(false)
        /// leaves out the byte-order mark.
        /// </summary>
        internal static void DumpHelp(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string language in L10n.Languages)
                File.WriteAllText(Path.Combine(folder, "HELP." + language + ".md"),
                    HelpContent.Markdown(language), new UTF8Encoding(false));
        }

        /// <summary>
        /// For each requested language, saves overlay frames, window and menu screenshots, then
        /// language-independent icons and the accumulated check logs. The global language is
        /// switched per pass and restored in the finally.
        /// </summary>
        static void DumpUi(string folder, string[] languages)
        {
            Directory.CreateDirectory(folder);
            string original = L10n.Lang;
            try
            {
                foreach (string language in languages)
                {
                    // All languages are validated as the loop reaches them; an unknown name throws
                    // ArgumentException, which ends the dump and makes Main return 1.
                    if (Array.IndexOf(L10n.Languages, language) < 0)
                        throw new ArgumentException("language");
                L10n.Lang = language;
                using (Overlay overlay = new Overlay())
                {
                    overlay.SpeechLanguage = "ru";
                    // Sample status strings passed unchanged to SetSample. Index 1 also gets
                    // sample partial text and 7 as the first Frame argument, while the others use
                    // 0.12.
                    string[] states = { "Загрузка модели… Запись идёт", "Запись", "Обработка…",
                        "Готово", "Фокус изменился. Нажмите, чтобы скопировать", "Отменено",
                        "Ничего не распознано", "Ошибка записи",
                        "Текст в буфере, нажмите Ctrl+V", "Защищённое поле или повышенные права. Вставка отключена",
                        "Разрешите доступ к микрофону в параметрах Windows",
                        "Достигнут предел 120 секунд. Повторите короткую запись" };
                    for (int i = 0; i < states.Length; i++)
                    {
                        overlay.SetSample(states[i]);
                        overlay.SetPartial(i == 1 ? L10n.T("Это пример текста для проверки интерфейса.") : "");
                        using (Bitmap bitmap = overlay.Frame(i == 1 ? 7f : 0.12f, 0.5f))
                            SaveFrame(bitmap, folder, language + "-capsule-" + i);
                    }
                    // Frames 0–23 use "Запись" with a first argument of 0.00 to 1.15 in steps of
                    // 0.05. Frames 24–31 use "Готово" with 0.00 to 0.35. D2 gives names such as
                    // animation-07.
                    for (int i = 0; i < 32; i++)
                    {
                        overlay.SetSample(i < 24 ? "Запись" : "Готово");
                        overlay.SetPartial("");
                        using (Bitmap bitmap = overlay.Frame(i < 24 ? i / 20.0 : (i - 24) / 20.0, 0.5f))
                            SaveFrame(bitmap, folder, language + "-animation-" + i.ToString("D2"));
                    }
                    overlay.SetSample("Запись");
                    overlay.SetPartial(L10n.T("Это пример текста для проверки интерфейса.") + " " +
                        L10n.T("Это пример текста для проверки интерфейса.") + " " +
                        L10n.T("Это пример текста для проверки интерфейса."));
                    using (Bitmap bitmap = overlay.Frame(7, 0.5f)) SaveFrame(bitmap, folder, language + "-capsule-preview-two-lines");
                    string partial = L10n.T("Это пример текста для проверки интерфейса.");
                    // The second argument is the length of the first copy only, so the frame shows
                    // one sentence followed by its repeat.
                    overlay.SetPartial(partial + " " + partial, partial.Length);
                    using (Bitmap bitmap = overlay.Frame(7, 0.5f)) SaveFrame(bitmap, folder, language + "-capsule-stable-tail");
                    // The warning is cleared right after its frame so the following auto-language
                    // frame does not carry it.
                    overlay.SessionWarning = "Осталось меньше 10 секунд. Запись завершится на 120 секундах.";
                    using (Bitmap bitmap = overlay.Frame(112, 0.5f)) SaveFrame(bitmap, folder, language + "-capsule-limit-warning");
                    overlay.SessionWarning = "";
                    overlay.SpeechLanguage = "auto";
                    overlay.SetPartial("");
                    using (Bitmap bitmap = overlay.Frame(7, 0.5f)) SaveFrame(bitmap, folder, language + "-capsule-auto");
                }
                // The engine is rooted under the dump folder's models subfolder and serves every
                // window in this language pass.
                using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "models")))
                {
                    using (CatalogWindow catalog = new CatalogWindow(engine, true, null))
                        SaveWindow(catalog, folder, language + "-catalog");
                    using (CatalogWindow catalog = new CatalogWindow(engine, true, null))
                    {
                        catalog.FilterForTest(7, null, 0);
                        SaveWindow(catalog, folder, language + "-catalog-p0");
                    }
                    using (CatalogWindow catalog = new CatalogWindow(
                        engine, true, "zipformer-en-int8"))
                    {
                        catalog.FilterForTest(8, null, 0);
                        SaveWindow(catalog, folder, language + "-catalog-streaming");
                    }
                    using (CatalogWindow catalog = new CatalogWindow(
                        engine, true, "whisper-large-v3-int8"))
                        SaveWindow(catalog, folder, language + "-catalog-offline");
                    using (SettingsWindow settings = new SettingsWindow(engine, delegate { }, delegate { }, true, null, null))
                        SaveWindow(settings, folder, language + "-settings");
                    // Only two catalog entries are rendered, and the file suffix comes from the
                    // family: zipformer-online gives "native", anything else "offline".
                    foreach (CatalogModel installable in engine.EnumerateCatalog())
                    {
                        if (installable.id != "zipformer-en-int8" &&
                            installable.id != "whisper-large-v3-int8")
                            continue;
                        using (SettingsWindow settings = new SettingsWindow(
                            engine, delegate { }, delegate { }, true, null, installable))
                            SaveWindow(settings, folder, language + "-settings-" +
                                (installable.family == "zipformer-online" ? "native" : "offline"));
                    }
                    using (SpeechLanguageWindow speech = new SpeechLanguageWindow(engine, true))
                        SaveWindow(speech, folder, language + "-speech-language");
                    using (AboutWindow about = new AboutWindow(null))
                        SaveWindow(about, folder, language + "-about");
                    // Renders topics 0 through 7, one fresh HelpWindow each.
                    for (int topicIndex = 0; topicIndex < 8; topicIndex++)
                    {
                        using (HelpWindow help = new HelpWindow())
                        {
                            help.SelectTopic(topicIndex);
                            SaveWindow(help, folder, language + "-help-" + topicIndex);
                        }
                    }
                    // A fixed sample manifest whose notes are keyed by the current language, so
                    // the window shows text in that language.
                    UpdateManifest manifest = new UpdateManifest {
                        version = "0.1.0-alpha.3", package = new UpdatePackage { bytes = 80000000 },
                        notes = new Dictionary<string,string> { { language,
                            L10n.T("Подписанные обновления с сохранением настроек и моделей.") } } };
                    using (UpdateWindow update = new UpdateWindow(manifest, null, delegate { }, true))
                        SaveWindow(update, folder, language + "-update");
                    // Uses the first catalog model, so the catalog must contain at least one model
                    // or indexing throws.
                    using (ImprovementWindow improvement = new ImprovementWindow(
                        engine.Store.Catalog.models[0], delegate { }))
                        SaveWindow(improvement, folder, language + "-improvement");
                    using (DownloadWindow download = new DownloadWindow(engine, false, true))
                        SaveWindow(download, folder, language + "-download");
                    // Welcome steps 0 through 4, followed by three variants built through the
                    // Sample methods.
                    for (int step = 0; step < 5; step++)
                        using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true, step))
                            SaveWindow(welcome, folder, language + "-welcome-" + step);
                    using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true, 0))
                    {
                        welcome.SampleState(true, false);
                        SaveWindow(welcome, folder, language + "-welcome-models");
                    }
                    using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true, 0))
                    {
                        welcome.SampleState(false, true);
                        SaveWindow(welcome, folder, language + "-welcome-download");
                    }
                    using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true, 3))
                    {
                        welcome.SampleEmptyTrial();
                        SaveWindow(welcome, folder, language + "-welcome-trial-empty");
                    }
                }
                using (TrayApp tray = new TrayApp(true))
                {
                    SaveMenu(tray.SampleMenu, folder, language + "-tray-menu");
                    SaveMenu(tray.SampleKeys, folder, language + "-tray-keys");
                }
                }
                // Icons do not depend on language, so they are drawn once after all passes: one
                // 256-pixel idle icon and 32-pixel icons for states 0, 1 and 2.
                using (Bitmap bitmap = IconFactory.Draw(256, IconState.Idle)) bitmap.Save(Path.Combine(folder, "icon.png"), System.Drawing.Imaging.ImageFormat.Png);
                for (int state = 0; state < 3; state++)
                    using (Bitmap bitmap = IconFactory.Draw(32, state)) bitmap.Save(Path.Combine(folder, "tray-icon-" + state + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                // Both lists accumulate across every language pass and are written only once at
                // the end.
                File.WriteAllLines(Path.Combine(folder, "native-caption-checks.txt"), captionChecks.ToArray());
                File.WriteAllLines(Path.Combine(folder, "layout-checks.txt"), layoutChecks.ToArray());
            }
            finally { L10n.Lang = original; }
        }

        /// <summary>
        /// Resizes the frame by dumpScale with truncation, e.g. 301×60 at 1.5 gives 451×90, and
        /// saves it as name.png.
        /// </summary>
        static void SaveFrame(Bitmap frame, string folder, string name)
        {
            using (Bitmap copy = new Bitmap(frame,
                new Size((int)(frame.Width * dumpScale), (int)(frame.Height * dumpScale))))
                copy.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Lays out and shows the form invisibly off-screen, runs the layout and caption checks,
        /// then saves only its client area as name.png.
        /// </summary>
        static void SaveWindow(Form window, string folder, string name)
        {
            if (dumpScale != 1f)
            {
                // Original fonts are recorded before scaling, so each control later gets exactly
                // its own original size times dumpScale, however font inheritance behaves after
                // Scale.
                var fonts = new Dictionary<Control, Font>();
                CollectFonts(window, fonts);
                window.AutoScaleMode = AutoScaleMode.None;
                // With AutoScaleMode.None, Scale resizes and moves controls but not fonts, which
                // is why the fonts are reassigned in the loop below.
                window.Scale(new SizeF(dumpScale, dumpScale));
                foreach (KeyValuePair<Control, Font> pair in fonts)
                    pair.Key.Font = new Font(pair.Value.FontFamily,
                        pair.Value.Size * dumpScale, pair.Value.Style);
            }
            AppWindow app = window as AppWindow;
            if (app != null) app.PreviewOnly = true;
            window.ShowInTaskbar = false;
            window.StartPosition = FormStartPosition.Manual;
            // A far-off location plus zero opacity lets the form be shown and painted without
            // appearing on screen.
            window.Location = new Point(-30000, -30000);
            window.Opacity = 0;
            // Handles and layout are created for the whole control tree before theming and
            // showing, so measurements below see final sizes.
            Prepare(window);
            Theme.Apply(window);
            window.Show();
            // Pending messages are processed so layout and painting finish before the checks and
            // DrawToBitmap run.
            Application.DoEvents();
            CheckLayout(window, name);
            if (app != null) captionChecks.Add(name + " " + app.CaptionCheck());
            using (Bitmap bitmap = new Bitmap(window.Width, window.Height))
            {
                window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                // DrawToBitmap captures the whole window, borders included. The client origin's
                // screen point minus the window's top-left gives the border offset, e.g. (8,31),
                // used to crop to ClientSize.
                Point offset = window.PointToScreen(Point.Empty);
                offset.Offset(-window.Left, -window.Top);
                using (Bitmap client = bitmap.Clone(new Rectangle(offset,
                    window.ClientSize), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    client.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            window.Hide();
        }
        /// <summary>
        /// Sizes the drop-down to its preferred size at a 10-point font scaled by dumpScale and
        /// saves it without showing it.
        /// </summary>
        static void SaveMenu(ToolStripDropDown menu, string folder, string name)
        {
            menu.Font = new Font("Segoe UI", 10f * dumpScale);
            menu.PerformLayout();
            menu.Size = menu.GetPreferredSize(Size.Empty);
            using (Bitmap bitmap = new Bitmap(menu.Width, menu.Height))
            {
                menu.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// Appends a PASS or CLIP line per check and recurses through the visible control tree. Ids
        /// are the window name, the control type and the control's position.
        /// </summary>
        static void CheckLayout(Control parent, string name)
        {
            foreach (Control child in parent.Controls)
            {
                // Hidden controls are skipped together with all their descendants, since the
                // recursion call sits below this line.
                if (!child.Visible) continue;
                string id = name + "/" + child.GetType().Name + "@" + child.Left + "," + child.Top;
                if (child is Label && !(child is LinkLabel) && child.Text.Length > 0)
                {
                    // Wrapping width is the client width minus horizontal padding, e.g. 200 − 8 =
                    // 192, with unlimited height. The resulting height is then compared with
                    // client height minus vertical padding.
                    Size desired = new Size(Math.Max(1, child.ClientSize.Width - child.Padding.Horizontal), Int32.MaxValue);
                    Size measured = TextRenderer.MeasureText(child.Text, child.Font, desired,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    layoutChecks.Add((measured.Height <= child.ClientSize.Height - child.Padding.Vertical ? "PASS " : "CLIP ") +
                        id + " text-height=" + measured.Height + " available=" + (child.ClientSize.Height - child.Padding.Vertical));
                }
                ComboBox combo = child as ComboBox;
                if (combo != null)
                    foreach (object item in combo.Items)
                    {
                        // Each item must fit beside a 36-pixel allowance that is scaled by
                        // Theme.Scale, e.g. 100 + 36×1.5 = 154 against the combo width.
                        int needed = TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width +
                            (int)(36 * Theme.Scale(child));
                        layoutChecks.Add((needed <= child.Width ? "PASS " : "CLIP ") + id +
                            " item-width=" + needed + " available=" + child.Width);
                    }
                ListView list = child as ListView;
                if (list != null)
                {
                    // A 16-pixel per-column allowance, scaled, is added to header widths and
                    // subtracted from the wrap width of cells.
                    int chrome = (int)(16 * Theme.Scale(child));
                    foreach (ColumnHeader column in list.Columns)
                    {
                        int measured = TextRenderer.MeasureText(column.Text, child.Font).Width + chrome;
                        layoutChecks.Add((measured <= column.Width ? "PASS " : "CLIP ") + id +
                            " header-width=" + measured + " available=" + column.Width);
                    }
                    foreach (ListViewItem item in list.Items)
                        for (int subitem = 0; subitem < item.SubItems.Count; subitem++)
                        {
                            Size size = TextRenderer.MeasureText(item.SubItems[subitem].Text, child.Font,
                                new Size(Math.Max(1, list.Columns[subitem].Width - chrome), Int32.MaxValue),
                                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                            // Cells in the first column may use only half the row height, while
                            // other columns may use all of it.
                            int allowed = subitem == 0 ? item.Bounds.Height / 2 : item.Bounds.Height;
                            layoutChecks.Add((size.Height <= allowed ? "PASS " : "CLIP ") + id +
                                " cell-height=" + size.Height + " available=" + allowed);
                        }
                }
                if (child is Button || child is CheckBox)
                {
                    // Text is wrapped to the control width minus a scaled 32-pixel allowance, and
                    // its height must fit the control height.
                    int chrome = (int)(32 * Theme.Scale(child));
                    Size size = TextRenderer.MeasureText(child.Text, child.Font,
                        new Size(Math.Max(1, child.Width - chrome), Int32.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    layoutChecks.Add((size.Height <= child.Height ? "PASS " : "CLIP ") + id +
                        " action-height=" + size.Height + " available=" + child.Height);
                }
                // Recursion also runs into controls that were checked above, so nested panels are
                // covered.
                CheckLayout(child, name);
            }
        }
        /// <summary>
        /// Set once by the --dump-ui argument and read by every save method; it stays 1 for every
        /// other mode.
        /// </summary>
        static float dumpScale = 1f;
        /// <summary>
        /// Per-window results from AppWindow.CaptionCheck, one line each, prefixed with the window
        /// name.
        /// </summary>
        static readonly List<string> captionChecks = new List<string>();
        /// <summary>
        /// Every PASS and CLIP line across all languages; Main checks it for CLIP to choose the
        /// exit code.
        /// </summary>
        static readonly List<string> layoutChecks = new List<string>();
        /// <summary>
        /// Records the font of the control and of every descendant, keyed by control.
        /// </summary>
        static void CollectFonts(Control control, Dictionary<Control, Font> fonts)
        {
            fonts[control] = control.Font;
            foreach (Control child in control.Controls)
                CollectFonts(child, fonts);
        }
        /// <summary>
        /// Reading Handle forces the native window to be created, so PerformLayout works on real
        /// handles; the recursion repeats this for every child.
        /// </summary>
        static void Prepare(Control control)
        {
            IntPtr handle = control.Handle;
            control.PerformLayout();
            foreach (Control child in control.Controls) Prepare(child);
        }
    }

    /// <summary>
    /// Tracks the press and release of one trigger key and decides when a hold becomes Press,
    /// Release or Cancel. Feed reacts to each key event, and Tick must be polled while NeedsTick is
    /// true to fire the delayed Press.
    /// </summary>
    internal sealed class RecordingKeyPolicy
    {
        public RecordingKey Choice;
        /// <summary>
        /// Active lets key 27 cancel, ToggleMode suppresses Release and Cancel for ordinary keys,
        /// and Swallow is an output that is valid only for the most recent Feed call.
        /// </summary>
        public bool Active, ToggleMode, Swallow;
        /// <summary>
        /// down marks a held trigger, blocked vetoes the current hold, fired marks that Press was
        /// issued, and escape latches key 27 until it is released.
        /// </summary>
        private bool down, blocked, fired, escape;
        private long since;
        /// <summary>
        /// Matches Tick's conditions apart from elapsed time, so polling can stop once the hold has
        /// fired, been blocked or ended.
        /// </summary>
        internal bool NeedsTick { get { return down && !blocked && !fired; } }

        /// <summary>
        /// Clears the hold state for a new trigger choice; the escape latch is kept.
        /// </summary>
        public void Select(RecordingKey choice)
        {
            Choice = choice; down = blocked = fired = false;
        }

        /// <summary>
        /// Swallow is reset on every call and injected events are ignored entirely. A hold fires
        /// Press only through Tick, and Release needs a fired, unblocked hold outside toggle mode.
        /// </summary>
        public KeyAction Feed(int key, bool pressed, bool injected, long now, bool chord, bool otherModifier)
        {
            Swallow = false;
            if (injected) return KeyAction.None;
            // Only the first press of key 27 returns Cancel; auto-repeat presses are swallowed
            // until release clears the latch. Setting blocked also stops the current hold from
            // firing later.
            if (key == 27 && (Active || escape))
            {
                Swallow = true;
                if (!pressed) { escape = false; return KeyAction.None; }
                if (escape) return KeyAction.None;
                escape = true; blocked = true; fired = false;
                return KeyAction.Cancel;
            }
            // ControlShiftSpace uses code 32 as its trigger, with the chord state checked at press
            // time.
            int trigger = Choice == RecordingKey.RightControl ? 163 :
                Choice == RecordingKey.RightAlt ? 165 : 32;
            if (key != trigger)
            {
                // In ControlShiftSpace mode, letting go of any of codes 160–163 during the hold
                // ends it. A fired hold in hold mode returns Release instead of waiting for the
                // trigger.
                if (Choice == RecordingKey.ControlShiftSpace && down && !pressed &&
                    (key == 162 || key == 163 || key == 160 || key == 161))
                {
                    blocked = true;
                    if (fired && !ToggleMode) { fired = false; return KeyAction.Release; }
                }
                // Any other keyboard activity is an overlapped shortcut.
                if (pressed && down)
                {
                    blocked = true;
                    if (fired && !ToggleMode) { fired = false; return KeyAction.Cancel; }
                }
                return KeyAction.None;
            }
            if (pressed)
            {
                // Auto-repeat presses of the trigger are ignored, so since keeps the time of the
                // first press.
                if (down) return KeyAction.None;
                down = true; since = now; fired = false;
                // ControlShiftSpace blocks the hold unless the chord is down; other choices block
                // it if another modifier is already down.
                blocked = Choice == RecordingKey.ControlShiftSpace ? !chord : otherModifier;
                return KeyAction.None;
            }
            // A trigger release with no tracked press, such as after Select, is ignored.
            if (!down) return KeyAction.None;
            down = false;
            // In toggle mode a release never returns Release; the mode change comes only from
            // Press.
            bool release = fired && !blocked && !ToggleMode;
            fired = false;
            return release ? KeyAction.Release : KeyAction.None;
        }

        public KeyAction Tick(long now)
        {
            // Fires once per hold after 200 units. For example, pressed at 1000, a tick at 1150
            // gives None and a tick at 1210 gives Press. The unchecked int difference keeps this
            // correct when the counter wraps.
            if (!down || fired || blocked || unchecked((int)(now - since)) < 200) return KeyAction.None;
            fired = true;
            return KeyAction.Press;
        }
    }
}
