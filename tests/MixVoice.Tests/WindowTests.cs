using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MixSpeech;
using Xunit;

namespace MixVoice.Tests {
    // Windows are shown off screen and transparent, as SelfTest does, so their buttons can be
    // clicked; settings go to a folder of this run.
    public class WindowTests {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "mixvoice-windows-" + Guid.NewGuid().ToString("N"));
        static WindowTests() { Environment.SetEnvironmentVariable("MIXVOICE_SETTINGS_ROOT", Path.Combine(Root, "settings")); }

        static T Show<T>(T window) where T : AppWindow {
            window.PreviewOnly = true; window.ShowInTaskbar = false; window.Opacity = 0;
            window.StartPosition = FormStartPosition.Manual; window.Location = new Point(-30000, -30000);
            window.Show(); Application.DoEvents();
            return window;
        }
        static Control[] All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }

        [Fact]
        public void SettingsSaveThroughAcceptButtonStoresAndApplies() {
            using (SpeechEngine engine = new SpeechEngine(Path.Combine(Root, "models"))) {
                bool copyOnly = Preferences.CopyOnly, applied = false;
                using (SettingsWindow window = Show(new SettingsWindow(engine, delegate { }, delegate { applied = true; }, true, new SampleStartupStore(), null))) {
                    CheckBox copy = All(window).OfType<CheckBox>().Single(c => c.Text == L10n.T("Только копировать"));
                    copy.Checked = !copyOnly;
                    window.AcceptButton.PerformClick();
                    Assert.True(applied && !window.Visible);
                }
                Assert.Equal(!copyOnly, Preferences.CopyOnly);
                Assert.Contains("copy=" + (copyOnly ? "0" : "1"), File.ReadAllLines(Path.Combine(Root, "settings", "preferences.ini")));
            }
        }

        [Fact]
        public void HelpSelectsTopicsAndSwallowsF1() {
            using (HelpWindow help = new HelpWindow()) {
                help.SelectTopic(7);
                Assert.Equal(7, help.SelectedTopic);
                Assert.True(help.HelpKeyForTest());
            }
        }

        [Fact]
        public void AboutCheckButtonRunsTheCheck() {
            bool checkedNow = false;
            using (AboutWindow about = Show(new AboutWindow(delegate { checkedNow = true; }))) {
                All(about).OfType<Button>().Single(b => b.Text == L10n.T("Проверить сейчас")).PerformClick();
                Assert.True(checkedNow);
            }
        }

        [Fact]
        public void CatalogFiltersByCategoryAndSize() {
            using (SpeechEngine engine = new SpeechEngine(Path.Combine(Root, "models")))
            using (CatalogWindow catalog = new CatalogWindow(engine, true, null)) {
                CatalogModel[] models = engine.EnumerateCatalog();
                Assert.Equal(models.Length, catalog.FilterForTest(0, null, 0));
                // Index 6 is "English": the ids are the category names shifted by one.
                Assert.Equal(models.Count(m => m.categories.Contains("english")), catalog.FilterForTest(6, null, 0));
                Assert.Equal(models.Count(m => m.DiskBytes <= 524288000L), catalog.FilterForTest(0, null, 1));
            }
        }

        [Fact]
        public void WelcomeTrialEnablesNextOnlyForRecognisedText() {
            using (SpeechEngine engine = new SpeechEngine(Path.Combine(Root, "models")))
            using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true, 3)) {
                welcome.SampleEmptyTrial();
                Assert.False(welcome.CanContinue);
                welcome.Result(" ", 300);
                Assert.False(welcome.CanContinue);
                welcome.Result("проба", 300);
                Assert.True(welcome.CanContinue);
            }
        }

        [Fact]
        public void MeterClampsRawLevels() {
            // The trial meter is fed level × 5000, which passes the 1000 scale for loud speech.
            Assert.Equal(1000, new MixMeter { Value = 5000 }.Value);
            Assert.Equal(0, new MixMeter { Value = -3 }.Value);
        }

        [Fact]
        public void AdviceReasonGivesCoresAsCountAndMemoryAsBytes() {
            string original = L10n.Lang;
            try {
                L10n.Lang = "ru";
                CatalogModel model = Catalog.Builtin().models.First(m => m.benchmarkProfiles.Length > 0);
                HardwareProfile profile = WelcomeWindow.SampleHardware(); profile.LogicalCores = 1;
                ModelAdvice few = HardwareAdvisor.Check(profile, model, false);
                Assert.Equal("Медленно: ядер процессора меньше " + few.Value, Theme.AdviceReason(few));
                profile.TotalMemory = 1;
                ModelAdvice memory = HardwareAdvisor.Check(profile, model, false);
                Assert.Equal("Нужно не меньше " + ModelPresentation.Bytes(memory.Value) + " памяти", Theme.AdviceReason(memory));
            } finally { L10n.Lang = original; }
        }
    }
}
