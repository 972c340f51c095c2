/*
 * A small window without a taskbar button, placed at the bottom-right of the primary screen's
 * working area, that offers a more accurate model. It shows the model's size, friendly name and a
 * note. One button closes the window and invokes the caller's choose callback. The other records
 * the decline in Preferences, saves and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MixSpeech;

namespace MixVoice;

sealed class ImprovementWindow : AppWindow
{
    internal ImprovementWindow(CatalogModel model, Action choose)
    {
        Text = L10n.T("Улучшить распознавание…"); ClientSize = new Size(536, 336); ShowInTaskbar = false;
        // Width and Height include the window frame, so the outer edge sits 24px inside the
        // working area.
        StartPosition = FormStartPosition.Manual; var area = Screen.PrimaryScreen.WorkingArea; Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.Add(new Label { Text = string.Format(ModelPresentation.Culture, L10n.T("Есть модель точнее — {0}. Скачать?"), ModelPresentation.Bytes(model.DiskBytes)), Width = 488, Height = 56, Font = new Font(Font.FontFamily, 15, FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = ModelPresentation.Name(model) + " · " + model.displayName, Width = 488, Height = 48 });
        panel.Controls.Add(Theme.Label("Точнее на тестовых фразах; обработка может занять больше времени", 488, 52));
        // The prompt closes before the callback runs, so any window the callback opens does not
        // compete with it.
        panel.Controls.Add(Theme.Button("Выбрать модель", () => { Close(); choose(); }, true));
        panel.Controls.Add(Theme.Button("Больше не предлагать", () => { Preferences.ImprovementDeclined = true; Preferences.SaveAll(); Close(); }, false));
        Controls.Add(panel); Theme.Apply(this);
    }
}
