/*
 * Runs push-to-talk dictation from the system tray. A keyboard hook or the tray menu starts a
 * recording: microphone samples stream into the speech engine while the model loads in the
 * background, and when recording finishes the transcript is inserted into the window that had
 * focus, or offered for copying. Work on other threads reaches the UI thread only through Post,
 * and each continuation checks its session id with SessionStateMachine so results from a cancelled
 * or replaced session are dropped. A session moves Recording → Finalizing → Inserting → Idle, and
 * Cancel or Fail can cut it short. The class also schedules optional update checks, opens modal
 * settings, welcome, catalog and improvement windows, and stops every worker before exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MixSpeech;
using Timer = System.Windows.Forms.Timer;

namespace MixVoice
{
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The model root is read once from the MIXSPEECH_MODEL_ROOT environment variable when the
        /// context is built.
        /// </summary>
        private readonly SpeechEngine engine = new SpeechEngine(Environment.GetEnvironmentVariable("MIXSPEECH_MODEL_ROOT"));
        /// <summary>
        /// Gives each session an id; Current(id) and Move(id, from, to) let late callbacks tell
        /// whether their session is still the live one.
        /// </summary>
        private readonly SessionStateMachine state = new SessionStateMachine();
        private readonly RecordingKeyHook hotkeys;
        private readonly NotifyIcon tray;
        /// <summary>
        /// Drives Tick every 30 ms: hook polling, the level meter and partial-text polls.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 30 };
        /// <summary>
        /// First fires one minute after start; its handler then raises the interval to 86400000 ms,
        /// which is 24 hours.
        /// </summary>
        private readonly Timer updateTimer = new Timer { Interval = 60000 };
        private readonly Overlay overlay = new Overlay();
        /// <summary>
        /// Hidden control used as the UI-thread target for BeginInvoke and as the window that owns
        /// the Ctrl+Shift+Space registration.
        /// </summary>
        private readonly Control dispatcher = new Control();
        private readonly Icon icon, recordingIcon, missingIcon;
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem startItem, keyItem, modeItem, cancelItem;
        private readonly ToolStripMenuItem updateItem;
        /// <summary>
        /// Non-null only while an update check is in flight, so it also keeps a second check from
        /// starting.
        /// </summary>
        private CancellationTokenSource updateCheck;
        /// <summary>
        /// True while an update window is open; recording and the other windows refuse to start
        /// meanwhile.
        /// </summary>
        private bool updating;
        /// <summary>
        /// One source per session; Cancel and exit trigger it, and Toggle disposes the previous one
        /// before creating a new one.
        /// </summary>
        private CancellationTokenSource cancellation;
        private SpeechSession session;
        private WasapiCapture capture;
        private Task loadTask, workTask;
        private Task partialTask;
        /// <summary>
        /// partialBusy allows one partial poll at a time, and partialAt spaces polls at least 300
        /// ms apart.
        /// </summary>
        private bool partialBusy;
        private int partialAt;
        /// <summary>
        /// The delivery thread of the last session; ExitThreadCore joins it.
        /// </summary>
        private Thread insertion;
        /// <summary>
        /// Focus captured when recording starts; overlay placement and text insertion both target
        /// it.
        /// </summary>
        private FocusTarget target;
        private bool toggleMode, exiting, modelReady, trialSession;
        /// <summary>
        /// Set only when delivery offers a copy instead of insertion; dismissing the overlay, the
        /// cancel key or a successful copy clears it.
        /// </summary>
        private string pendingText;
        private CatalogWindow catalogWindow;
        private WelcomeWindow welcome;
        private SettingsWindow settings;
        /// <summary>
        /// Decides whether a balloon click opens the improvement flow or settings.
        /// </summary>
        private bool improvementBalloon;
        private Stopwatch finalTime;
        private ToolStripMenuItem modelsItem;

        internal ToolStripDropDown SampleMenu { get { return menu; } }
        internal ToolStripDropDown SampleKeys { get { return keyItem.DropDown; } }

        public TrayApp(bool diagnostic)
        {
            // Reading Handle creates the window handle on the constructing UI thread. Post's
            // BeginInvoke and RegisterHotKey both need that handle to exist.
            GC.KeepAlive(dispatcher.Handle);
            icon = IconFactory.Make(IconState.Idle);
            recordingIcon = IconFactory.Make(IconState.Recording);
            missingIcon = IconFactory.Make(IconState.ModelMissing);
            startItem = new ToolStripMenuItem(L10n.T("Начать запись"), null, delegate { Toggle(false); });
            cancelItem = new ToolStripMenuItem(L10n.T("Отменить"), null, delegate { Cancel(false); }) { Enabled = false };
            // Flipping the mode saves it together with the current key choice, so both preferences
            // stay in step.
            modeItem = new ToolStripMenuItem(L10n.T("Режим: удерживать"), null, delegate
            {
                toggleMode = !toggleMode;
                hotkeys.Policy.ToggleMode = toggleMode;
                Preferences.Save(hotkeys.Policy.Choice, toggleMode);
                modeItem.Text = L10n.T(toggleMode ? "Режим: нажать-нажать" : "Режим: удерживать");
            });
            menu.Items.Add(startItem); menu.Items.Add(cancelItem); menu.Items.Add(modeItem);
            keyItem = new ToolStripMenuItem(L10n.T("Клавиша записи"));
            menu.Items.Add(keyItem);
            // Index i is cast to RecordingKey, so this order must match the enum values; SelectKey
            // and ApplyPreferences also address the dropdown items by that index.
            string[] keyNames = { "Правый Ctrl", "Правый Alt", "Ctrl+Shift+Space" };
            for (int i = 0; i < keyNames.Length; i++)
            {
                // Copied into a loop-local variable so each menu delegate captures its own key
                // rather than the shared loop counter.
                RecordingKey choice = (RecordingKey)i;
                keyItem.DropDownItems.Add(new ToolStripMenuItem(L10n.T(keyNames[i]), null, delegate { SelectKey(choice); }));
            }
            modelsItem = new ToolStripMenuItem(L10n.T("Модели…"), null, delegate { ShowCatalog(); });
            menu.Items.Add(modelsItem);
            menu.Items.Add(L10n.T("Настройки…"), null, delegate { ShowSettings(); });
            menu.Items.Add(L10n.T("Пройти настройку заново"), null, delegate { ShowWelcome(); });
            menu.Items.Add(L10n.T("Улучшить распознавание…"), null, delegate { ShowImprovement(); });
            menu.Items.Add(L10n.T("О программе"), null, delegate { using (AboutWindow a = new AboutWindow(delegate { CheckUpdate(true); })) a.ShowDialog(); });
            updateItem = new ToolStripMenuItem(L10n.T("Проверять обновления")) { CheckOnClick = true, Checked = Preferences.CheckUpdates };
            updateItem.CheckedChanged += delegate
            {
                Preferences.CheckUpdates = updateItem.Checked;
                Preferences.SaveAll();
                ConfigureUpdates();
            };
            menu.Items.Add(updateItem);
            menu.Items.Add(L10n.T("Справка"), null, delegate { HelpWindow.Open(null); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Выход"), null, delegate { RequestExit(); });
            tray = new NotifyIcon { Icon = icon, Text = "MixVoice", ContextMenuStrip = menu, Visible = true };
            overlay.CopyRequested += CopyPending;
            // Closing the overlay drops any pending copy text and deactivates the key policy
            // unless a recording is still running.
            overlay.Dismissed += delegate { pendingText = null; if (state.State != SessionState.Recording) hotkeys.Policy.Active = false; };
            tray.DoubleClick += delegate { ShowSettings(); };
            tray.BalloonTipClicked += delegate { if (improvementBalloon) ShowImprovement(); else ShowSettings(); };
            // Called from the hook's side; Post moves every action onto the UI thread before any
            // session state is touched.
            Action<KeyAction> apply = delegate(KeyAction action)
            {
                Post(delegate
                {
                    // A press always goes to Toggle, so a second press while recording finishes
                    // the session. A release finishes only when still Recording. Cancel first
                    // dismisses a pending copy prompt and cancels the session only when there is
                    // none.
                    if (action == KeyAction.Press) Toggle(true);
                    else if (action == KeyAction.Release) { if (state.State == SessionState.Recording) Finish(); }
                    else if (action == KeyAction.Cancel)
                    {
                        if (pendingText != null) { pendingText = null; overlay.Hide(); }
                        else Cancel(false);
                    }
                });
            };
            // The second argument is !diagnostic. If construction throws
            // InvalidOperationException, the hook is rebuilt with false and the user is told to
            // use the tray menu.
            try { hotkeys = new RecordingKeyHook(apply, !diagnostic); }
            catch (InvalidOperationException) { hotkeys = new RecordingKeyHook(apply, false); Balloon("Не удалось включить клавишу. Используйте меню трея"); }
            toggleMode = Preferences.ToggleMode;
            // The hook can ask for polling even when idle; this restarts the tick timer, and Tick
            // stops it again once nothing is recording and NeedsTick is false.
            hotkeys.PollRequested += delegate { Post(delegate { timer.Start(); }); };
            hotkeys.Policy.ToggleMode = toggleMode;
            modeItem.Text = L10n.T(toggleMode ? "Режим: нажать-нажать" : "Режим: удерживать");
            if (!diagnostic) SelectKey(Preferences.Key);
            timer.Tick += Tick;
            if (!diagnostic)
            {
                // A stored model counts as revoked when a revoked installed model has the same id
                // and either no revision is stored or the revisions match.
                if (engine.EnumerateModels().Any(m => m.Revoked && m.Id == Preferences.ModelId && (Preferences.ModelRevision.Length == 0 || m.Revision == Preferences.ModelRevision)))
                {
                    Balloon("Ревизия отозвана. Выберите другую установленную модель.");
                    // Posted so the catalog opens only after the constructor returns and the
                    // message loop is running.
                    Post(delegate { ShowCatalog(); });
                }
            }
            if (!diagnostic && Preferences.NeedsSetup) Post(ShowWelcome);
            UpdateTray();
            updateTimer.Tick += delegate
            {
                // Switches to the daily interval before checking, so later ticks are a day apart.
                updateTimer.Interval = 86400000;
                CheckUpdate(false);
            };
            if (!diagnostic) ConfigureUpdates();
            // Diagnostic runs leave recording, mode and key controls disabled.
            if (diagnostic) startItem.Enabled = modeItem.Enabled = keyItem.Enabled = false;
        }

        private void ConfigureUpdates()
        {
            // Keeps the menu check mark in step with the preference when settings change it from
            // elsewhere.
            updateItem.Checked = Preferences.CheckUpdates;
            if (Preferences.CheckUpdates) updateTimer.Start();
            else
            {
                updateTimer.Stop();
                // Cancelling an in-flight check makes CheckUpdate end in its
                // OperationCanceledException handler.
                if (updateCheck != null) updateCheck.Cancel();
            }
        }
        private async void CheckUpdate(bool manual)
        {
            // Skips when checks are off, when a check is already running, or while an update
            // window is open.
            if (!Preferences.CheckUpdates || updateCheck != null || updating) return;
            updateCheck = new CancellationTokenSource();
            CancellationToken token = updateCheck.Token;
            try
            {
                // Network work runs on the thread pool; a null result means there is nothing to
                // offer.
                byte[][] envelope = await Task.Run(delegate { return UpdateTransport.Check(Preferences.CheckUpdates, AppInfo.Version, token); });
                token.ThrowIfCancellationRequested();
                // Re-checks after the await, because the preference or exit may have changed
                // during the request.
                if (!Preferences.CheckUpdates || exiting || envelope == null) return;
                UpdateManifest update = UpdateManifest.Verify(envelope[0], envelope[1], AppInfo.Version);
                // An offered update is dropped without notice while a session is busy or another
                // window is open; the next daily tick checks again.
                if (Busy || settings != null || welcome != null || catalogWindow != null) return;
                updating = true;
                using (UpdateWindow window = new UpdateWindow(update, envelope, ExitThread, false)) window.ShowDialog();
            }
            catch (OperationCanceledException) { }
            catch (System.Net.WebException) { }
            catch (Exception ex)
            {
                if (!exiting)
                {
                    // A manual check reports errors in a message box. Automatic checks show a
                    // warning balloon, except for an exception whose message is exactly
                    // "UpdateRollback".
                    if (manual) MessageBox.Show(UpdateMessages.Message(ex), "MixVoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else if (ex.Message != "UpdateRollback") { improvementBalloon = false; tray.ShowBalloonTip(6000, "MixVoice", UpdateMessages.Message(ex), ToolTipIcon.Warning); }
                }
            }
            finally
            {
                // Runs on every path, so the next tick or menu click can start a fresh check.
                updating = false;
                updateCheck.Dispose();
                updateCheck = null;
            }
        }
        private void SelectKey(RecordingKey choice)
        {
            // Without an installed hook, nothing is selected and preferences stay as they are.
            if (!hotkeys.Installed)
            {
                Balloon("Не удалось включить клавишу. Используйте меню трея");
                return;
            }
            // Returns early only when the key is already chosen and its menu item is checked, so
            // the first call at startup still applies the check marks.
            if (choice == hotkeys.Policy.Choice && ((ToolStripMenuItem)keyItem.DropDownItems[(int)choice]).Checked) return;
            // Ctrl+Shift+Space uses a system hotkey registration with id 1 on the dispatcher
            // window. If registration fails, the previous key stays active and saved.
            if (choice == RecordingKey.ControlShiftSpace && !Native.RegisterHotKey(dispatcher.Handle, 1, Native.MOD_NOREPEAT | Native.MOD_CONTROL | Native.MOD_SHIFT, Native.VK_SPACE))
            {
                // Preserve the currently installed and checked key when another application owns Ctrl+Shift+Space.
                Preferences.Key = hotkeys.Policy.Choice;
                Preferences.SaveAll();
                Balloon("Ctrl+Shift+Space занята. Используйте меню трея");
                return;
            }
            // Moving to a hook-only key releases the id 1 registration so Ctrl+Shift+Space is free
            // again.
            if (choice != RecordingKey.ControlShiftSpace) Native.UnregisterHotKey(dispatcher.Handle, 1);
            hotkeys.Policy.Select(choice);
            for (int i = 0; i < keyItem.DropDownItems.Count; i++) ((ToolStripMenuItem)keyItem.DropDownItems[i]).Checked = (int)choice == i;
            Preferences.Save(choice, toggleMode);
        }
        private void ShowDownload() { ShowWelcome(); }

        private bool Busy { get { return state.State == SessionState.Recording || state.State == SessionState.Finalizing || state.State == SessionState.Inserting; } }
        /// <summary>
        /// Callback from the settings and welcome windows: re-reads preferences, reapplies the key
        /// and mode, then relabels the menu for the current language.
        /// </summary>
        private void ApplyPreferences()
        {
            updateItem.Text = L10n.T("Проверять обновления");
            ConfigureUpdates();
            toggleMode = Preferences.ToggleMode;
            hotkeys.Policy.ToggleMode = toggleMode;
            SelectKey(Preferences.Key);
            modeItem.Text = L10n.T(toggleMode ? "Режим: нажать-нажать" : "Режим: удерживать");
            startItem.Text = L10n.T("Начать запись");
            modelsItem.Text = L10n.T("Модели…");
            cancelItem.Text = L10n.T("Отменить");
            keyItem.Text = L10n.T("Клавиша записи");
            string[] keyNames = { "Правый Ctrl", "Правый Alt", "Ctrl+Shift+Space" };
            for (int i = 0; i < keyNames.Length; i++) keyItem.DropDownItems[i].Text = L10n.T(keyNames[i]);
            string[] topNames = { "Настройки…", "Пройти настройку заново", "Улучшить распознавание…", "О программе" };
            // Relies on the constructor's order: start 0, cancel 1, mode 2, key 3, models 4, then
            // settings through about at 5–8, updates 9, help 10, separator 11 and exit last.
            for (int i = 0; i < topNames.Length; i++) menu.Items[5 + i].Text = L10n.T(topNames[i]);
            menu.Items[10].Text = L10n.T("Справка");
            menu.Items[menu.Items.Count - 1].Text = L10n.T("Выход");
            UpdateTray();
        }
        /// <summary>
        /// Guard order matters: an update window blocks everything, an open welcome window takes
        /// focus instead, a busy session blocks, and an existing settings window is only activated.
        /// </summary>
        private void ShowSettings()
        {
            if (updating) return;
            if (welcome != null) { welcome.Activate(); return; }
            if (Busy) return;
            if (settings != null) { settings.Activate(); return; }
            // ShowDialog runs a nested loop; the field stays set until it returns so other entry
            // points can see the window.
            using (settings = new SettingsWindow(engine, delegate { ShowCatalog(); }, ApplyPreferences))
                settings.ShowDialog();
            settings = null; UpdateTray();
        }
        private void ShowWelcome()
        {
            if (updating) return;
            if (settings != null) { settings.Activate(); return; }
            if (Busy) return;
            if (welcome != null) { welcome.Activate(); return; }
            using (welcome = new WelcomeWindow(engine, ApplyPreferences))
            {
                // Closing the welcome window during its trial recording cancels that session.
                welcome.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (Busy) Cancel(false); };
                welcome.Finished += delegate { Balloon("MixVoice готов. Держите выбранную клавишу и говорите"); };
                welcome.ShowDialog();
            }
            welcome = null; UpdateTray();
        }
        private void UpdateTray()
        {
            // Recording icon first, then the missing-model icon when the engine lists no models at
            // all (revoked ones still count), otherwise the idle icon.
            tray.Icon = state.State == SessionState.Recording ? recordingIcon : (engine.EnumerateModels().Length == 0 ? missingIcon : icon);
        }

        private void ShowCatalog() { ShowCatalog(null); }
        private void ShowCatalog(string requested)
        {
            if (updating) return;
            if (welcome != null) { welcome.Activate(); return; }
            if (Busy) return;
            if (catalogWindow != null) { catalogWindow.Activate(); return; }
            using (catalogWindow = new CatalogWindow(engine, false, requested))
                catalogWindow.ShowDialog();
            catalogWindow = null;
            // The catalog may have loaded or removed a model, so readiness is recomputed after it
            // closes.
            modelReady = engine.LoadedModel != null;
            UpdateTray();
        }
        private void RequestExit()
        {
            // Welcome, settings and catalog run nested ShowDialog loops. Exit is posted after they
            // close so that ExitThread runs once those loops have returned.
            if (welcome != null) { welcome.FormClosed += delegate { Post(ExitThread); }; welcome.Close(); return; }
            // Settings may have the catalog open on top; both are closed, and the exit is attached
            // to the settings window.
            if (settings != null) { settings.FormClosed += delegate { Post(ExitThread); }; settings.Close(); if (catalogWindow != null) catalogWindow.Close(); return; }
            if (catalogWindow != null) { catalogWindow.FormClosed += delegate { Post(ExitThread); }; catalogWindow.Close(); return; }
            ExitThread();
        }

        private void Balloon(string key) { improvementBalloon = false; tray.ShowBalloonTip(6000, "MixVoice", L10n.T(key), ToolTipIcon.Info); }
        /// <summary>
        /// Drops actions once exiting and ignores InvalidOperationException from BeginInvoke, so
        /// late worker callbacks cannot throw after teardown starts.
        /// </summary>
        private void Post(Action action) { if (!exiting && !dispatcher.IsDisposed) { try { dispatcher.BeginInvoke(action); } catch (InvalidOperationException) { } } }
        /// <summary>
        /// Anchors the overlay to the captured target window, or to the current foreground window
        /// when none was captured.
        /// </summary>
        private void Present(string key, string symbol, bool copy) { overlay.Present(key, symbol, target == null ? Native.GetForegroundWindow() : target.Window, copy); }
        /// <summary>
        /// Leaves the key policy active only while a copy prompt is shown, so the cancel key can
        /// still dismiss it.
        /// </summary>
        private void FinishStatus(string key, string symbol, bool copy) { Present(key, symbol, copy); hotkeys.Policy.Active = copy; }
        private void Toggle(bool keyboard)
        {
            if (exiting || updating || catalogWindow != null) return;
            // While the welcome window is open, recording is allowed only in its trial mode.
            if (settings != null || (welcome != null && !welcome.IsTrial)) return;
            if (state.State == SessionState.Recording) { Finish(); return; }
            if (state.State == SessionState.Finalizing || state.State == SessionState.Inserting) return;
            if (engine.EnumerateModels().Any(m => m.Revoked && m.Id == Preferences.ModelId && (Preferences.ModelRevision.Length == 0 || m.Revision == Preferences.ModelRevision)))
            {
                Balloon("Ревизия отозвана. Выберите другую установленную модель.");
                ShowCatalog();
                return;
            }
            // Revoked models are excluded before selection; the empty check comes after Select,
            // and an empty list sends the user to setup.
            ModelInfo[] installed = engine.EnumerateModels().Where(m => !m.Revoked).ToArray();
            ModelInfo selected = Preferences.Speech.Select(installed, Preferences.ModelId, Preferences.ModelRevision);
            if (installed.Length == 0) { ShowDownload(); return; }
            if (selected == null) { Balloon("Для выбранного языка нет установленной модели. Откройте настройки языка речи."); return; }
            string speechHint = Preferences.Speech.Hint;
            overlay.SpeechLanguage = speechHint;
            // Ready only if the loaded model is the selected directory and its language matches:
            // the speech hint for the whisper family, "auto" otherwise. A whisper model loaded for
            // one hint is not ready when the hint has changed.
            modelReady = engine.LoadedModel != null && engine.LoadedModel.Directory == selected.Directory && engine.LoadedLanguage == (selected.Definition.family == "whisper" ? speechHint : "auto");
            // Backdating partialAt by 300 ms lets the first partial poll fire on the first tick
            // after the model finishes loading.
            pendingText = null; partialBusy = false; partialAt = Environment.TickCount - 300;
            long id = state.Begin();
            trialSession = welcome != null && welcome.TrialFocused;
            // With the welcome window open but its trial not focused, the new session is cancelled
            // right away.
            if (welcome != null && !trialSession) { state.Cancel(); return; }
            if (cancellation != null) cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            session = engine.StartSession(token);
            // Locals are captured by the closures, so later changes to session or target cannot
            // reach this session's workers.
            SpeechSession current = session;
            target = FocusTarget.Capture();
            FocusTarget destination = target;
            hotkeys.Policy.Active = true; overlay.SetPartial(""); overlay.SessionWarning = "";
            capture = new WasapiCapture(Preferences.Microphone);
            // Samples are pushed from the capture callback until the session token is cancelled.
            capture.Data += delegate(float[] data) { if (!token.IsCancellationRequested) engine.PushAudio(current, data); };
            capture.Failed += delegate(CaptureError error) { Post(delegate { if (state.Current(id)) CaptureFailed(error); }); };
            capture.Start(); timer.Start(); UpdateTray();
            Task.Run(delegate { RecordingSounds.Play(true); });
            Present(modelReady ? "Запись" : "Загрузка модели… Запись идёт", "●", false);
            modelsItem.Enabled = false;
            startItem.Text = L10n.T("Остановить");
            keyItem.Enabled = modeItem.Enabled = false; cancelItem.Enabled = true;
            // Inspects the target window (skipped in trial mode), then loads the model, checking
            // cancellation before and after. The ready status is posted only if the same session
            // is still recording.
            loadTask = Task.Run(delegate
            {
                if (!trialSession) destination.InspectInitial();
                token.ThrowIfCancellationRequested();
                engine.LoadModel(selected, speechHint);
                token.ThrowIfCancellationRequested();
                Post(delegate { if (state.Current(id) && state.State == SessionState.Recording) { modelReady = true; Present("Запись", "●", false); } });
            });
            loadTask.ContinueWith(delegate(Task task)
            {
                // Reading Exception marks the fault as observed; the failure is reported only if
                // this session is still current.
                GC.KeepAlive(task.Exception);
                Post(delegate { if (state.Current(id)) Fail("Ошибка движка. Проверьте dist/runtime и модель"); });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        private void Tick(object sender, EventArgs e)
        {
            hotkeys.Tick();
            if (state.State == SessionState.Recording)
            {
                if (capture != null)
                {
                    overlay.SetLevel(capture.Level);
                    if (trialSession && welcome != null) welcome.SetLevel(capture.Level);
                }
                // The time-limit warning takes priority over the dropped-audio warning.
                if (session != null && session.NearLimit) overlay.SessionWarning = "Осталось меньше 10 секунд. Запись завершится на 120 секундах.";
                else if (capture != null && capture.Glitches > 0) overlay.SessionWarning = "Устройство пропустило часть звука. Проверьте результат.";
                int now = Environment.TickCount;
                // Polls only when no poll is running, at least 300 ms have passed, the load task
                // succeeded and a session exists. Int subtraction on TickCount stays correct when
                // the counter wraps.
                if (!partialBusy && now - partialAt >= 300 && loadTask != null && loadTask.Status == TaskStatus.RanToCompletion && session != null)
                {
                    partialBusy = true; partialAt = now; long id = state.Id; SpeechSession current = session;
                    partialTask = Task.Run(delegate
                    {
                        try
                        {
                            PartialResult result = engine.PollPartial(current);
                            if (result.Updated) Post(delegate { if (state.Current(id) && state.State == SessionState.Recording) overlay.SetPartial(result); });
                        }
                        catch (OperationCanceledException) { }
                        catch (SpeechException) { Post(delegate { if (state.Current(id) && state.State == SessionState.Recording) overlay.SessionWarning = "Предварительный текст недоступен. Дождитесь окончания записи."; }); }
                        finally { Post(delegate { if (state.Current(id)) partialBusy = false; }); }
                    });
                }
            }
            // The timer keeps running after recording ends only while the hook still needs ticks.
            if (state.State != SessionState.Recording && !hotkeys.Policy.NeedsTick) timer.Stop();
        }
        private void Finish()
        {
            long id = state.Id;
            // Move fails if another path has already left Recording, which makes a double finish a
            // no-op.
            if (!state.Move(id, SessionState.Recording, SessionState.Finalizing)) return;
            engine.StopPreview(session);
            if (capture != null) { capture.Stop(); capture.Dispose(); capture = null; }
            // The elapsed time is passed to the welcome window for trial results.
            finalTime = Stopwatch.StartNew();
            Task.Run(delegate { RecordingSounds.Play(false); });
            timer.Stop(); Present("Обработка…", "◌", false); startItem.Enabled = false;
            SpeechSession current = session; CancellationToken token = cancellation.Token; Task loading = loadTask; FocusTarget destination = target;
            workTask = Task.Run(delegate
            {
                try
                {
                    // Waits for the model load first; a load fault rethrows here and is reported
                    // through Fail.
                    loading.GetAwaiter().GetResult(); token.ThrowIfCancellationRequested();
                    Transcription result = engine.FinishSession(current); token.ThrowIfCancellationRequested();
                    Post(delegate { Deliver(id, token, destination, result.Text); });
                }
                catch (OperationCanceledException) { }
                catch { Post(delegate { if (state.Current(id)) Fail("Ошибка движка. Проверьте dist/runtime и модель"); }); }
                finally { current.Dispose(); }
            });
        }
        private void Deliver(long id, CancellationToken token, FocusTarget destination, string text)
        {
            // Proceeds only if the session is current, not cancelled and can move from Finalizing
            // to Inserting.
            if (!state.Current(id) || token.IsCancellationRequested || !state.Move(id, SessionState.Finalizing, SessionState.Inserting)) return;
            if (string.IsNullOrWhiteSpace(text)) { Complete(id, "Ничего не распознано", "○", false); return; }
            // Trial sessions hand the text and timing to the welcome window and never insert into
            // another application.
            if (trialSession)
            {
                if (welcome != null && welcome.IsTrial) welcome.Result(text, finalTime.Elapsed.TotalMilliseconds);
                Complete(id, "Готово", "✓", false);
                return;
            }
            // Insertion runs on its own background STA thread so the UI thread is not blocked;
            // ExitThreadCore joins it.
            insertion = new Thread(delegate ()
            {
                DeliveryResult result;
                if (Preferences.CopyOnly) { try { TextInserter.Copy(text); result = DeliveryResult.Done; } catch { result = DeliveryResult.Failed; } }
                else result = TextInserter.Insert(text, destination, token);
                // FocusChanged and Failed keep the text for a copy prompt. Only Done uses the
                // check symbol, counts a successful phrase and may suggest a better model.
                Post(delegate { if (!state.Current(id) || token.IsCancellationRequested) return; bool copy = result == DeliveryResult.FocusChanged || result == DeliveryResult.Failed; pendingText = copy ? text : null; string key = result == DeliveryResult.Done ? (Preferences.CopyOnly ? "Скопировано" : "Готово") : result == DeliveryResult.ClipboardPending ? "Текст в буфере, нажмите Ctrl+V" : result == DeliveryResult.Protected ? "Защищённое поле или повышенные права. Вставка отключена" : result == DeliveryResult.FocusChanged ? "Фокус изменился. Нажмите, чтобы скопировать" : result == DeliveryResult.Cancelled ? "Отменено" : "Вставка не выполнена. Нажмите, чтобы скопировать"; Complete(id, key, result == DeliveryResult.Done ? "✓" : "!", copy); if (result == DeliveryResult.Done) { Preferences.SuccessfulPhrases++; Preferences.SaveAll(); SuggestImprovement(); } });
            });
            insertion.IsBackground = true; insertion.SetApartmentState(ApartmentState.STA); insertion.Start();
        }
        /// <summary>
        /// Completes only from Inserting, so a session already cancelled or failed is not ended
        /// twice.
        /// </summary>
        private void Complete(long id, string key, string symbol, bool copy) { if (!state.Move(id, SessionState.Inserting, SessionState.Idle)) return; EndControls(); FinishStatus(key, symbol, copy); }
        private void EndControls()
        {
            modelsItem.Enabled = true;
            // Restores idle menu state and clears the session reference; disposal is left to
            // Finish's worker or Cancel.
            hotkeys.Policy.Active = false; overlay.SetPartial(""); startItem.Text = L10n.T("Начать запись"); startItem.Enabled = modeItem.Enabled = keyItem.Enabled = true; cancelItem.Enabled = false; session = null; timer.Stop(); UpdateTray();
        }
        private async void SuggestImprovement()
        {
            // Suggests at most once, and only after 20 successful phrases and no earlier decline.
            if (Preferences.SuccessfulPhrases < 20 || Preferences.ImprovementShown || Preferences.ImprovementDeclined) return;
            ModelInfo current = engine.EnumerateModels().FirstOrDefault(delegate(ModelInfo m) { return m.Id == Preferences.ModelId; });
            if (current == null) return;
            // Hardware probing runs off the UI thread; revoked catalog entries are excluded before
            // asking the advisor.
            HardwareProfile profile = await Task.Run(delegate { return engine.ProbeHardware(); });
            if (exiting) return;
            CatalogModel better = HardwareAdvisor.Improvement(current.Definition, engine.EnumerateCatalog().Where(delegate(CatalogModel m) { return !engine.Store.Catalog.IsRevoked(m, null); }).ToArray(), profile);
            if (better == null) return;
            Preferences.ImprovementShown = true; Preferences.SaveAll();
            // Makes a click on this balloon open ShowImprovement instead of settings.
            improvementBalloon = true;
            tray.ShowBalloonTip(8000, "MixVoice", string.Format(ModelPresentation.Culture, L10n.T("Есть модель точнее — {0}. Скачать?"), ModelPresentation.Bytes(better.DiskBytes)), ToolTipIcon.Info);
        }
        private async void ShowImprovement()
        {
            if (Busy) return;
            ModelInfo current = engine.EnumerateModels().FirstOrDefault(delegate(ModelInfo m) { return m.Id == Preferences.ModelId; });
            // With no current model, or no better model found, the catalog opens instead.
            if (current == null) { ShowCatalog(); return; }
            HardwareProfile profile = await Task.Run(delegate { return engine.ProbeHardware(); });
            // Re-checked after the await, since a session may have started or exit begun while
            // probing.
            if (exiting || Busy) return;
            CatalogModel better = HardwareAdvisor.Improvement(current.Definition, engine.EnumerateCatalog().Where(delegate(CatalogModel m) { return !engine.Store.Catalog.IsRevoked(m, null); }).ToArray(), profile);
            if (better == null) { ShowCatalog(); return; }
            Action show = delegate { ShowCatalog(better.id); };
            using (ImprovementWindow window = new ImprovementWindow(better, show))
                window.ShowDialog();
        }
        private void CaptureFailed(CaptureError error)
        {
            // Reaching the maximum during recording finishes with the audio already captured
            // instead of failing.
            if (error == CaptureError.MaximumReached && state.State == SessionState.Recording)
            {
                overlay.SessionWarning = "Достигнут предел записи. Обрабатывается принятый звук; продолжите новой записью.";
                Finish();
                return;
            }
            // Every other error ends the session through Fail with a message chosen by error kind.
            string key = error == CaptureError.MaximumReached ? "Достигнут предел 120 секунд. Повторите короткую запись" : error == CaptureError.Unsupported ? "Формат микрофона не поддерживается" : error == CaptureError.DeviceLost ? "Микрофон отключён или данные потеряны" : error == CaptureError.Permission ? "Разрешите доступ к микрофону в параметрах Windows" : error == CaptureError.NoDevice ? "Нет микрофона" : "Ошибка записи";
            Fail(key);
        }
        private void Fail(string key) { Cancel(true); FinishStatus(key, "!", false); }
        /// <summary>
        /// error selects state.Fail over state.Cancel. Cancelling the token stops audio pushes and
        /// makes workers drop their results.
        /// </summary>
        private void Cancel(bool error)
        {
            if (error) state.Fail(); else state.Cancel();
            pendingText = null;
            if (cancellation != null) cancellation.Cancel();
            if (capture != null) { capture.Dispose(); capture = null; }
            if (session != null) { session.Dispose(); session = null; }
            EndControls();
            if (!error) FinishStatus("Отменено", "×", false);
        }
        private void CopyPending()
        {
            if (pendingText == null) return;
            // On failure the text is kept and the copy prompt stays active for another try.
            try { TextInserter.Copy(pendingText); pendingText = null; FinishStatus("Скопировано", "✓", false); }
            catch { FinishStatus("Буфер обмена недоступен", "!", true); }
        }
        /// <summary>
        /// Loads the first listed model and throws SpeechException with NoModel when the engine
        /// lists none.
        /// </summary>
        internal double DiagnosticLoad()
        {
            ModelInfo[] models = engine.EnumerateModels();
            if (models.Length == 0) throw new SpeechException(ErrorCode.NoModel);
            return engine.LoadModel(models[0]);
        }
        /// <summary>
        /// Sets exiting so Post drops new work, cancels the session, then waits for the load,
        /// transcription, partial and insertion workers. Only after that are the hotkey, the token
        /// source and the engine released.
        /// </summary>
        protected override void ExitThreadCore()
        {
            updateTimer.Stop();
            if (updateCheck != null) updateCheck.Cancel();
            exiting = true;
            if (cancellation != null) cancellation.Cancel();
            if (capture != null) { capture.Dispose(); capture = null; }
            if (session != null) session.Dispose();
            // Task faults surface as AggregateException from Wait and are ignored during shutdown.
            if (loadTask != null) { try { loadTask.Wait(); } catch (AggregateException) { } }
            if (workTask != null) { try { workTask.Wait(); } catch (AggregateException) { } }
            if (partialTask != null) { try { partialTask.Wait(); } catch (AggregateException) { } }
            if (insertion != null) insertion.Join();
            Native.UnregisterHotKey(dispatcher.Handle, 1);
            if (cancellation != null) cancellation.Dispose();
            engine.Dispose();
            tray.Visible = false;
            base.ExitThreadCore();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose(); updateTimer.Dispose(); if (hotkeys != null) hotkeys.Dispose(); overlay.Dispose(); dispatcher.Dispose(); tray.Dispose(); menu.Dispose(); icon.Dispose(); recordingIcon.Dispose(); missingIcon.Dispose(); engine.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
