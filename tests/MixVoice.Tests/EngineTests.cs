using System;
using System.IO;
using System.Linq;
using System.Threading;
using MixSpeech;
using Xunit;

namespace MixVoice.Tests {
    public class EngineTests {
        // Each second holds 0.5 s of noise and 0.5 s of silence, a burst the tiny model hears as "hi".
        static float[] Bursts(int seconds) {
            Random noise = new Random(seconds);
            return Enumerable.Range(0, seconds * 16000).Select(i => i % 16000 < 8000 ? (float)(noise.NextDouble() - 0.5) * 0.2f : 0f).ToArray();
        }

        [Fact]
        public void AudioReachesSherpaOnnxAndComesBackAsText() {
            // Kept after the run in the test's output folder, so the example program can use it too.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiny-models");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            TinyModel.Install(root);
            using (SpeechEngine engine = new SpeechEngine(root)) {
                engine.LoadModel(engine.EnumerateModels().Single(m => m.Id == "tiny-ctc"));
                using (SpeechSession session = engine.StartSession(CancellationToken.None)) {
                    engine.PushAudio(session, Bursts(2));
                    // One word per burst; TextPostprocessor capitalises the first.
                    Assert.Equal("Hi hi", engine.PollPartial(session).Text);
                    engine.PushAudio(session, Bursts(1));
                    Transcription result = engine.FinishSession(session);
                    Assert.Equal("Hi hi hi", result.Text);
                    // Token timestamps: each burst starts on a whole second.
                    Assert.Equal(new[] { 0.0, 1.0, 2.0 }, result.Segments.Select(s => Math.Round(s.Start, 1)));
                }
            }
        }
    }
}
