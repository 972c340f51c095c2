using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MixSpeech;
using Xunit;

namespace MixVoice.Tests {
    public class DeliveryTests {
        [Fact]
        public void InsertRefusesBeforeTouchingTheClipboard() {
            // The initial inspection refused the field: protected, never pasted into.
            Assert.Equal(DeliveryResult.Protected, TextInserter.Insert("synthetic", new FocusTarget(), CancellationToken.None));
            // It passed, but the field cannot take the text now: focus changed, which TrayApp
            // answers with a copy offer.
            Assert.Equal(DeliveryResult.FocusChanged, TextInserter.Insert("synthetic", new FocusTarget { Safe = true }, CancellationToken.None));
            Assert.Equal(DeliveryResult.Cancelled, TextInserter.Insert("synthetic", new FocusTarget { Safe = true }, new CancellationToken(true)));
        }

        [Fact]
        public void DictationFromTheMicrophoneBecomesText() {
            // The stand-in microphone plays this WAV: two 0.5 s noise bursts, each followed by
            // 0.5 s of silence, at 44.1 kHz stereo so the capture's resampler does its work.
            string root = Path.Combine(Path.GetTempPath(), "mixvoice-dictation"), wav = Path.Combine(root, "bursts.wav");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            TinyModel.Install(root);
            Random noise = new Random(1);
            using (var w = new BinaryWriter(File.Create(wav))) {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 352800); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(176400); w.Write((short)4); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(352800);
                for (int i = 0; i < 176400; i++) w.Write((short)(i % 88200 < 44100 ? noise.Next(-3000, 3000) : 0));
            }
            Environment.SetEnvironmentVariable("MIXVOICE_MICROPHONE_WAV", wav);
            using (var engine = new SpeechEngine(root))
            using (var capture = new WasapiCapture(null)) {
                engine.LoadModel(engine.EnumerateModels().Single(m => m.Id == "tiny-ctc"));
                // Joined as TrayApp joins them: capture data into the session, stop, then finish.
                using (SpeechSession session = engine.StartSession(CancellationToken.None)) {
                    CaptureError? failed = null;
                    capture.Data += data => engine.PushAudio(session, data);
                    capture.Failed += error => failed = error;
                    capture.Start();
                    Thread.Sleep(2500);
                    capture.Stop();
                    Assert.Null(failed);
                    Assert.Equal("Hi hi", engine.FinishSession(session).Text);
                }
            }
        }
    }
}
