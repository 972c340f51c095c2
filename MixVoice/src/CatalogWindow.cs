/*
 * Shows the speech-model catalog as a filterable list and lets the user download, select, verify,
 * delete or roll back models held in the engine's store. Populate rebuilds the rows from the
 * catalog and the installed entries using the three filters, then selects a row and calls
 * Describe. Describe enables buttons and fills the details pane for that row. Every store or
 * engine action goes through Run, which runs one operation at a time on a worker thread with a
 * shared cancellation source. Run then re-populates the list, and it can close the window after a
 * deferred close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MixSpeech;

namespace MixVoice
{
    /// <summary>
    /// Holds no model state of its own: each refresh re-reads the store, so rows always reflect
    /// what is on disk at that moment.
    /// </summary>
    internal sealed class CatalogWindow : AppWindow
    {
        /// <summary>
        /// Index 0 means no category filter, so CategoryIds is one shorter and is indexed with
        /// SelectedIndex - 1; both arrays must stay in the same order.
        /// </summary>
        private static readonly string[] Categories = new[] { "Все категории", "Рекомендуемые", "Универсальные", "Глобальные", "Лёгкие", "Русский", "Английский", "Высокая точность", "Потоковые" };
        private static readonly string[] CategoryIds = new[] { "recommended", "universal", "global", "light", "russian", "english", "accuracy", "streaming" };
        /// <summary>
        /// Installed is null for a row that offers a catalog revision not yet on disk.
        /// </summary>
        private sealed class Row { internal CatalogModel Model; internal ModelInfo Installed; }

        private readonly SpeechEngine engine;
        /// <summary>
        /// Stays null until the probe finishes (unless sample data is used); Add and Describe treat
        /// null as unknown hardware.
        /// </summary>
        private HardwareProfile hardware;
        /// <summary>
        /// Set by a failed Run and cleared when the next one starts; while set, Describe labels the
        /// download button as a retry.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Row to select after each Populate when present; otherwise the first row is selected.
        /// </summary>
        private readonly string preferredId;
        private readonly MixSpeech.ModelStore store;
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None };
        private readonly ComboBox category = new PrintableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly ComboBox language = new PrintableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135 };
        private readonly ComboBox size = new PrintableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        private readonly Label details = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        private readonly Label revision = new Label { Dock = DockStyle.Bottom, Height = 24, AutoEllipsis = true, Font = new Font("Segoe UI", 8) };
        private readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(940, 0) };
        private readonly MixMeter progress = new MixMeter { Dock = DockStyle.Bottom, Height = 12, Maximum = 1000, Visible = false };
        private readonly Button download, select, verify, delete, rollback, cancel, refresh;
        /// <summary>
        /// A 1-pixel-wide image list whose image height sets the ListView row height, making room
        /// for two text lines in column 0.
        /// </summary>
        private readonly ImageList rowHeight = new ImageList();
        /// <summary>
        /// Result of ModelPresentation.Best for the current Populate, passed into each row's advice
        /// text.
        /// </summary>
        private string best;
        private readonly CheckBox keep = new MixCheckBox { Width = 360, Height = 40, Checked = true, Text = L10n.T("Сохранить файлы для докачки") };
        private readonly LinkLabel license = new LinkLabel { AutoSize = true, Text = L10n.T("Лицензия") };
        /// <summary>
        /// Exists only while Run is active; Run disposes it and sets it to null in its finally
        /// block.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellation;
        private Row Selected { get { return list.SelectedItems.Count == 0 ? null : (Row)list.SelectedItems[0].Tag; } }
        /// <summary>
        /// True while Run's operation is in flight; it blocks a second Run and disables most
        /// controls in Describe.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when a close was deferred because an operation was running; Run closes the window
        /// once it finishes.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Id of the model being downloaded, so a cancelled download can have its partial files
        /// removed; other operations leave it null.
        /// </summary>
        private string downloadId;
        public CatalogWindow(SpeechEngine engine, bool sample = false, string preferredId = null)
        {
            this.engine = engine; this.store = engine.Store; this.preferredId = preferredId;
            // The hardware probe runs on a thread pool thread after the window is shown, then the
            // list is rebuilt with real advice; IsDisposed guards against the window having closed
            // meanwhile.
            if (sample) hardware = WelcomeWindow.SampleHardware();
            else Shown += async delegate { hardware = await System.Threading.Tasks.Task.Run(() => engine.ProbeHardware()); if (!IsDisposed) Populate(); };
            Text = L10n.T("Модели");
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1088, 800);
            MinimumSize = new Size(1000, 720);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32), RowCount = 7, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Panel filters = new Panel { Height = 38, Dock = DockStyle.Fill };
            category.Left = 0;
            foreach (string label in Categories) category.Items.Add(L10n.T(label));
            category.SelectedIndex = 0;
            language.Items.Add(L10n.T("Все языки"));
            // The language filter lists every language of every catalog model once, sorted, after
            // the "all languages" entry at index 0.
            foreach (string item in store.EnumerateCatalog().SelectMany(m => m.languages).Distinct().OrderBy(x => x)) language.Items.Add(item);
            language.SelectedIndex = 0;
            size.Items.AddRange(new object[] { L10n.T("Любой размер"), L10n.T("До 500 МБ"), L10n.T("До 1 ГБ") });
            size.SelectedIndex = 0;
            category.Font = language.Font = size.Font = Font;
            // Widens each filter to its longest item before placing the next one 16 pixels to its
            // right.
            FitFilter(category); FitFilter(language); FitFilter(size);
            language.Left = category.Right + 16; size.Left = language.Right + 16;
            filters.Controls.AddRange(new Control[] { category, language, size });
            Label description = new Label { AutoSize = true, MaximumSize = new Size(960, 0), Text = L10n.T("Прогноз скорости — до скачивания. Голос остаётся на компьютере.") };
            list.Columns.Add(L10n.T("Модель"), 232); list.Columns.Add(L10n.T("На диске"), 88); list.Columns.Add(L10n.T("Статус"), 144); list.Columns.Add(L10n.T("На этом компьютере"), 544);
            rowHeight.ImageSize = new Size(1, 56);
            list.SmallImageList = rowHeight;
            // Column 3 takes the remaining width with a floor of 320; for example, a 1040-pixel
            // client area gives 1040 - 232 - 88 - 144 - 4 = 572.
            list.HandleCreated += delegate { AppWindow.DarkNative(list); ScaleRows(); }; list.FontChanged += delegate { ScaleRows(); }; list.SizeChanged += delegate { list.Columns[3].Width = Math.Max(320, list.ClientSize.Width - list.Columns[0].Width - list.Columns[1].Width - list.Columns[2].Width - 4); };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // Progress<T> is created on the UI thread, so its callback runs there. The meter uses
            // a 0..1000 scale: 250 MB of 1000 MB gives 250.
            download = ButtonFor("Скачать", delegate { Row r = Selected; if (r != null) { downloadId = r.Model.id; var reporter = new Progress<DownloadProgress>(p => { if (!IsDisposed) { progress.Value = Math.Min(1000, (int)(p.CompletedBytes * 1000L / p.TotalBytes)); status.Text = ModelPresentation.Bytes(p.CompletedBytes) + " / " + ModelPresentation.Bytes(p.TotalBytes); } }); Run(t => MixSpeech.ModelDownloader.Ensure(store, r.Model.id, t, reporter)); } });
            select = ButtonFor("Выбрать", delegate { Row r = Selected; if (r != null && r.Installed != null) Switch(r.Installed); });
            // A false result from Verify becomes an IOException, so Run reports it the same way as
            // any other failure.
            verify = ButtonFor("Проверить", delegate { Row r = Selected; if (r != null) Run(t => { if (!store.Verify(r.Installed, t)) throw new IOException("ModelHashMismatch"); }); });
            delete = ButtonFor("Удалить", delegate
            {
                Row r = Selected;
                if (r == null || r.Installed == null) return;
                // Deletion happens only after the user confirms the warning dialog.
                if (MessageBox.Show(this, L10n.T("Удалить модель из общего кэша? Она также используется MixScribe. Повторная загрузка потребует сети."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) Run(t => store.Delete(r.Installed));
            });
            rollback = ButtonFor("Откатить", delegate
            {
                // Rolls back to an installed, non-revoked entry with the same id whose revision
                // differs from the catalog revision; the first such entry wins.
                Row r = Selected; if (r == null) return; ModelInfo previous = store.EnumerateInstalled().FirstOrDefault(m => m.Id == r.Model.id && !m.Revoked && m.Revision != r.Model.revision);
                if (previous != null) Switch(previous);
            });
            cancel = ButtonFor("Отменить", delegate { if (cancellation != null) cancellation.Cancel(); });
            // Describe enables this button only when catalog updates are configured.
            refresh = ButtonFor("Обновить каталог", delegate { Run(t => store.Updates.Refresh(t)); });
            buttons.Controls.AddRange(new Control[] { download, select, verify, delete, rollback, cancel, refresh });
            FlowLayoutPanel choices = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            choices.Controls.AddRange(new Control[] { license, keep });
            // Opens the selected model's license URL through the shell.
            license.LinkClicked += delegate { Row r = Selected; if (r != null) Process.Start(new ProcessStartInfo(r.Model.licenseUrl) { UseShellExecute = true }); };
            Panel detailsPanel = new Panel { Dock = DockStyle.Fill }; detailsPanel.Controls.Add(details); detailsPanel.Controls.Add(revision);
            root.Controls.Add(filters); root.Controls.Add(description); root.Controls.Add(list); root.Controls.Add(detailsPanel); root.Controls.Add(buttons); root.Controls.Add(choices); root.Controls.Add(status);
            Controls.Add(root); Controls.Add(progress);
            Theme.Apply(this);
            // Owner drawing is switched on after the theme is applied; the handlers below paint
            // headers and cells in theme colours.
            list.OwnerDraw = true;
            list.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, Rectangle.Inflate(e.Bounds, -(int)(8 * Theme.Scale(list)), 0), Theme.Muted, TextFormatFlags.VerticalCenter);
            };
            list.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(e.Item.Selected ? Color.FromArgb(49, 54, 88) : Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
                Rectangle text = Rectangle.Inflate(e.Bounds, -(int)(8 * Theme.Scale(list)), 0);
                if (e.ColumnIndex == 0)
                {
                    CatalogModel model = ((Row)e.Item.Tag).Model;
                    // Column 0 is split into two halves: the presented name on top and the model's
                    // displayName below in a font 0.8 times the size.
                    text.Height = e.Bounds.Height / 2;
                    TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, text, Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    text.Y += text.Height;
                    using (Font small = new Font(Font.FontFamily, Font.Size * 0.8f)) TextRenderer.DrawText(e.Graphics, model.displayName, small, text, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                else TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, text, e.ColumnIndex == 3 ? e.SubItem.ForeColor : Theme.Ink, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (e.ColumnIndex == 3 ? TextFormatFlags.WordBreak : TextFormatFlags.EndEllipsis));
                // An amber frame marks the focused row only while the list itself has focus.
                if (e.Item.Focused && list.Focused) using (Pen pen = new Pen(Theme.Amber)) e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            };
            category.SelectedIndexChanged += delegate { Populate(); }; language.SelectedIndexChanged += delegate { Populate(); }; size.SelectedIndexChanged += delegate { Populate(); }; list.SelectedIndexChanged += delegate { Describe(); };
            // Closing during an operation is cancelled and turned into a cancellation request;
            // Run's finally calls Close again once busy is cleared.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { closing = true; cancellation.Cancel(); e.Cancel = true; } };
            status.Text = store.Updates.Configured ? L10n.T("Каталог проверен локально") : L10n.T("Обновление каталога ещё не настроено");
            // A recorded update error replaces the status message set on the line above.
            if (store.Updates.LastError != null) status.Text = L10n.T("Локальный каталог повреждён. Используется встроенный каталог.");
            Populate();
        }

        private static void FitFilter(ComboBox box)
        {
            // Width is the larger of the current width and the widest item text plus 44 pixels for
            // the drop-down button and padding.
            box.Width = Math.Max(box.Width, box.Items.Cast<object>().Max(x => TextRenderer.MeasureText(box.GetItemText(x), box.Font).Width) + 44);
            box.DropDownWidth = box.Width;
        }

        private void ScaleRows()
        {
            float scale = Theme.Scale(list);
            // Row height and the three fixed columns scale with the list's DPI factor; a header
            // never gets narrower than its text plus 16 scaled pixels.
            rowHeight.ImageSize = new Size(1, (int)(56 * scale));
            int[] widths = { 232, 88, 144 };
            for (int i = 0; i < widths.Length; i++) list.Columns[i].Width = Math.Max((int)(widths[i] * scale), TextRenderer.MeasureText(list.Columns[i].Text, list.Font).Width + (int)(16 * scale));
            list.Columns[3].Width = Math.Max((int)(320 * scale), list.ClientSize.Width - list.Columns[0].Width - list.Columns[1].Width - list.Columns[2].Width - 4);
        }
        private Button ButtonFor(string text, Action action) { return Theme.Button(text, action, false); }

        /// <summary>
        /// Each SelectedIndex change also fires Populate through the filter handlers. The explicit
        /// call covers the case where nothing changed. The count returned is rows, and one model
        /// can add several rows.
        /// </summary>
        internal int FilterForTest(int categoryIndex, string languageCode, int sizeIndex)
        {
            category.SelectedIndex = categoryIndex;
            language.SelectedIndex = languageCode == null ? 0 : language.Items.IndexOf(languageCode);
            size.SelectedIndex = sizeIndex;
            Populate();
            return list.Items.Count;
        }
        private void Populate()
        {
            list.Items.Clear();
            ModelInfo[] installed = store.EnumerateInstalled();
            // Revoked catalog models are left out of the choice of the best model.
            best = ModelPresentation.Best(store.EnumerateCatalog().Where(m => !store.Catalog.IsRevoked(m, null)).ToArray(), hardware, installed);
            // Walks the catalog models plus the definitions of installed models whose id is
            // missing from the catalog, keeping one definition per such id.
            foreach (CatalogModel m in store.EnumerateCatalog().Concat(installed.Where(i => !store.EnumerateCatalog().Any(c => c.id == i.Id)).Select(i => i.Definition).GroupBy(d => d.id).Select(g => g.First())))
            {
                if (category.SelectedIndex > 0 && !m.categories.Contains(CategoryIds[category.SelectedIndex - 1])) continue;
                if (language.SelectedIndex > 0 && !m.languages.Contains((string)language.SelectedItem)) continue;
                // These limits are the combo's 500 MB and 1 GB entries in binary units: 500 × 1024
                // × 1024 and 1024 × 1024 × 1024 bytes.
                if (size.SelectedIndex == 1 && m.DiskBytes > 524288000L) continue;
                if (size.SelectedIndex == 2 && m.DiskBytes > 1073741824L) continue;
                ModelInfo[] matches = installed.Where(i => i.Id == m.id).ToArray();
                // A not-installed row for the catalog revision appears unless that exact revision
                // is installed. Each installed revision then gets its own row with its own
                // definition. So an old revision on disk plus a newer catalog revision gives two
                // rows.
                if (matches.Length == 0 || !matches.Any(i => i.Revision == m.revision)) Add(m, null);
                foreach (ModelInfo i in matches) Add(i.Definition, i);
            }
            if (list.Items.Count == 0) details.Text = L10n.T("В этой категории пока нет моделей");
            else { ListViewItem item = list.Items.Cast<ListViewItem>().FirstOrDefault(x => ((Row)x.Tag).Model.id == preferredId) ?? list.Items[0]; item.Selected = true; item.Focused = true; }
            Describe();
        }

        private void Add(CatalogModel m, ModelInfo installed)
        {
            // Status precedence is revoked, then experimental (status other than "ready"), then
            // not installed, then active, then installed.
            bool active = Active(installed); string status = store.Catalog.IsRevoked(m, installed == null ? null : installed.Revision) ? L10n.T("Отозвана") : m.status != "ready" ? L10n.T("Экспериментальная") : installed == null ? L10n.T("Не установлена") : active ? L10n.T("Активна") : L10n.T("Установлена");
            ListViewItem item = new ListViewItem(new[] { ModelPresentation.Name(m), ModelPresentation.Bytes(m.DiskBytes), status, hardware == null ? L10n.T("Изучаем компьютер…") : ModelPresentation.Advice(m, HardwareAdvisor.Check(hardware, m, installed != null), best) });
            // UseItemStyleForSubItems is turned off so the advice column can keep its own colour,
            // which the owner-draw handler reads back.
            item.Tag = new Row { Model = m, Installed = installed }; item.UseItemStyleForSubItems = false;
            if (hardware != null) item.SubItems[3].ForeColor = Theme.AdviceColor(HardwareAdvisor.Check(hardware, m, installed != null).Status);
            list.Items.Add(item);
        }

        private bool Active(ModelInfo model)
        {
            // A model is active only when its id matches the saved preference.
            if (model == null || Preferences.ModelId != model.Id) return false;
            // When a revision is saved, it alone decides which installed revision is active.
            if (Preferences.ModelRevision.Length > 0) return Preferences.ModelRevision == model.Revision;
            // With no saved revision, the first non-revoked installed entry for that id counts as
            // active, matched by directory.
            ModelInfo installed = store.EnumerateInstalled().FirstOrDefault(x => x.Id == model.Id && !x.Revoked);
            return installed != null && installed.Directory == model.Directory;
        }

        private void Describe()
        {
            Row r = Selected;
            // A null selection makes ready false, so the checks that follow never read r.Installed
            // or r.Model through a null row.
            bool ready = r != null && r.Model.status == "ready" && !store.Catalog.IsRevoked(r.Model, r.Installed == null ? null : r.Installed.Revision);
            // When hardware is known, a model the advisor rates TooLarge cannot be downloaded;
            // while the probe is pending this check does not apply.
            download.Enabled = !busy && ready && r.Installed == null && (hardware == null || HardwareAdvisor.Check(hardware, r.Model, false).Status != AdviceStatus.TooLarge);
            select.Enabled = !busy && ready && r.Installed != null;
            // Button label precedence: retry after a failure, update when any revision is
            // installed, resume when a partial folder for this revision exists under the store
            // root, otherwise download.
            if (r != null) download.Text = L10n.T(failed ? "Повторить" : store.EnumerateInstalled().Any(i => i.Id == r.Model.id) ? "Обновить" : Directory.Exists(Path.Combine(store.Root, r.Model.id, ".partial-" + r.Model.revision)) ? "Продолжить загрузку" : "Скачать");
            verify.Enabled = !busy && r != null && r.Installed != null;
            // Deletion needs an installed row that is neither the preferred active model nor the
            // directory the engine has loaded.
            delete.Enabled = verify.Enabled && !Active(r.Installed) && (engine.LoadedModel == null || engine.LoadedModel.Directory != r.Installed.Directory);
            rollback.Enabled = !busy && r != null && store.EnumerateInstalled().Any(x => x.Id == r.Model.id && !x.Revoked && x.Revision != r.Model.revision);
            refresh.Enabled = !busy && store.Updates.Configured;
            cancel.Enabled = busy; keep.Enabled = !busy;
            list.Enabled = category.Enabled = language.Enabled = size.Enabled = !busy;
            ((MixButton)download).Primary = download.Enabled;
            ((MixButton)select).Primary = !download.Enabled && select.Enabled;
            // The license link works for not-installed rows too, since it only needs the catalog
            // entry.
            license.Enabled = r != null;
            // Buttons that are disabled are hidden, and cancel is shown only during an operation.
            download.Visible = download.Enabled; select.Visible = select.Enabled; delete.Visible = delete.Enabled; verify.Visible = verify.Enabled; rollback.Visible = rollback.Enabled; cancel.Visible = busy;
            if (r == null) return;
            CatalogModel m = r.Model; BenchmarkProfile profile = m.benchmarkProfiles.FirstOrDefault();
            // Lists at most 25 languages and adds an ellipsis beyond that. Benchmark times go from
            // milliseconds to seconds, and memory from MiB to bytes: for example, 512 MiB ×
            // 1,048,576 = 536,870,912 bytes.
            details.Text = ModelPresentation.Name(m) + "\r\n" + L10n.T("Языки:") + " " + m.languages.Length + " · " + string.Join(", ", m.languages.Take(25)) + (m.languages.Length > 25 ? "…" : "") + "\r\n" + ModelPresentation.Mode(m) + "\r\n" + L10n.T("Лицензия:") + " " + m.licenseId + "; " + ModelPresentation.Attribution(m) + "\r\n" + (profile == null ? L10n.T("Не измерено") : string.Format(ModelPresentation.Culture, L10n.T("На тестовом компьютере: обычно {0:0.00} с, до {1:0.00} с. Память около {2}."), profile.medianMs / 1000d, profile.maximumMs / 1000d, ModelPresentation.Bytes((long)(profile.privateWorkingSetMiB * 1.048576e6))));
            revision.Text = L10n.T("Ревизия") + ": " + (r.Installed == null ? m.revision : r.Installed.Revision);
            if (r.Installed != null && r.Installed.Revoked) status.Text = L10n.T("Ревизия отозвана. Выберите другую установленную модель.");
            // The usage check is skipped while busy, and an IOException from it just leaves the
            // usage line out.
            if (!busy && r.Installed != null) try { string[] used = store.UseCheck(r.Installed); if (used.Length > 0) details.Text += "\r\n" + L10n.T("Модель используется:") + " " + string.Join(", ", used); } catch (IOException) { }
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The image list is not a child control, so it is disposed here explicitly.
            if (disposing) rowHeight.Dispose();
        }
        private void Switch(ModelInfo model)
        {
            ModelInfo previous = engine.LoadedModel;
            // Preferences are saved only after the new model loads. If loading or saving throws,
            // the previous model is reloaded unless it has been revoked, and the exception is
            // rethrown so Run reports the failure.
            Run(t => { t.ThrowIfCancellationRequested(); try { engine.LoadModel(model); Preferences.SaveModel(model.Id, model.Revision); } catch { if (previous != null && !store.Catalog.IsRevoked(previous.Definition, previous.Revision)) engine.LoadModel(previous); throw; } });
        }
        private async void Run(Action<System.Threading.CancellationToken> operation)
        {
            // Only one operation runs at a time; a request made while busy is ignored.
            if (busy) return;
            busy = true; progress.Visible = true; progress.Value = 0;
            cancellation = new System.Threading.CancellationTokenSource();
            Describe(); status.Text = L10n.T("Загрузка и проверка модели…");
            // Calling Describe after busy is set disables the controls before the worker starts.
            bool canceled = false; failed = false;
            // After success, a loaded model whose revision is now revoked, for example after a
            // catalog refresh, is unloaded.
            try { await System.Threading.Tasks.Task.Run(delegate { operation(cancellation.Token); }); status.Text = L10n.T("Готово"); if (engine.LoadedModel != null && store.Catalog.IsRevoked(engine.LoadedModel.Definition, engine.LoadedModel.Revision)) { engine.UnloadModel(); status.Text = L10n.T("Ревизия отозвана. Выберите другую установленную модель."); } }
            catch (OperationCanceledException) { canceled = true; status.Text = L10n.T("Отменено"); }
            catch (Exception e) { failed = true; status.Text = UiErrors.Message(e); }
            finally
            {
                // Partial download files are removed only for a cancelled download when the keep
                // box is unchecked; an error while removing them replaces the status text.
                if (canceled && !keep.Checked && downloadId != null) try { store.RemovePartial(downloadId); } catch (Exception e) { status.Text = UiErrors.Message(e); }
                // The cancellation source is disposed and nulled before Populate rebuilds the list
                // from the store. A close deferred in FormClosing happens last, when busy is
                // already false.
                downloadId = null; busy = false; progress.Visible = false; cancellation.Dispose(); cancellation = null; Populate(); if (closing) Close();
            }
        }
    }
}
