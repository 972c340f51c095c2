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
        public void WelcomeOffersNoRevokedModel() {
            using (SpeechEngine engine = new SpeechEngine(Path.Combine(Root, "models"))) {
                CatalogModel revoked = engine.EnumerateCatalog()[1], kept = engine.EnumerateCatalog()[2];
                engine.Store.Catalog.revocations.Add(new Revocation { id = revoked.id, revision = revoked.revision, reason = "test" });
                using (WelcomeWindow welcome = new WelcomeWindow(engine, delegate { }, true)) {
                    Func<CatalogModel, string> tile = m => ModelPresentation.Name(m) + " · " + ModelPresentation.Bytes(m.DiskBytes);
                    Assert.Contains(tile(kept), All(welcome).Select(c => c.Text));
                    Assert.DoesNotContain(tile(revoked), All(welcome).Select(c => c.Text));
                }
            }
        }

        [Fact]
        public void DiagnosticModesWriteHelpAndRefuseUnknownArguments() {
            // Program.Main as the command line reaches it.
            Func<string[], int> main = args => (int)typeof(AppWindow).Assembly.EntryPoint.Invoke(null, new object[] { args });
            Assert.Equal(2, main(new[] { "--bogus" }));
            string help = Path.Combine(Root, "help");
            Assert.Equal(0, main(new[] { "--dump-help", help }));
            Assert.Equal(L10n.Languages.Select(l => "HELP." + l + ".md"), Directory.GetFiles(help).Select(Path.GetFileName).OrderBy(f => Array.IndexOf(L10n.Languages, f.Split('.')[1])));
        }

        [Fact]
        public void RecordingKeyHoldStartsReleaseStopsAndEscapeCancels() {
            RecordingKeyPolicy policy = new RecordingKeyPolicy { Choice = RecordingKey.RightAlt };
            policy.Feed(165, true, false, 0, false, false);
            Assert.Equal(KeyAction.Press, policy.Tick(200));
            Assert.Equal(KeyAction.Release, policy.Feed(165, false, false, 250, false, false));
            policy.Active = true;
            Assert.Equal(KeyAction.Cancel, policy.Feed(27, true, false, 300, false, false));
            Assert.True(policy.Swallow);
            // Synthetic input, such as the Ctrl+V the program sends itself, changes nothing.
            Assert.Equal(KeyAction.None, policy.Feed(165, false, true, 400, false, false));
        }

        [Fact]
        public void LateResultOfACancelledSessionCannotBeInserted() {
            SessionStateMachine machine = new SessionStateMachine();
            long id = machine.Begin();
            Assert.True(machine.Move(id, SessionState.Recording, SessionState.Finalizing));
            machine.Cancel();
            Assert.False(machine.Move(id, SessionState.Finalizing, SessionState.Inserting));
        }

        sealed class Board : IClipboardStore {
            public object Value = "old"; public uint Number = 1;
            public uint Sequence { get { return Number; } }
            public object Capture() { return Value; }
            public void Write(string text) { Value = text; Number++; }
            public void Restore(object value) { Value = value; Number++; }
        }

        [Fact]
        public void ClipboardIsRestoredUnlessSomeoneElseWroteMeanwhile() {
            Board board = new Board(); bool attempted;
            Assert.True(ClipboardTransfer.Run(board, "text", () => true, delegate { Assert.Equal("text", board.Value); }, delegate { }, out attempted));
            Assert.Equal("old", board.Value);
            ClipboardTransfer.Run(board, "text", () => true, delegate { board.Value = "newer"; board.Number++; }, delegate { }, out attempted);
            Assert.Equal("newer", board.Value);
        }

        [Fact]
        public void ImprovementOffersOnlyAnAccurateModelCoveringTheLanguages() {
            CatalogModel[] models = Catalog.Builtin().models;
            HardwareProfile profile = WelcomeWindow.SampleHardware();
            CatalogModel better = HardwareAdvisor.Improvement(models.First(m => m.id == "gigaam-v2-int8"), models, profile);
            Assert.True(better.categories.Contains("accuracy") && better.languages.Contains("ru"));
            Assert.Null(HardwareAdvisor.Improvement(models[0], models.Where(m => m.languages.Length == 1).ToArray(), profile));
        }
    }
}
