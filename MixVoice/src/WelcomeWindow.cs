/*
 * Runs a five-step first-run wizard: model, microphone, recording key, trial and finish, with each
 * step's controls built by DrawStep into one scrolling body. DrawStep first clears and disposes
 * the previous step's controls, then builds the current one; the model step is built by ModelStep.
 * Navigate moves between steps, saves the key settings when leaving step 2, and ends the wizard on
 * step 4. The hardware probe runs when the window is shown and then redraws the step. Outside code
 * drives the trial step through SetLevel and Result, and a model download blocks navigation and
 * closing until it ends.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MixSpeech;

namespace MixVoice
{
    /// <summary>First-run flow used for installation, testing and screenshots.</summary>
    internal sealed class WelcomeWindow : AppWindow
    {
        /// <summary>
        /// Supplies the installed models, the catalog, the model store and the hardware probe.
        /// </summary>
        private readonly SpeechEngine engine;
        /// <summary>
        /// In sample mode hardware is fixed, the step is not persisted, downloads do nothing and
        /// the trial shows a canned result.
        /// </summary>
        private readonly bool sample;
        /// <summary>
        /// Called after the key and mode are saved on leaving step 2.
        /// </summary>
        private readonly Action apply;
        private readonly FlowLayoutPanel body = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32, 0, 32, 8), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        private readonly Label heading = new Label { Dock = DockStyle.Top, Height = 80, Padding = new Padding(32, 24, 0, 0) };
        private readonly StepIndicator steps = new StepIndicator();
        private readonly Button back;
        private readonly Button next;
        /// <summary>
        /// The status label and the progress meter are long-lived and reused by several steps, so
        /// ClearBody detaches them instead of disposing them.
        /// </summary>
        private readonly Label status = Theme.Label("", 688, 48);
        /// <summary>
        /// A maximum of 1000 lets the download fraction be shown in steps of a tenth of a percent.
        /// </summary>
        private readonly MixMeter progress = new MixMeter { Width = 688, Height = 12, Maximum = 1000, Margin = new Padding(0, 8, 0, 0) };
        /// <summary>
        /// Non-null only while a download runs. Navigate, the closing handler, the Shown redraw and
        /// the progress callback all check it.
        /// </summary>
        private CancellationTokenSource? download;
        /// <summary>
        /// closing asks Download's finally block to close the window; tried means the trial
        /// produced non-blank text; ready means a non-revoked model is installed.
        /// </summary>
        private bool closing, tried, ready;
        /// <summary>
        /// Current step index, kept in the range 0 to 4.
        /// </summary>
        private int step;
        /// <summary>
        /// ClearBody resets the microphone and the trial controls on every redraw; keyChoice and
        /// mode keep their last instances.
        /// </summary>
        private MicrophoneControl? microphone;
        private ComboBox? keyChoice, mode;
        /// <summary>
        /// Assigned by ModelStep before Expand or the link that toggles it can run.
        /// </summary>
        private FlowLayoutPanel alternatives = null!;
        private Control? summary, computer, intro;
        private Button quick = null!;
        private TextBox? trial;
        private MixMeter? trialMeter;
        /// <summary>
        /// Stays null until the probe succeeds, and while it is null the model cards show a
        /// placeholder instead of advice.
        /// </summary>
        private HardwareProfile? hardware;
        /// <summary>Invoked when the story is complete, not when the user merely skips it.</summary>
        public event Action? Finished;

        internal WelcomeWindow(SpeechEngine engine, Action apply, bool sample = false, int sampleStep = 0)
        {
            this.engine = engine;
            this.apply = apply;
            this.sample = sample;
            // A wizard that was interrupted resumes at its saved step.
            step = sample ? sampleStep : Preferences.WelcomeStep;
            Text = L10n.T("Добро пожаловать");
            ClientSize = new Size(752, 784);
            heading.Font = new Font(Font.FontFamily, 22f, FontStyle.Bold);
            var header = new Panel { Dock = DockStyle.Top, Height = 144 };
            header.Controls.Add(heading);
            header.Controls.Add(steps);
            var footer = new Panel { Dock = DockStyle.Bottom, Width = 752, Height = 80 };
            back = Theme.Button("Назад", () => Navigate(-1), false);
            next = Theme.Button("Далее", () => Navigate(1));
            back.Location = new Point(32, 16);
            next.AutoSize = false;
            next.Size = new Size(208, 40);
            next.Location = new Point(512, 16);
            next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            footer.Controls.AddRange(new Control[] { back, next });
            Controls.Add(body);
            Controls.Add(header);
            Controls.Add(footer);
            // Sample hardware is set before the first DrawStep so that draw already shows advice.
            if (sample) hardware = SampleHardware();
            Shown += async (_, _) =>
            {
                // The probe runs off the UI thread, and any failure is ignored, which leaves the
                // hardware unchanged.
                try { hardware = await Task.Run(() => sample ? SampleHardware() : engine.ProbeHardware()); } catch { }
                // The window may have been closed while the probe ran. A download started
                // meanwhile keeps its layout and cancel button; its own redraw shows the advice.
                if (!IsDisposed && download == null)
                {
                    // Redraws so the model advice reflects the probed hardware.
                    DrawStep();
                    // The microphone starts only once the window is shown; Navigate starts it when
                    // the step is changed later.
                    if (step == 1 && microphone != null) microphone.Start();
                    if (!sample && step == 3 && trial != null)
                    {
                        trial.Focus();
                        trial.Select(trial.TextLength, 0);
                    }
                }
            };
            // Closing during a download cancels it and vetoes the close; Download's finally calls
            // Close again after clearing the download, so this handler then lets the close
            // through.
            FormClosing += (_, e) =>
            {
                if (download != null)
                {
                    closing = true;
                    download.Cancel();
                    e.Cancel = true;
                }
            };
            // Draws the step before the window is shown, when hardware is still null unless in
            // sample mode.
            DrawStep();
        }

        /// <summary>
        /// Sizes are written as shifts, so 8L &lt;&lt; 30 is 8 × 2^30 = 8,589,934,592 bytes.
        /// </summary>
        internal static HardwareProfile SampleHardware() => new HardwareProfile
        {
            Cpu = "CPU",
            Gpu = "GPU",
            Windows = "10 / 11",
            LogicalCores = 8,
            PhysicalCores = 4,
            TotalMemory = 8L << 30,
            FreeMemory = 5L << 30,
            FreeDisk = 20L << 30,
            Avx2 = true,
            X64 = true,
            SupportedWindows = true,
        };

        internal int Step => step;

        internal bool CanContinue => next.Enabled;

        /// <summary>
        /// True only on the trial step and while the window is alive; the trial members below act
        /// only when it holds.
        /// </summary>
        internal bool IsTrial => step == 3 && !IsDisposed;

        internal bool TrialFocused => IsTrial && trial != null && trial.ContainsFocus;

        /// <summary>
        /// Scales the level by 5000, so a level of 0.1 sets the meter to 500.
        /// </summary>
        internal void SetLevel(float level)
        {
            if (IsTrial && trialMeter != null) trialMeter.Value = (int)(level * 5000f);
        }

        /// <summary>
        /// Shows a recognition result on the trial step and ignores calls on any other step.
        /// </summary>
        internal void Result(string text, double milliseconds)
        {
            if (!IsTrial) return;
            trial!.Text = text;
            tried = !string.IsNullOrWhiteSpace(text);
            trialMeter!.Value = 0;
            status.ForeColor = tried ? Theme.Teal : Theme.Muted;
            // For 2300 ms the time reads 2.3 and the slow hint is appended because it exceeds
            // 1500; at exactly 1500 ms no hint is added.
            status.Text = (tried ? "✓ " + L10n.T("Работает") + " · " : "") +
                string.Format(ModelPresentation.Culture, L10n.T("Распознано за {0:0.0} с"), milliseconds / 1000d) +
                (milliseconds > 1500 ? "\r\n" + L10n.T("Медленно? Выберите более быструю модель в разделе «Модели»") : "");
            // Continuing is allowed only after a non-blank result.
            next.Enabled = tried;
        }

        /// <summary>
        /// Moves by delta steps. Nothing moves during a download, and moving forward also requires
        /// Next to be enabled, while moving back does not.
        /// </summary>
        internal void Navigate(int delta)
        {
            if (download != null || delta > 0 && !next.Enabled) return;
            // Key and mode are saved when leaving step 2 in either direction.
            if (step == 2)
            {
                // The combo index is cast straight to RecordingKey, so the combo order has to
                // match the enum, as KeyName also assumes.
                Preferences.Key = (RecordingKey)keyChoice!.SelectedIndex;
                Preferences.ToggleMode = mode!.SelectedIndex == 1;
                Preferences.SaveAll();
                apply();
            }
            // Moving forward from the last step finishes the wizard instead of moving, and the
            // saved step is reset to 0.
            if (step == 4 && delta > 0)
            {
                Preferences.WelcomeDone = true;
                Preferences.WelcomeStep = 0;
                Preferences.SaveAll();
                Finished?.Invoke();
                Close();
                return;
            }
            // Stops capture before DrawStep disposes the microphone control.
            if (microphone != null) microphone.Stop();
            // Clamps the step, so going back from step 0 stays at 0.
            step = Math.Max(0, Math.Min(4, step + delta));
            if (!sample)
            {
                Preferences.WelcomeStep = step;
                Preferences.SaveAll();
            }
            DrawStep();
            // DrawStep has just created the microphone for step 1; before the window is shown, the
            // Shown handler starts it instead.
            if (step == 1 && Visible) microphone!.Start();
            if (step == 3 && trial != null && Visible) trial.Focus();
        }

        /// <summary>
        /// Status and progress are detached first so the dispose loop cannot destroy them; every
        /// other body control is removed from the front and disposed.
        /// </summary>
        private void ClearBody()
        {
            if (status.Parent != null) status.Parent.Controls.Remove(status);
            if (progress.Parent != null) progress.Parent.Controls.Remove(progress);
            while (body.Controls.Count > 0)
            {
                Control control = body.Controls[0];
                body.Controls.RemoveAt(0);
                control.Dispose();
            }
            microphone = null;
            trial = null;
            trialMeter = null;
            status.Text = "";
            status.ForeColor = Theme.Ink;
            // Restores visibility and enabled state because ModelStep and Download change both.
            status.Visible = progress.Visible = true;
            status.Enabled = progress.Enabled = true;
            progress.Value = 0;
        }

        /// <summary>
        /// Looks up the label by enum value, so this array must stay in the same order as
        /// RecordingKey and the key combo.
        /// </summary>
        private string KeyName => L10n.T(new[] { "Правый Ctrl", "Правый Alt", "Ctrl+Shift+Space" }[(int)Preferences.Key]);
        private string KeyHint => L10n.T(Preferences.ToggleMode
            ? "Нажмите, скажите фразу и нажмите ещё раз"
            : "Держите и говорите");

        /// <summary>
        /// Rebuilds the body for the current step with layout suspended, and resets the heading,
        /// the step indicator and the buttons before a branch can change them.
        /// </summary>
        private void DrawStep()
        {
            ClearBody();
            body.SuspendLayout();
            var titles = new[] { "Модель", "Микрофон", "Клавиша записи", "Проба", "Готово" };
            heading.Text = L10n.T(titles[step]);
            steps.Step = step;
            steps.Invalidate();
            back.Visible = step > 0;
            back.Enabled = true;
            next.Text = L10n.T(step == 4 ? "Начать работу" : "Далее");
            next.Enabled = true;
            ((MixButton)next).Primary = true;
            if (step == 0) ModelStep();
            else if (step == 1)
            {
                var card = new CardPanel { Width = 688, Height = 248, Margin = new Padding(0, 32, 0, 0) };
                // The control is created stopped; Navigate or the Shown handler start it.
                microphone = new MicrophoneControl(sample, 624) { Left = 32, Top = 32 };
                card.Controls.Add(microphone);
                body.Controls.Add(card);
            }
            else if (step == 2)
            {
                body.Controls.Add(Theme.Label("Выберите удобную клавишу и режим записи", 688, 40));
                var key = new KeyPicture(KeyName);
                body.Controls.Add(key);
                keyChoice = SettingsWindow.Combo(new[] { "Правый Ctrl", "Правый Alt", "Ctrl+Shift+Space" }, (int)Preferences.Key, 688);
                mode = SettingsWindow.Combo(new[] { "Режим: удерживать", "Режим: нажать-нажать" }, Preferences.ToggleMode ? 1 : 0, 688);
                keyChoice.AccessibleName = L10n.T("Клавиша записи");
                mode.AccessibleName = L10n.T("Запись");
                // Updates the key picture as the selection changes; saving waits until Navigate
                // leaves the step.
                keyChoice.SelectedIndexChanged += (_, _) =>
                {
                    key.Text = L10n.T(new[] { "Правый Ctrl", "Правый Alt", "Ctrl+Shift+Space" }[keyChoice.SelectedIndex]);
                    key.Invalidate();
                };
                body.Controls.Add(keyChoice);
                body.Controls.Add(mode);
            }
            else if (step == 3)
            {
                body.Controls.Add(new KeyPicture(KeyName));
                var hint = Theme.Label(KeyHint, 688, 32);
                hint.TextAlign = ContentAlignment.MiddleCenter;
                body.Controls.Add(hint);
                body.Controls.Add(Theme.Label("Текст появится здесь. Для пробы используйте выбранную клавишу.", 688, 48));
                trial = new TextBox { Multiline = true, AcceptsReturn = true, AccessibleName = L10n.T("Проба") };
                body.Controls.Add(new InputFrame(trial) { Width = 688, Height = 152, Margin = new Padding(0, 8, 0, 8), PreviewFocus = sample });
                trialMeter = new MixMeter { Width = 688, Height = 12, AccessibleName = L10n.T("Уровень микрофона"), Margin = new Padding(0, 8, 0, 8) };
                body.Controls.Add(trialMeter);
                body.Controls.Add(status);
                // The canned 300 ms result stays under the 1500 ms threshold, so no slow hint
                // appears.
                if (sample) Result(L10n.T("Это пример текста для проверки интерфейса."), 300);
                // tried survives redraws because ClearBody does not reset it, so coming back to
                // the trial keeps Next enabled.
                next.Enabled = sample || tried;
            }
            else
            {
                var done = Theme.Label("Готово. Ваша клавиша работает в любом окне", 688, 64);
                done.TextAlign = ContentAlignment.MiddleCenter;
                done.ForeColor = Theme.Teal;
                done.Font = new Font(Font.FontFamily, 16, FontStyle.Bold);
                body.Controls.Add(done);
                body.Controls.Add(new KeyPicture(KeyName));
                var later = Theme.Label(KeyHint, 688, 40);
                later.TextAlign = ContentAlignment.MiddleCenter;
                body.Controls.Add(later);
                var settings = Theme.Label("Настройки и выход — в меню значка MixVoice рядом с часами", 688, 64);
                settings.TextAlign = ContentAlignment.MiddleCenter;
                settings.ForeColor = Theme.Muted;
                body.Controls.Add(settings);
                body.Controls.Add(Theme.Link("Справка", () => HelpWindow.Open(this)));
            }
            // Theming runs after all controls are added so the new ones are styled too.
            Theme.Apply(this);
            body.ResumeLayout(true);
        }

        /// <summary>
        /// Swaps the model summary, intro and computer panel for the list of alternatives, or back
        /// again.
        /// </summary>
        private void Expand(bool expanded)
        {
            alternatives.Visible = expanded;
            summary!.Visible = computer!.Visible = intro!.Visible = !expanded;
            ((MixButton)next).Primary = ready || sample;
            body.PerformLayout();
        }

        /// <summary>
        /// Uses the installed model matching the saved id and revision, where an empty saved
        /// revision matches any revision; otherwise it takes the first installed model, or none.
        /// </summary>
        private void ModelStep()
        {
            intro = Theme.Label("Распознавание работает на этом компьютере. Голос никуда не отправляется.", 688, 48);
            body.Controls.Add(intro);
            var installed = engine.EnumerateModels().Where(m => !m.Revoked).ToArray();
            ModelInfo? local = installed.FirstOrDefault(m => m.Id == Preferences.ModelId && (Preferences.ModelRevision.Length == 0 || m.Revision == Preferences.ModelRevision)) ?? installed.FirstOrDefault();
            ready = local != null;
            // Saves whichever model was resolved so the preference points at an installed model.
            if (local != null && !sample) Preferences.SaveModel(local.Id, local.Revision);
            var catalog = engine.EnumerateCatalog().Where(m => !engine.Store.Catalog.IsRevoked(m)).ToArray();
            // The recommended id may be null, and then a fixed catalog id is used.
            string? best = ModelPresentation.Best(catalog, hardware, installed);
            // The second lookup falls back to the fixed id when the recommended id is not found in
            // the catalog.
            var starter = engine.Store.Catalog.Find(best ?? "parakeet-tdt-0.6b-v3-int8") ?? engine.Store.Catalog.Find("parakeet-tdt-0.6b-v3-int8")!;
            var selected = local == null ? starter : local.Definition;
            // The taller card leaves room for the quick-start button at y 152, which is shown only
            // when nothing is installed.
            var card = new CardPanel { Width = 688, Height = ready ? 152 : 200, Margin = new Padding(0, 8, 0, 0) };
            this.summary = card;
            var name = Theme.Text(ModelPresentation.Name(selected), 24, 16, 640, 34, false, 10f);
            name.Font = new Font(Font.FontFamily, 18, FontStyle.Bold);
            card.Controls.Add(name);
            card.Controls.Add(Theme.Text(selected.displayName + " · " + ModelPresentation.Bytes(selected.DiskBytes), 24, 56, 640, 24, true, 9f));
            card.Controls.Add(Theme.Text(local == null ? ModelPresentation.DownloadTime(starter) : "✓ " + L10n.T("Уже установлена"), 24, 88, 640, 24, true, 10f));
            var computerAdvice = hardware == null ? null : HardwareAdvisor.Check(hardware, selected, local != null);
            var advice = Theme.Text(computerAdvice == null ? L10n.T("Изучаем компьютер…") : ModelPresentation.Advice(selected, computerAdvice, best), 24, 120, 640, 24, true, 9f);
            advice.AutoEllipsis = true;
            if (computerAdvice != null) advice.ForeColor = Theme.AdviceColor(computerAdvice.Status);
            card.Controls.Add(advice);
            quick = Theme.Button("Быстрый старт", async () =>
            {
                await Download(starter);
            });
            quick.Location = new Point(24, 152);
            quick.Visible = !ready;
            // Quick start is disabled only when the advice blocks it; unknown hardware leaves it
            // enabled.
            quick.Enabled = hardware == null || HardwareAdvisor.Check(hardware, starter, false).Status != AdviceStatus.Block;
            card.Controls.Add(quick);
            body.Controls.Add(card);
            body.Controls.Add(Theme.Link("Выбрать другую модель", () => Expand(!alternatives.Visible)));
            alternatives = new FlowLayoutPanel { Width = 688, Height = 464, Visible = false, WrapContents = true, Margin = Padding.Empty };
            body.Controls.Add(alternatives);
            // Builds one tile per non-revoked catalog model, treating a model as installed when
            // any revision with its id is installed.
            foreach (var model in catalog)
            {
                var existing = installed.FirstOrDefault(i => i.Id == model.id);
                var modelAdvice = hardware == null ? null : HardwareAdvisor.Check(hardware, model, existing != null);
                var tile = new CardPanel { Width = 336, Height = 144, Margin = new Padding(0, 0, 8, 8) };
                tile.Controls.Add(Theme.Text(ModelPresentation.Name(model) + " · " + ModelPresentation.Bytes(model.DiskBytes), 12, 8, 312, 24, false, 10f));
                var origin = Theme.Text(model.displayName, 12, 32, 312, 16, true, 8f);
                origin.AutoEllipsis = true;
                tile.Controls.Add(origin);
                var description = Theme.Text(modelAdvice == null ? L10n.T("Изучаем компьютер…") : ModelPresentation.Advice(model, modelAdvice, best), 12, 56, 312, 40, false, 8.5f);
                if (modelAdvice != null) description.ForeColor = Theme.AdviceColor(modelAdvice.Status);
                tile.Controls.Add(description);
                var choose = Theme.Button(existing != null ? "Выбрать" : "Скачать", async () =>
                {
                    // An installed model is selected and the step redrawn around it; any other
                    // model is downloaded.
                    if (existing != null)
                    {
                        Preferences.SaveModel(existing.Id, existing.Revision);
                        DrawStep();
                    }
                    else await Download(model);
                }, false);
                choose.Location = new Point(12, 100);
                choose.MinimumSize = new Size(112, 32);
                choose.Height = 32;
                choose.AutoSize = false;
                choose.Enabled = modelAdvice == null || modelAdvice.Status != AdviceStatus.Block;
                tile.Controls.Add(choose);
                alternatives.Controls.Add(tile);
            }
            computer = new Panel { Width = 688, Height = 104, Margin = new Padding(0, 8, 0, 0) };
            computer.Controls.Add(Theme.Text(ModelPresentation.Computer(hardware), 0, 0, 688, 32, true, 9f));
            // Sample mode shows a fixed folder instead of the real store root.
            var destination = Theme.Text(L10n.T("Папка моделей") + ": " + (sample ? @"C:\MixVoice\Data\models" : engine.Store.Root), 0, 32, 688, 40, true, 8.5f);
            computer.Controls.Add(destination);
            computer.Controls.Add(Theme.Text(L10n.T("Видеокарта пока не используется. Распознавание работает на CPU."), 0, 80, 688, 24, true, 8.5f));
            body.Controls.Add(computer);
            body.Controls.Add(status);
            body.Controls.Add(progress);
            // Status and progress stay hidden until a download runs.
            status.Visible = progress.Visible = false;
            // Without an installed model, only sample mode may continue.
            next.Enabled = ready || sample;
            ((MixButton)next).Primary = ready;
        }

        internal Task DownloadForTest(CatalogModel model) => Download(model);

        /// <summary>
        /// Reproduces the trial step with no result and Next disabled.
        /// </summary>
        internal void SampleEmptyTrial()
        {
            if (sample && IsTrial)
            {
                trial!.Clear();
                status.Text = "";
                next.Enabled = false;
            }
        }

        /// <summary>
        /// Reproduces the expanded and busy looks of step 0 without downloading; the busy cancel
        /// button does nothing.
        /// </summary>
        internal void SampleState(bool expanded, bool busy)
        {
            if (!sample || step != 0) return;
            Expand(expanded);
            if (busy)
            {
                computer!.Visible = false;
                status.Visible = progress.Visible = true;
                status.Text = L10n.T("Загрузка и проверка модели…");
                // 420 of the 1000 maximum draws the meter at 42 percent.
                progress.Value = 420;
                next.Enabled = back.Enabled = false;
                quick.Enabled = false;
                ((MixButton)quick).Primary = ((MixButton)next).Primary = false;
                body.Controls.Add(Theme.Button("Отменить", () => { }, false));
            }
        }

        /// <summary>
        /// Downloads one model at a time, and does nothing in sample mode. It disables every body
        /// control and then re-enables only status and progress.
        /// </summary>
        private async Task Download(CatalogModel model)
        {
            if (download != null || sample) return;
            download = new CancellationTokenSource();
            back.Enabled = next.Enabled = false;
            computer!.Visible = false;
            status.Visible = progress.Visible = true;
            ((MixButton)next).Primary = false;
            ((MixButton)quick).Primary = false;
            foreach (Control control in body.Controls) control.Enabled = false;
            // Reads the field when clicked, which happens only while the download is running,
            // since the redraw in finally disposes this button.
            var cancel = Theme.Button("Отменить", () => download.Cancel(), false);
            body.Controls.Add(cancel);
            progress.Enabled = status.Enabled = true;
            // Created on the UI thread, so reports run there; the guard drops reports that arrive
            // after the download ended.
            var reporter = new Progress<DownloadProgress>(p =>
            {
                if (IsDisposed || download == null) return;
                // For 300 of 1200 bytes this gives 300 × 1000 / 1200 = 250, and Math.Min caps any
                // overshoot at 1000.
                progress.Value = (int)Math.Min(1000, p.CompletedBytes * 1000 / p.TotalBytes);
                status.Text = ModelPresentation.Bytes(p.CompletedBytes) + " / " + ModelPresentation.Bytes(p.TotalBytes);
            });
            string? result = null;
            try
            {
                await Task.Run(() => ModelDownloader.Ensure(engine.Store, model.id, download.Token, reporter));
                // Looks up the exact id and revision; if they are not found, First throws and the
                // general handler turns that into a message.
                ModelInfo installed = engine.EnumerateModels().First(i => i.Id == model.id && i.Revision == model.revision);
                Preferences.SaveModel(installed.Id, installed.Revision);
            }
            catch (OperationCanceledException) { result = L10n.T("Отменено. Файлы сохранены для докачки"); }
            catch (Exception exception) { result = UiErrors.Message(exception); }
            finally
            {
                // Clears the download before Close or DrawStep so the closing handler and Navigate
                // stop blocking.
                download.Dispose();
                download = null;
                if (closing) Close();
                else
                {
                    // The redraw rebuilds step 0 around the newly saved model, and any message is
                    // set afterwards because ClearBody empties the status.
                    DrawStep();
                    if (result != null)
                    {
                        // ModelStep hides the status, so it is shown again for the message.
                        status.Visible = true;
                        status.Text = result;
                    }
                }
            }
        }
    }
}
