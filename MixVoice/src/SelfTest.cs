/*
 * Runs the application's built-in self-checks and reports each as a pass or a failure. Run clears
 * the shared results list and executes named checks in a fixed order, each wrapped by Check. Run
 * then writes the list to selftest.txt in the given folder and returns 1 if any check failed,
 * otherwise 0. StartupState is a separate entry point: it keeps a sentinel file between two
 * process runs to verify the setup-pending and setup-completed states. Several checks change
 * global state such as L10n.Lang, Preferences and thread cultures, and restore it in finally
 * blocks so later checks see the original values.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Automation = System.Windows.Automation;
using MixSpeech;
namespace MixVoice {
    /// <summary>
    /// Static harness whose checks depend on one another only through the global state they save
    /// and restore, so a check that leaves state changed can affect the checks after it.
    /// </summary>
    static class SelfTest {
        /// <summary>
        /// Shared by Check and Run and cleared at the start of each Run, so selftest.txt holds only
        /// the latest run; StartupState never touches it.
        /// </summary>
        static readonly List<string> results = new List<string>();

        /// <summary>
        /// Any exception, including the one thrown by Assert, is caught and recorded as a FAIL line
        /// with only the check's name, so later checks still run but the exception detail is lost.
        /// </summary>
        static void Check(string name, Action test) {
            try { test(); results.Add("PASS " + name); } catch { results.Add("FAIL " + name); }
        }

        /// <summary>
        /// Throws an InvalidOperationException with no message; inside Check this becomes a bare
        /// FAIL line, while in StartupState it escapes to the caller.
        /// </summary>
        static void Assert(bool ok) { if (!ok) throw new InvalidOperationException(); }

        /// <summary>
        /// Its assertions are not wrapped in Check, so a failure throws out of the method instead
        /// of returning a code; every path that completes returns 0.
        /// </summary>
        internal static int StartupState(string folder) {
            Directory.CreateDirectory(folder);
            string sentinel = Path.Combine(folder, "completed.flag");
            // The sentinel persists between runs. The first run expects setup to be pending, and
            // the next run expects it to be completed. Deleting only the sentinel makes the first
            // branch's assertion throw.
            // The state at startup, before the welcome window below completes setup.
            bool pending = Preferences.NeedsSetup;
            // A second run finds the sentinel and only confirms that setup stays completed; it
            // does not open any window.
            if (File.Exists(sentinel)) {
                Assert(!Preferences.NeedsSetup);
            } else {
                Assert(Preferences.NeedsSetup);
                // The engine points at an empty-models subfolder, so the welcome window can be
                // built with no models installed.
                using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "empty-models")))
                using (WelcomeWindow window = new WelcomeWindow(engine, delegate { }, true, 4)) {
                    // After Navigate(1) the check expects NeedsSetup to be false, so this
                    // navigation is what marks setup as done here.
                    window.Navigate(1);
                    Assert(!Preferences.NeedsSetup);
                }
                // Written only after both assertions pass, so a failed first run leaves no
                // sentinel and the next run retries the pending path.
                File.WriteAllText(sentinel, "completed");
            }
            // Appends one line per run, such as "PASS portable pending" on a first portable run
            // followed by "PASS portable completed" on the next.
            File.AppendAllText(Path.Combine(folder, "startup-checks.txt"), "PASS " + (StoragePaths.Portable ? "portable" : "regular") + " " + (pending ? "pending" : "completed") + Environment.NewLine);
            return 0;
        }

        internal static int Run(string folder) {
            Directory.CreateDirectory(folder);
            // Without this clear, results from an earlier Run in the same process would be written
            // again and could turn the exit code into 1.
            results.Clear();
            // Exports the help files, then requires exactly 8 distinct topic ids from Russian.
            // Each language must give the same ids in the same order, with every body longer than
            // 150 characters and present verbatim in its HELP.<code>.md file.
            Check("help-six-languages-export-navigation-and-f1", delegate {
                // The loop sets the global language for each code, so the starting value is saved
                // here and restored in the finally block.
                string original = L10n.Lang;
                try {
                    Program.DumpHelp(Path.Combine(folder, "help"));
                    string[] ids = HelpContent.Topics("ru").Select(x => x.id).ToArray();
                    Assert(ids.Length == 8 && ids.Distinct().Count() == 8);
                    foreach (string code in L10n.Languages) {
                        L10n.Lang = code;
                        HelpTopic[] topics = HelpContent.Topics(code);
                        Assert(topics.Select(x => x.id).SequenceEqual(ids));
                        string exported = File.ReadAllText(Path.Combine(folder, "help", "HELP." + code + ".md"));
                        foreach (HelpTopic topic in topics) {
                            Assert(topic.body.Length > 150 && exported.Contains(topic.title) && exported.Contains(topic.body));
                            // Non-Russian bodies must contain no Cyrillic letter; Ё and ё are
                            // listed separately because they fall outside the А–я range.
                            if (code != "ru") Assert(!Regex.IsMatch(topic.body, "[А-Яа-яЁё]"));
                        }
                        // A window is built per language after L10n.Lang is set; selecting each of
                        // the 8 indexes must be reported back by SelectedTopic, and HelpKeyForTest
                        // must return true.
                        using (HelpWindow window = new HelpWindow()) {
                            for (int i = 0; i < 8; i++) { window.SelectTopic(i); Assert(window.SelectedTopic == i); }
                            Assert(window.HelpKeyForTest());
                        }
                    }
                } finally {
                    L10n.Lang = original;
                }
            });
            // The same hold, repeat, cancel, chord and toggle timeline is replayed for every
            // RecordingKey value, with times in milliseconds passed to Feed and Tick.
            Check("recording-key-hold-repeat-chords-and-escape", delegate {
                foreach (RecordingKey choice in Enum.GetValues(typeof(RecordingKey))) {
                    // RightAlt maps to key 165 and RightControl to 163; every other choice uses
                    // key 32.
                    int key = choice == RecordingKey.RightAlt ? 165 : choice == RecordingKey.RightControl ? 163 : 32;
                    RecordingKeyPolicy p = new RecordingKeyPolicy { Choice = choice };
                    // A down event with the third argument true at time 0 gives no action, and
                    // Tick(250) still gives none, so it never starts a hold.
                    Assert(p.Feed(key, true, true, 0, true, false) == KeyAction.None && p.Tick(250) == KeyAction.None);
                    Assert(p.Feed(key, true, false, 0, true, false) == KeyAction.None);
                    // With the down event at 0, Tick(199) gives None and Tick(200) gives Press, so
                    // Press needs at least 200 ms of hold measured from the down time.
                    Assert(p.Tick(199) == KeyAction.None && p.Tick(200) == KeyAction.Press);
                    p.Active = true;
                    // While Active, a repeated down at 250 and a tick at 600 give nothing more, so
                    // Press is not sent twice during one recording.
                    Assert(p.Feed(key, true, false, 250, true, false) == KeyAction.None && p.Tick(600) == KeyAction.None);
                    // Key 27 while recording is active yields Cancel and sets Swallow.
                    Assert(p.Feed(27, true, false, 620, true, false) == KeyAction.Cancel && p.Swallow);
                    p.Active = false;
                    // After Active is cleared, later down and up events for key 27 still give None
                    // and keep Swallow set.
                    Assert(p.Feed(27, true, false, 650, true, false) == KeyAction.None && p.Swallow);
                    Assert(p.Feed(27, false, false, 660, true, false) == KeyAction.None && p.Swallow);
                    Assert(p.Feed(key, false, false, 700, true, false) == KeyAction.None);
                    // Swallow ends only after the recording key is released at 700, so a key 27
                    // event at 710 is no longer swallowed.
                    Assert(p.Feed(27, true, false, 710, true, false) == KeyAction.None && !p.Swallow);
                    p.Feed(key, true, false, 800, true, false);
                    // Key 67 goes down 50 ms into the hold, and the next line expects no Press at
                    // 1100 and no Release at 1200: a second key pressed during the hold cancels
                    // it.
                    p.Feed(67, true, false, 850, false, false);
                    Assert(p.Tick(1100) == KeyAction.None && p.Feed(key, false, false, 1200, false, false) == KeyAction.None);
                    // A clean hold goes down at 1300, gets Press at 1500 after the 200 ms
                    // threshold, and gets Release when the key comes up at 1600.
                    p.Feed(key, true, false, 1300, true, false);
                    Assert(p.Tick(1500) == KeyAction.Press);
                    Assert(p.Feed(key, false, false, 1600, true, false) == KeyAction.Release);
                    // In toggle mode the key-up at 2000 returns None so recording continues, and
                    // the next hold from 2100 gives Press again at 2300.
                    p.ToggleMode = true;
                    p.Feed(key, true, false, 1700, true, false);
                    Assert(p.Tick(1900) == KeyAction.Press && p.Feed(key, false, false, 2000, true, false) == KeyAction.None);
                    p.Feed(key, true, false, 2100, true, false);
                    Assert(p.Tick(2300) == KeyAction.Press);
                }
                RecordingKeyPolicy withModifier = new RecordingKeyPolicy { Choice = RecordingKey.RightAlt };
                // With the other-modifier flag set, holding RightAlt never produces Press.
                withModifier.Feed(165, true, false, 0, false, true);
                // Even 500 ms after the down event, Tick reports None.
                Assert(withModifier.Tick(500) == KeyAction.None);
                // Uses the default Choice; a 100 ms tap of key 163 gives no action on release and
                // none from a later tick.
                RecordingKeyPolicy shortTap = new RecordingKeyPolicy();
                shortTap.Feed(163, true, false, 0, false, false);
                Assert(shortTap.Feed(163, false, false, 100, false, false) == KeyAction.None && shortTap.Tick(500) == KeyAction.None);
            });
            // Each pair fixes one behavior. Leading fillers in either language are dropped and the
            // first letter is capitalized. Spelled-out numbers and ordinal years become digits,
            // for example "две тысячи двадцать шестой год" becomes "2026 год". Existing digits,
            // dates, decimals and hyphenated terms stay as they are.
            Check("text-postprocessor-ru-en-mixed-and-existing-digits", delegate {
                Assert(TextPostprocessor.Process("эээ проверь pull request в GitHub.") == "Проверь pull request в GitHub.");
                Assert(TextPostprocessor.Process("ммм двадцать пять файлов и 42 папки.") == "25 файлов и 42 папки.");
                Assert(TextPostprocessor.Process("две тысячи двадцать шестой год") == "2026 год");
                Assert(TextPostprocessor.Process("тысяча девятьсот девяносто девятый год") == "1999 год");
                Assert(TextPostprocessor.Process("две тысячи тридцатый год") == "2030 год");
                Assert(TextPostprocessor.Process("uh send twenty five files to GitHub.") == "Send 25 files to GitHub.");
                Assert(TextPostprocessor.Process("um one hundred twenty five files.") == "125 files.");
                Assert(TextPostprocessor.Process("сумма двадцать пять, версия docker-compose и pull-request.") == "Сумма 25, версия docker-compose и pull-request.");
                // Words that start like fillers, such as "umbrella" and "human", survive, and a
                // lone "one" in "one by one" is not turned into a digit.
                Assert(TextPostprocessor.Process("one by one; human, umbrella, сумма.") == "One by one; human, umbrella, сумма.");
                // Input made only of fillers turns into an empty string.
                Assert(TextPostprocessor.Process("э-э ммм uh um") == "");
                Assert(TextPostprocessor.Process("на 25.11.2026 — 3.14, C# и UTF-8.") == "На 25.11.2026 — 3.14, C# и UTF-8.");
            });
            Check("speech-gate-room-noise-and-buffered-overlap", delegate {
                // Seed 21 makes the noise reproducible: one second at 16000 samples with peaks of
                // 0.00275, which the gate must reject.
                Random rnd = new Random(21); float[] noise = new float[16000];
                for (int i = 0; i < noise.Length; i++) noise[i] = (float)((rnd.NextDouble() * 2 - 1) * 0.00275);
                Assert(!SpeechGate.HasSpeech(noise));
                Assert(!SpeechGate.HasSpeech(new float[16000 * 5]));
                // The same buffer is refilled with a 440 Hz sine of amplitude 0.04, which the gate
                // must accept.
                for (int i = 0; i < noise.Length; i++) noise[i] = (float)(0.04 * Math.Sin(i * 2 * Math.PI * 440.0 / 16000.0));
                Assert(SpeechGate.HasSpeech(noise));
                BufferedTranscript b = new BufferedTranscript();
                // Append removes the overlap between chunks: "Open the pull request" plus "pull
                // request in GitHub." keeps "pull request" only once.
                Assert(b.Append("Open the pull request") == "Open the pull request");
                Assert(b.Append("pull request in GitHub.") == "Open the pull request in GitHub.");
                Assert(b.Append("in GitHub. Check status.") == "Open the pull request in GitHub. Check status.");
                b.Clear();
                b.Update("Open a pull", 0, 3);
                // Both updates carry the same first integer, 0, and the later text replaces the
                // earlier "Open a pull" instead of being appended.
                Assert(b.Update("Open the pull request in GitHub.", 0, 6) == "Open the pull request in GitHub.");
                Assert(b.Update("request in GitHub. Check status.", 3, 9) == "Open the pull request in GitHub. Check status.");
                // After the merge, the stable part is a prefix of Text and some unstable tail
                // remains.
                Assert(b.Text.StartsWith(b.StableText) && b.UnstableText.Length > 0);
                b.Clear();
                // The new chunk overlaps on the run of words "folder and check the new", which is
                // merged rather than repeated.
                b.Update("Open the blue folder and check the new", 0, 6);
                Assert(b.Update("folder and check the new documents tomorrow", 3, 7) == "Open the blue folder and check the new documents tomorrow");
                Assert(b.Update("folder and check the new documents tomorrow morning", 3, 8) == "Open the blue folder and check the new documents tomorrow morning");
                b.Clear();
                b.Update("Please read the first page then close the book", 0, 6);
                // The chunk begins mid-word ("ead") and the next one starts with a capital "Read";
                // the merge still keeps the single "Please read".
                Assert(b.Update("ead the first page then close the book", 3, 7) == "Please read the first page then close the book");
                Assert(b.Update("Read the first page then close the book again", 3, 8) == "Please read the first page then close the book again");
                // A chunk that drops leading words already present adds nothing new.
                Assert(b.Update("the first page then close the book again", 3, 9) == "Please read the first page then close the book again");
                // On an engine with an empty model cache, one second of silence pushed into a
                // session gives no partial update.
                using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "empty-model-cache")))
                using (SpeechSession session = engine.StartSession(CancellationToken.None)) {
                    engine.PushAudio(session, new float[16000]);
                    Assert(!engine.PollPartial(session).Updated);
                }
            });
            // Every non-Russian language must translate all three Russian mode labels to text that
            // differs from the key.
            Check("recognition-mode-labels-in-all-six-languages", delegate {
                foreach (string code in L10n.Languages)
                    foreach (string label in new[] { "Текст во время речи", "Текст во время речи (по частям)", "Только после окончания" })
                        Assert(code == "ru" || L10n.T(code, label) != label);
                CatalogModel[] models = Catalog.Builtin().models;
                // ModeFor maps the zipformer model to Streaming and the large whisper model to
                // BlockPartial.
                Assert(SpeechEngine.ModeFor(models.First(m => m.id == "zipformer-en-int8")) == RecognitionMode.Streaming);
                Assert(SpeechEngine.ModeFor(models.First(m => m.id == "whisper-large-v3-int8")) == RecognitionMode.BlockPartial);
            });
            Check("catalog-schema-paths-and-cancelled-download", delegate {
                // The built-in catalog must hold exactly 12 models; the filter counts in the next
                // check depend on this content.
                Assert(Catalog.Builtin().models.Length == 12);
                // Each path must make Relative throw IOException. The list covers parent
                // traversal, rooted and drive paths, a backslash separator, the reserved device
                // names CON and LPT1, a colon stream suffix and a trailing dot.
                foreach (string hostile in new[] { "../escape", "/absolute", "C:/escape", "model/../escape", "model\\escape", "CON.onnx", "x:stream", "x.", "LPT1.txt" }) {
                    bool rejected = false;
                    try { ModelPaths.Relative(hostile); } catch (IOException) { rejected = true; }
                    Assert(rejected);
                }
                // A 200 response means starting again from 0 even with 1024 bytes on hand. A 206
                // response whose Content-Range starts at the 1024 bytes held resumes at 1024.
                Assert(ModelDownloader.ResumeOffset(200, null, 1024) == 0 && ModelDownloader.ResumeOffset(206, "bytes 1024-2047/2048", 1024) == 1024);
                // With the token cancelled before the call, Install must throw
                // OperationCanceledException and leave no target directory behind.
                using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                    cancel.Cancel();
                    bool cancelled = false;
                    try { ModelDownloader.Install(Path.Combine(folder, "cancelled-download"), null, cancel.Token); }
                    catch (OperationCanceledException) { cancelled = true; }
                    Assert(cancelled && !Directory.Exists(Path.Combine(folder, "cancelled-download")));
                }
            });
            Check("catalog-window-category-language-and-size-filters", delegate {
                using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "empty-model-cache")))
                using (CatalogWindow window = new CatalogWindow(engine, false, null)) {
                    // Zero, null and zero as arguments give all 12 models; the other counts fix
                    // the catalog's tagging, so adding or retagging a model changes them.
                    Assert(window.FilterForTest(0, null, 0) == 12);
                    Assert(window.FilterForTest(1, null, 0) == 1);
                    Assert(window.FilterForTest(3, null, 0) == 5);
                    Assert(window.FilterForTest(4, null, 0) == 3);
                    Assert(window.FilterForTest(8, null, 0) == 1);
                    Assert(window.FilterForTest(0, "en", 0) == 9 && window.FilterForTest(0, "ru", 1) == 6);
                }
            });
            // Begin returns a session number that grows with each call. Move succeeds only for the
            // current session, and only when the state equals the expected source state.
            Check("session-state-and-late-result", delegate {
                SessionStateMachine machine = new SessionStateMachine();
                // Jumping from Recording straight to Inserting is rejected; the path has to pass
                // through Finalizing.
                long s1 = machine.Begin(); Assert(!machine.Move(s1, SessionState.Recording, SessionState.Inserting));
                Assert(machine.Move(s1, SessionState.Recording, SessionState.Finalizing));
                // After Cancel, the late move of s1 from Finalizing is rejected.
                machine.Cancel(); Assert(!machine.Move(s1, SessionState.Finalizing, SessionState.Inserting));
                // A new Begin makes s1 stale, so its moves fail even from the correct state.
                long s2 = machine.Begin(); Assert(s2 > s1 && !machine.Current(s1) && !machine.Move(s1, SessionState.Recording, SessionState.Finalizing));
                // The last move repeats Inserting to Idle and fails because the state is already
                // Idle.
                Assert(machine.Move(s2, SessionState.Recording, SessionState.Finalizing) && machine.Move(s2, SessionState.Finalizing, SessionState.Inserting) && machine.Move(s2, SessionState.Inserting, SessionState.Idle) && !machine.Move(s2, SessionState.Inserting, SessionState.Idle));
                long s3 = machine.Begin(); machine.Move(s3, SessionState.Recording, SessionState.Finalizing); machine.Move(s3, SessionState.Finalizing, SessionState.Inserting);
                // Cancelling during Inserting blocks the late result from moving the session to
                // Idle.
                machine.Cancel(); Assert(!machine.Move(s3, SessionState.Inserting, SessionState.Idle));
                machine.Begin(); machine.Fail(); Assert(machine.State == SessionState.Error);
                machine.Begin(); machine.Cancel(); Assert(machine.State == SessionState.Cancelled);
            });
            Check("pcm-bound-and-clear", delegate {
                // With a capacity of 3 samples, adding 2 and then 2 more exceeds the limit: the
                // second add throws LimitExceeded and the count stays at 2, so nothing from the
                // rejected batch is kept.
                PcmBuffer pcm = new PcmBuffer(3); pcm.Add(new[] { 0.1f, 0.2f });
                bool rejected = false; try { pcm.Add(new[] { 0.3f, 0.4f }); } catch (SpeechException e) { rejected = e.Code == ErrorCode.LimitExceeded; }
                Assert(rejected && pcm.Count == 2); pcm.Clear(); Assert(pcm.Count == 0);
                pcm.Add(new[] { 0.1f, 0.2f, 0.3f }); Assert(pcm.Count == 3);
                // A NaN sample is rejected with InvalidAudio and the count stays at 0.
                pcm.Clear(); rejected = false; try { pcm.Add(new[] { float.NaN }); } catch (SpeechException e) { rejected = e.Code == ErrorCode.InvalidAudio; }
                Assert(rejected && pcm.Count == 0);
            });
            Check("resampling-packet-continuity-and-alias-rejection", delegate {
                // For each input rate, one second of a 440 Hz sine at amplitude 0.5 is resampled
                // once as a whole and once in 137-sample packets, then flushed with an empty final
                // call.
                foreach (int rate in new[] { 16000, 44100, 48000 }) {
                    float[] source = new float[rate];
                    for (int i = 0; i < rate; i++) source[i] = (float)(0.5 * Math.Sin(i * 2 * Math.PI * 440 / rate));
                    MonoResampler once = new MonoResampler(rate);
                    float[] wholeFile = once.Process(source, true);
                    MonoResampler packets = new MonoResampler(rate);
                    List<float> chunked = new List<float>();
                    for (int i = 0; i < source.Length; i += 137) chunked.AddRange(packets.Process(source.Skip(i).Take(137).ToArray(), false));
                    chunked.AddRange(packets.Process(new float[0], true));
                    // The output must hold 16000 ± 1 samples, and the packet path must give the
                    // same length and samples within 0.00001 of the whole-file path.
                    Assert(Math.Abs(wholeFile.Length - 16000) <= 1 && wholeFile.Length == chunked.Count);
                    Assert(wholeFile.Zip(chunked, (a, b) => Math.Abs(a - b)).Max() < 0.00001);
                    // The first 100 samples are skipped and 15800 taken to keep the edges out. A
                    // sine of amplitude 0.5 has an RMS of 0.5/√2 ≈ 0.35355.
                    double rms = Math.Sqrt(wholeFile.Skip(100).Take(15800).Select(x => (double)x * x).Average());
                    Assert(Math.Abs(rms - 0.35355) < 0.01);
                }
                float[] highTone = new float[48000];
                // A 12 kHz tone is above the 8 kHz limit of 16 kHz output, so a mean square below
                // 0.0001 shows it was filtered out instead of folding back as an alias.
                for (int i = 0; i < highTone.Length; i++) highTone[i] = (float)Math.Sin(i * 2 * Math.PI * 12000.0 / 48000.0);
                float[] highResampled = new MonoResampler(48000).Process(highTone, true);
                Assert(highResampled.Skip(100).Take(15800).Select(x => (double)x * x).Average() < 0.0001);
            });
            Check("clipboard-all-formats-and-sequence", delegate {
                FakeClipboard clipboard = new FakeClipboard();
                object original = clipboard.Value;
                bool attempted;
                // With the third argument returning true and no-op delegates, Run returns true,
                // sets attempted, and puts back the exact object it captured.
                Assert(ClipboardTransfer.Run(clipboard, "synthetic", () => true, delegate { }, delegate { }, out attempted));
                Assert(attempted && ReferenceEquals(original, clipboard.Value));
                object fresh = new object(); bool ignored;
                // The fourth delegate replaces the clipboard and bumps its sequence, so Run keeps
                // that newer value instead of restoring the snapshot.
                ClipboardTransfer.Run(clipboard, "synthetic", () => true, delegate { clipboard.Value = fresh; clipboard.Number++; }, delegate { }, out ignored);
                Assert(ReferenceEquals(fresh, clipboard.Value));
                original = clipboard.Value;
                // When the third argument returns false, Run returns false, reports no attempt,
                // never calls the throwing fourth delegate, and leaves the clipboard as it was.
                Assert(!ClipboardTransfer.Run(clipboard, "synthetic", () => false, delegate { throw new Exception(); }, delegate { }, out attempted) && !attempted && ReferenceEquals(original, clipboard.Value));
                clipboard.ChangeDuringCapture = true;
                // The sequence number moves during Capture, so the snapshot cannot be trusted. Run
                // reports failure and never attempts the paste.
                Assert(!ClipboardTransfer.Run(clipboard, "synthetic", () => true, delegate { throw new Exception(); }, delegate { }, out attempted) && !attempted);
            });
            // Uses an engine with an empty model cache, so EnumerateModels returns an empty array.
            Check("core-session-cancel-and-explicit-unsupported", delegate {
                using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "empty-model-cache"))) {
                    Assert(engine.EnumerateModels().Length == 0);
                    SpeechSession session = engine.StartSession(CancellationToken.None);
                    engine.PushAudio(session, new short[] { 1, 2 });
                    engine.CancelSession(session);
                    bool cancelled = false;
                    // After CancelSession, finishing the same session throws
                    // OperationCanceledException instead of returning a result.
                    try { engine.FinishSession(session, null); } catch (OperationCanceledException) { cancelled = true; }
                    Assert(cancelled);
                    // These calls return the explicit not-supported code rather than throwing.
                    Assert(engine.TranscribeFile("unused", CancellationToken.None, null).Code == ErrorCode.NotImplementedInThisVersion);
                    Assert(engine.ProbeHardware().LogicalCores > 0 && engine.RunBenchmark(CancellationToken.None).Code == ErrorCode.NotImplementedInThisVersion);
                }
            });
            Check("six-languages-complete-placeholders-and-fallback", delegate {
                // The language codes and their order are fixed; Russian comes first because the
                // keys themselves are Russian text.
                Assert(L10n.Languages.SequenceEqual(new[] { "ru", "en", "de", "fr", "es", "it" }));
                foreach (string code in L10n.Languages.Where(x => x != "ru")) {
                    Dictionary<string, string> map = L10n.Translations(code);
                    // Each translation map must have as many entries as the English map, with no
                    // blank values.
                    Assert(map.Count == L10n.En.Count);
                    foreach (KeyValuePair<string, string> pair in L10n.En) {
                        Assert(map.ContainsKey(pair.Key) && !string.IsNullOrWhiteSpace(map[pair.Key]));
                        // A translation must keep the same placeholder set as its Russian key,
                        // compared through the sorted string that Placeholders builds.
                        Assert(Placeholders(pair.Key) == Placeholders(map[pair.Key]));
                        Assert(L10n.T(code, pair.Key) == map[pair.Key]);
                        // Formatting with 20 boxed 1.25 values must not throw, so any format index
                        // up to 19 and every numeric format string in a translation must be valid.
                        string.Format(CultureInfo.InvariantCulture, map[pair.Key], Enumerable.Repeat<object>(1.25, 20).ToArray());
                        // Russian returns the key itself, and an unknown language code falls back
                        // to the English value.
                        Assert(L10n.T("ru", pair.Key) == pair.Key && L10n.T("unknown", pair.Key) == pair.Value);
                    }
                }
                // Region variants map to their base language regardless of case; unsupported or
                // null codes resolve to English.
                Assert(L10n.Resolve("fr-CA") == "fr" && L10n.Resolve("DE-de") == "de" && L10n.Resolve("pt-BR") == "en" && L10n.Resolve(null) == "en");
                Assert(L10n.T("fr", "missing-key") == "missing-key");
                Dictionary<string, string> french = L10n.Translations("fr"); string original = french["Настройки"];
                // Translations returns the live dictionary, so removing or blanking an entry
                // changes what T returns: both cases fall back to English. The finally block puts
                // the French value back.
                try { french.Remove("Настройки"); Assert(L10n.T("fr", "Настройки") == L10n.En["Настройки"]); french["Настройки"] = " "; Assert(L10n.T("fr", "Настройки") == L10n.En["Настройки"]); }
                finally { french["Настройки"] = original; }
            });
            // Scans the UI source files for strings that bypass localization. A string containing
            // Cyrillic must be an English-map key, except "Русский" inside L10n.cs. Literals
            // assigned to Text or AccessibleName, or passed to DrawString, menu items or
            // Items.Add, may only be empty or the product name.
            Check("ui-source-strings-use-localization", delegate {
                string source = SourceRoot();
                string uiRoot = Path.Combine(source, "MixVoice");
                // Without a source tree next to the binaries this check returns early and is
                // recorded as PASS.
                if (!Directory.Exists(uiRoot)) return;
                foreach (string file in Directory.GetFiles(uiRoot, "*.cs").Where(x => !x.EndsWith("SelfTest.cs"))) {
                    string text = File.ReadAllText(file);
                    foreach (Match match in Regex.Matches(text, "\\\"([^\\\"\\r\\n]*[А-Яа-яЁё][^\\\"\\r\\n]*)\\\"")) Assert(L10n.En.ContainsKey(match.Groups[1].Value) || (file.EndsWith("L10n.cs") && match.Groups[1].Value == "Русский"));
                    foreach (Match match in Regex.Matches(text, "(?:\\b(?:Text|AccessibleName)\\s*=|Theme\\.Text\\(|DrawString\\(|new ToolStripMenuItem\\(|\\.Items\\.Add\\()\\s*\"([^\"]*)\"")) Assert(match.Groups[1].Value == "" || match.Groups[1].Value == "MixVoice" || match.Groups[1].Value == "MixVoice · ");
                    // Literals passed to Theme.Label, Button or Link may also be English-map keys,
                    // since those helpers receive key text.
                    foreach (Match match in Regex.Matches(text, "Theme\\.(?:Label|Button|Link)\\(\\s*\"([^\"]*)\"")) Assert(match.Groups[1].Value == "" || match.Groups[1].Value == "MixVoice" || L10n.En.ContainsKey(match.Groups[1].Value));
                }
            });
            Check("language-preference-save-apply-and-culture", delegate {
                // The preference, the language and both thread cultures are saved here because the
                // check changes all of them; the finally block restores them and saves the
                // restored preference.
                string oldPref = Preferences.Language; string oldLang = L10n.Lang; Thread thread = Thread.CurrentThread; CultureInfo oldUi = thread.CurrentUICulture; CultureInfo oldDisplay = thread.CurrentCulture;
                try {
                    // The display culture is set to ja-JP, which uses a period, while German,
                    // French and the others expect a comma. This shows that number formatting
                    // follows L10n.Culture, not the thread culture.
                    thread.CurrentCulture = CultureInfo.GetCultureInfo("ja-JP"); thread.CurrentUICulture = CultureInfo.GetCultureInfo("it-IT");
                    // The "auto" preference follows the UI culture: it-IT gives "it", and ja-JP,
                    // which is unsupported, gives "en".
                    Preferences.Language = "auto"; Preferences.ApplyLanguage(); Assert(L10n.Lang == "it");
                    thread.CurrentUICulture = CultureInfo.GetCultureInfo("ja-JP"); Preferences.ApplyLanguage(); Assert(L10n.Lang == "en");
                    foreach (string code in L10n.Languages) {
                        Preferences.Language = L10n.Preference(code); Preferences.SaveAll(); Preferences.ApplyLanguage();
                        // Saving must write a "language=<code>" line to preferences.ini under
                        // SettingsRoot.
                        Assert(L10n.Lang == code && File.ReadAllLines(Path.Combine(StoragePaths.SettingsRoot, "preferences.ini")).Contains("language=" + code));
                        string decimalSeparator = code == "en" ? "." : ",";
                        // 1610612736 bytes is 1.5 × 1024³, so it must read "1.5" in English or
                        // "1,5" elsewhere, with the unit ГБ, Go or GB depending on the language.
                        Assert(ModelPresentation.Bytes(1610612736L).Contains("1" + decimalSeparator + "5"));
                        Assert(string.Format(L10n.Culture, L10n.T("Распознано за {0:0.0} с"), 1.5).Contains("1" + decimalSeparator + "5"));
                        Assert(ModelPresentation.Bytes(1610612736L).EndsWith(code == "ru" ? "ГБ" : code == "fr" ? "Go" : "GB"));
                    }
                    // An unrecognised code maps to the "auto" preference.
                    Assert(L10n.Preference("invalid") == "auto");
                } finally {
                    thread.CurrentCulture = oldDisplay; thread.CurrentUICulture = oldUi; Preferences.Language = oldPref; Preferences.SaveAll(); L10n.Lang = oldLang;
                }
            });
            Check("settings-language-selector-saves-and-applies", delegate {
                string oldPref = Preferences.Language; string oldLang = L10n.Lang;
                try {
                    using (SpeechEngine engine = new SpeechEngine(Path.Combine(folder, "empty-model-cache"))) {
                        foreach (string selected in L10n.Languages.Concat(new[] { "auto" })) {
                            bool applied = false;
                            // A new window is built for each choice, with the apply delegate
                            // setting a flag so the check can see that accepting the window
                            // applied the language.
                            using (SettingsWindow window = new SettingsWindow(engine, delegate { }, delegate { applied = true; }, true, new SampleStartupStore(), null)) {
                                // The window is shown transparent, off-screen and out of the
                                // taskbar, and DoEvents lets it process pending messages before
                                // its controls are inspected.
                                window.PreviewOnly = true; window.ShowInTaskbar = false; window.Opacity = 0; window.StartPosition = FormStartPosition.Manual; window.Location = new Point(-30000, -30000); window.Show(); Application.DoEvents();
                                // The combo box is looked up by its localized accessible name,
                                // which changes with each pass because the previous pass applied
                                // another language.
                                ComboBox language = Descendants(window).OfType<ComboBox>().Single(x => x.AccessibleName == L10n.T("Язык интерфейса"));
                                Assert(language.Items.Count == L10n.Languages.Length + 1);
                                // Item 0 is the auto entry, and each later item is the native name
                                // of the language at the same position in Languages.
                                for (int i = 0; i < L10n.Languages.Length; i++) Assert((string)language.Items[i + 1] == L10n.NativeName(L10n.Languages[i]));
                                // For "auto", IndexOf returns -1, so the index becomes 0 and
                                // selects the auto entry.
                                language.SelectedIndex = Array.IndexOf(L10n.Languages, selected) + 1;
                                window.AcceptButton.PerformClick();
                                Assert(applied && Preferences.Language == selected && L10n.Lang == L10n.Resolve(selected == "auto" ? Thread.CurrentThread.CurrentUICulture.Name : selected));
                            }
                        }
                    }
                } finally { Preferences.Language = oldPref; Preferences.SaveAll(); L10n.Lang = oldLang; }
            });
            Check("no-content-log-and-core-ui-dependency", delegate {
                // The speech engine's assembly must not reference Windows Forms or the UI
                // assembly.
                Assert(!typeof(SpeechEngine).Assembly.GetReferencedAssemblies().Any(a => a.Name == "System.Windows.Forms" || a.Name == "MixVoice"));
                string source = SourceRoot();
                if (Directory.Exists(source)) {
                    // Apart from the listed files, no source file may call File.Append or
                    // File.Write methods, Console.Write, Trace or Debug output. The exclusions are
                    // matched by file-name suffix.
                    foreach (string file in Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories).Where(x => !x.EndsWith("SelfTest.cs") && !x.EndsWith("Program.cs") && !x.EndsWith("ModelDownloader.cs") && !x.EndsWith("Preferences.cs") && !x.EndsWith("ModelStore.cs") && !x.EndsWith("CatalogUpdates.cs") && !x.EndsWith("AppUpdates.cs") && !x.EndsWith("UiProbe.cs") && !x.EndsWith("FirstRunTest.cs")))
                        Assert(!Regex.IsMatch(File.ReadAllText(file), "File\\.(Append|Write)|Console\\.(Write)|Trace\\.|Debug\\.(Write|Print)"));
                }
            });
            Check("advisor-resource-matrix-and-hard-limits", delegate {
                // Twelve combinations of memory size (4–32 GB) and logical core count (4–16) are
                // tried; free memory is set to three quarters of the total and physical cores to
                // half the logical count.
                foreach (int gb in new[] { 4, 8, 16, 32 })
                    foreach (int cpu in new[] { 4, 8, 16 }) {
                        HardwareProfile profile = WelcomeWindow.SampleHardware();
                        profile.TotalMemory = gb * 1024L * 1024 * 1024; profile.FreeMemory = profile.TotalMemory * 3 / 4; profile.LogicalCores = cpu; profile.PhysicalCores = cpu / 2;
                        foreach (CatalogModel model in Catalog.Builtin().models) {
                            ModelAdvice advice = HardwareAdvisor.Check(profile, model, false);
                            // Models without benchmark profiles are always Blocked, and every
                            // other model is never Blocked or Unsafe on these profiles.
                            Assert(model.benchmarkProfiles.Length == 0 ? advice.Status == AdviceStatus.Blocked : advice.Status != AdviceStatus.Blocked && advice.Status != AdviceStatus.Unsafe);
                            // Models whose id contains "turbo" must be rated Slow unless the
                            // profile has at least 16 GB and at least 16 logical cores.
                            if (model.id.Contains("turbo") && (gb < 16 || cpu < 16)) Assert(advice.Status == AdviceStatus.Slow);
                        }
                    }
                HardwareProfile low = WelcomeWindow.SampleHardware(); CatalogModel first = Catalog.Builtin().models[0];
                // One byte of free disk rates the first model Unsafe, and zero bytes rates it
                // Blocked.
                low.FreeDisk = 1; Assert(HardwareAdvisor.Check(low, first, false).Status == AdviceStatus.Unsafe);
                low.FreeDisk = 0; Assert(HardwareAdvisor.Check(low, first, false).Status == AdviceStatus.Blocked);
                // FreeDisk is still 0 from the line above when unsupported Windows is tested, and
                // the expected status here is Unsafe.
                low.SupportedWindows = false; Assert(HardwareAdvisor.Check(low, first, false).Status == AdviceStatus.Unsafe);
                // The type that holds hardware profiles must also live in an assembly with no
                // Windows Forms reference.
                Assert(!typeof(HardwareProfile).Assembly.GetReferencedAssemblies().Any(a => a.Name == "System.Windows.Forms"));
            });
            Check("advisor-single-recommendation-language-and-resource-fallback", delegate {
                string original = L10n.Lang;
                try {
                    CatalogModel[] models = Catalog.Builtin().models; ModelInfo[] installed = new ModelInfo[0];
                    foreach (string code in L10n.Languages) {
                        // A fresh sample profile is built for each language, because the lines
                        // below change cores and disk on it.
                        L10n.Lang = code; HardwareProfile profile = WelcomeWindow.SampleHardware();
                        string best = ModelPresentation.Best(models, profile, installed);
                        // On the sample hardware with nothing installed, the recommendation is the
                        // same model in every language.
                        Assert(best == "parakeet-tdt-0.6b-v3-int8");
                        // Exactly one model gets the localized "recommended" title.
                        Assert(models.Count(m => ModelPresentation.AdviceTitle(m, HardwareAdvisor.Check(profile, m, false), best) == L10n.T("Рекомендуется")) == 1);
                        CatalogModel[] notMultilingual = models.Where(m => m.languages.Length == 1).ToArray();
                        // When only single-language models are offered, nothing is recommended.
                        Assert(ModelPresentation.Best(notMultilingual, profile, installed) == null);
                        // With 4 logical and 2 physical cores, the recommendation falls back to
                        // the whisper base model.
                        profile.LogicalCores = 4; profile.PhysicalCores = 2; Assert(ModelPresentation.Best(models, profile, installed) == "whisper-base-int8");
                        // One byte or zero bytes of free disk leaves no recommendation at all.
                        profile.FreeDisk = 1; Assert(ModelPresentation.Best(models, profile, installed) == null);
                        profile.FreeDisk = 0; Assert(ModelPresentation.Best(models, profile, installed) == null);
                    }
                }
                finally { L10n.Lang = original; }
            });
            Check("hardware-probe-available-without-persistence", delegate {
                // Probes the real machine with the empty cache folder as the path; every core,
                // memory and disk figure must be positive and the CPU and Windows names non-empty.
                HardwareProfile profile = HardwareProbe.Probe(Path.Combine(folder, "empty-model-cache"));
                Assert(profile.LogicalCores > 0 && profile.PhysicalCores > 0 && !string.IsNullOrEmpty(profile.Cpu) && !string.IsNullOrEmpty(profile.Windows) && profile.TotalMemory > 0 && profile.FreeMemory > 0 && profile.FreeDisk > 0);
            });
            Check("startup-explicit-reversible-and-quoted", delegate {
                SampleStartupStore store = new SampleStartupStore();
                Assert(store.Read() == null);
                string path = @"C:\test folder\MixVoice.exe";
                // The executable path contains a space, so Set must store it wrapped in double
                // quotes; disabling removes the value entirely.
                Startup.Set(store, true, path); Assert(store.Read() == "\"" + path + "\"");
                Startup.Set(store, false, path); Assert(store.Read() == null);
            });
            Check("capsule-stops-animation-while-hidden", delegate {
                // A new overlay does not animate, and setting a sample and rendering a
                // 680-pixel-wide frame still leaves the animation stopped.
                using (Overlay overlay = new Overlay()) {
                    Assert(!overlay.AnimationRunning);
                    overlay.SetSample("Запись");
                    using (Bitmap b = overlay.Frame(7.0, 0.5f)) Assert(b.Width == 680);
                    Assert(!overlay.AnimationRunning);
                }
            });
            Check("clipboard-delayed-receipt-timeout-and-new-data", delegate {
                // Each delay is tried with both a plain store and a store that confirms receipt.
                foreach (int delay in new[] { 300, 600, 1000 }) {
                    ReceiptFixture f = new ReceiptFixture(); object original = f.Value;
                    FakeClipboard newer = new FakeClipboard(); object fresh = newer.Value; bool pasteAttempted;
                    // The plain store's fifth delegate sleeps 250 ms; the following sleep brings
                    // the total wait to the full delay before checking that the exact snapshot
                    // object was put back.
                    ClipboardTransfer.Run(newer, "synthetic", () => true, delegate { }, delegate { Thread.Sleep(250); }, out pasteAttempted);
                    Thread.Sleep(delay - 250);
                    Assert(ReferenceEquals(newer.Value, fresh));
                    // The fifth delegate sleeps for the delay and then still sees "synthetic" on
                    // the clipboard, so Run waits for it before restoring. After the
                    // acknowledgement, Run returns true, reports the attempt and restores the
                    // original object.
                    Assert(ClipboardTransfer.Run(f, "synthetic", () => true, delegate { }, delegate { Thread.Sleep(delay); Assert((string)f.Value == "synthetic"); f.Acknowledge = true; }, out pasteAttempted) && pasteAttempted && ReferenceEquals(f.Value, original));
                }
                ReceiptFixture missing = new ReceiptFixture(); bool attempted;
                // Without an acknowledgement, Run returns false but reports the attempt, calls
                // Preserve, and leaves the offered text on the clipboard.
                Assert(!ClipboardTransfer.Run(missing, "synthetic", () => true, delegate { }, delegate { }, out attempted) && attempted && missing.Preserved && (string)missing.Value == "synthetic");
                ReceiptFixture changed = new ReceiptFixture(); object second = new object();
                // The fifth delegate puts new content on the clipboard and bumps its sequence, so
                // Run keeps that content.
                ClipboardTransfer.Run(changed, "synthetic", () => true, delegate { }, delegate { changed.Value = second; changed.Number++; }, out attempted);
                Assert(ReferenceEquals(changed.Value, second));
            });
            Check("speech-language-routing-pins-coverage-and-persistence", delegate {
                Catalog catalog = Catalog.Builtin();
                // Builds installed-model records from a fresh catalog, marking the chosen model
                // ready; the flag marks the record as revoked.
                Func<string,bool,ModelInfo> make = delegate(string id, bool revoked) {
                    CatalogModel model = catalog.models.First(m => m.id == id);
                    model.status = "ready"; return new ModelInfo(Path.Combine(folder, id, model.revision), model, revoked);
                };
                ModelInfo multi = make("parakeet-tdt-0.6b-v3-int8", false);
                ModelInfo whisper = make("whisper-base-int8", false);
                ModelInfo gigaam = make("gigaam-v3-e2e-rnnt-int8", false);
                ModelInfo[] installed = { multi, whisper, gigaam };
                SpeechLanguagePolicy policy = new SpeechLanguagePolicy();
                // In the default mode the given model id and revision are selected and the hint is
                // "auto".
                Assert(policy.Select(installed, multi.Id, multi.Revision) == multi && policy.Hint == "auto");
                policy.Mode = "manual"; policy.Language = "ru"; policy.Pins["ru"] = gigaam.Id;
                // Manual Russian with a Russian pin selects the pinned model and hints "ru".
                Assert(policy.Select(installed, multi.Id, multi.Revision) == gigaam && policy.Hint == "ru");
                // If the pinned model is missing or revoked, Select returns null instead of
                // falling back to another installed model.
                Assert(policy.Select(new[] { multi, whisper }, multi.Id, multi.Revision) == null);
                Assert(policy.Select(new[] { multi, whisper, make(gigaam.Id, true) }, multi.Id, multi.Revision) == null);
                // Manual "zh" selects the whisper model, and an unknown code "xx" selects nothing.
                policy.Language = "zh"; Assert(policy.Select(installed, multi.Id, multi.Revision) == whisper);
                policy.Language = "xx"; Assert(policy.Select(installed, multi.Id, multi.Revision) == null);
                policy.Mode = "preferred"; policy.Preferred = new[] { "ru", "zh" };
                // In preferred mode the hint stays "auto", and the whisper model is chosen for the
                // Russian and Chinese list; without it nothing qualifies.
                Assert(policy.Hint == "auto" && policy.Select(installed, multi.Id, multi.Revision) == whisper);
                Assert(policy.Select(new[] { multi, gigaam }, multi.Id, multi.Revision) == null);
                policy.Preferred = new[] { "ru", "en" };
                // For the Russian and English list the multilingual model is chosen, and an empty
                // installed list always gives null.
                Assert(policy.Select(installed, multi.Id, multi.Revision) == multi);
                Assert(policy.Select(new ModelInfo[0], multi.Id, multi.Revision) == null);
                SpeechLanguagePolicy original = Preferences.Speech;
                try {
                    policy.Mode = "manual"; policy.Language = "ru"; Preferences.Speech = policy; Preferences.SaveAll();
                    // Mode, language, pins and the preferred list must round-trip through
                    // preferences.ini.
                    SpeechLanguagePolicy saved = Preferences.ReadSpeech(File.ReadAllLines(Path.Combine(StoragePaths.SettingsRoot, "preferences.ini")));
                    Assert(saved.Mode == "manual" && saved.Language == "ru" && saved.Pins["ru"] == gigaam.Id && saved.Preferred.SequenceEqual(policy.Preferred));
                    // Invalid entries fall back: an unknown mode becomes auto, a bad language
                    // becomes "ru", the bad item is dropped from the preferred list, and the bad
                    // pin is ignored.
                    SpeechLanguagePolicy defaults = Preferences.ReadSpeech(new[] { "speechMode=unknown", "speechLanguage=../x", "speechPreferred=ru,bad!,en", "speechPin.ru=../bad" });
                    Assert(defaults.Mode == "auto" && defaults.Language == "ru" && defaults.Pins.Count == 0 && defaults.Preferred.SequenceEqual(new[] { "ru", "en" }));
                } finally { Preferences.Speech = original; Preferences.SaveAll(); }
                // Of the three models, only the whisper model accepts a language hint.
                Assert(whisper.Capabilities.LanguageHint && !multi.Capabilities.LanguageHint && !gigaam.Capabilities.LanguageHint);
                using (SpeechEngine empty = new SpeechEngine(Path.Combine(folder, "language-empty")))
                using (SpeechLanguageWindow window = new SpeechLanguageWindow(empty, true)) Assert(window.Controls.Count > 0);
            });
            Check("catalog-ctc-role-validation", delegate {
                CatalogModel ctc = Catalog.Builtin().models.First(m => m.family == "gigaam-ctc");
                // The unchanged CTC entry passes validation; relabelling its family to "gigaam"
                // must make ValidateModel throw IOException.
                Catalog.ValidateModel(ctc);
                ctc.family = "gigaam"; bool rejected = false;
                try { Catalog.ValidateModel(ctc); } catch (IOException) { rejected = true; }
                Assert(rejected);
            });
            // Lines are written in the order the checks ran, one PASS or FAIL per check.
            File.WriteAllLines(Path.Combine(folder, "selftest.txt"), results.ToArray());
            return results.Any(x => x.StartsWith("FAIL")) ? 1 : 0;
        }

        /// <summary>
        /// Collects format items such as {0}, {1,-5} or {0:0.0}, skips braces escaped by doubling,
        /// sorts them ordinally and joins them with "|". Order between languages does not matter,
        /// but duplicates, count and format strings must match; "Распознано за {0:0.0} с" gives
        /// "{0:0.0}".
        /// </summary>
        static string Placeholders(string value) {
            return String.Join("|", Regex.Matches(value, "(?<!\\{)\\{\\d+(?:,-?\\d+)?(?::[^{}]+)?\\}(?!\\})").Cast<Match>().Select(m => m.Value).OrderBy(x => x, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Walks up from the base directory to the first folder containing src/MixVoice and returns
        /// its src path. Otherwise it returns a "no-source" path that the checks treat as absent
        /// through Directory.Exists.
        /// </summary>
        static string SourceRoot() {
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent) {
                if (Directory.Exists(Path.Combine(dir.FullName, "src", "MixVoice")))
                    return Path.Combine(dir.FullName, "src");
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "no-source");
        }

        /// <summary>
        /// Acts as an in-memory clipboard. Sequence mirrors Number, which every Write and Restore
        /// increments. Capture returns the same object reference, so the checks can use
        /// ReferenceEquals to see whether the snapshot was put back.
        /// </summary>
        class FakeClipboard : IClipboardStore {
            /// <summary>
            /// Starts with two formats, text and a byte array, so a snapshot covers more than plain
            /// text.
            /// </summary>
            public object Value = new Dictionary<string, object> { { "UnicodeText", "fixture" }, { "BinaryFormat", new byte[] { 0, 1, 2 } } };
            public uint Number = 1;
            /// <summary>
            /// When set, Capture bumps the sequence, which makes the snapshot look stale to
            /// ClipboardTransfer.
            /// </summary>
            public bool ChangeDuringCapture;
            public uint Sequence { get { return Number; } }
            public object Capture() { if (ChangeDuringCapture) Number++; return Value; }
            public void Write(string text) { Value = text; Number++; }
            public void Restore(object value) { Value = value; Number++; }
        }

        /// <summary>
        /// Adds receipt tracking to the fake clipboard: Received reflects Acknowledge, which the
        /// checks set from inside a delegate, and Preserve only records that it was called.
        /// </summary>
        sealed class ReceiptFixture : FakeClipboard, IReceiptClipboard, IClipboardStore {
            public uint OfferedSequence { get; private set; }
            public bool Received { get { return Acknowledge; } }
            public bool Acknowledge, Preserved;
            /// <summary>
            /// Only writes made through IClipboardStore record OfferedSequence, taken after the
            /// write's sequence bump; direct calls to the base class's Write leave it unchanged.
            /// </summary>
            void IClipboardStore.Write(string text) { Write(text); OfferedSequence = Sequence; }
            public void Preserve() { Preserved = true; }
        }

        /// <summary>
        /// Yields every nested control depth-first, each parent before its children, so controls
        /// inside panels are found too.
        /// </summary>
        static IEnumerable<Control> Descendants(Control control) {
            foreach (Control child in control.Controls) {
                yield return child;
                foreach (Control deeper in Descendants(child)) yield return deeper;
            }
        }
    }
}
