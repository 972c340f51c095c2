using System;
using System.IO;
using System.Linq;
using MixSpeech;
using Xunit;

namespace MixVoice.Tests {
    public class TextTests {
        static float[] Tone(int rate, double hz, double amplitude, int count) {
            return Enumerable.Range(0, count).Select(i => (float)(amplitude * Math.Sin(i * 2 * Math.PI * hz / rate))).ToArray();
        }

        [Fact]
        public void PostprocessorDropsFillersAndWritesNumbers() {
            Assert.Equal("Итого 345 рублей, сумма и human.", TextPostprocessor.Process("э-э, итого триста сорок пять рублей, ммм, сумма и human."));
            Assert.Equal("В 2024 году", TextPostprocessor.Process("в две тысячи двадцать четвёртом году"));
            Assert.Equal("Buy 42 apples one by one", TextPostprocessor.Process("um buy forty-two apples one by one"));
            Assert.Equal("Version 2.5 of C# and UTF-8", TextPostprocessor.Process("version 2.5 of C# and UTF-8"));
            Assert.Equal("", TextPostprocessor.Process("uh, эээ"));
            Assert.Equal("", TextPostprocessor.Process(null));
        }

        [Fact]
        public void PcmBufferRejectsOverflowWhole() {
            PcmBuffer pcm = new PcmBuffer(3); pcm.Add(new[] { 0.1f, 0.2f });
            Assert.Equal(ErrorCode.LimitExceeded, Assert.Throws<SpeechException>(() => pcm.Add(new[] { 0.3f, 0.4f })).Code);
            Assert.Equal(2, pcm.Count);
        }

        [Fact]
        public void ResamplerStreamsLikeOneShot() {
            float[] source = Tone(44100, 440, 0.5, 44100);
            float[] whole = new MonoResampler(44100).Process(source, true);
            MonoResampler packets = new MonoResampler(44100);
            var chunked = Enumerable.Range(0, source.Length / 137 + 1)
                .SelectMany(i => packets.Process(source.Skip(i * 137).Take(137).ToArray(), false)).ToList();
            chunked.AddRange(packets.Process(new float[0], true));
            Assert.InRange(whole.Length, 15999, 16001);
            Assert.Equal(whole.Length, chunked.Count);
            Assert.True(whole.Zip(chunked, (a, b) => Math.Abs(a - b)).Max() < 1e-5);
        }

        [Fact]
        public void TranscriptMergesOverlapOnce() {
            BufferedTranscript b = new BufferedTranscript();
            b.Append("Open the pull request");
            Assert.Equal("Open the pull request in GitHub.", b.Append("pull request in GitHub."));
        }

        [Fact]
        public void GateSeparatesToneFromQuiet() {
            Assert.True(SpeechGate.HasSpeech(Tone(16000, 440, 0.04, 16000)));
            Assert.False(SpeechGate.HasSpeech(Tone(16000, 440, 0.004, 16000)));
            // Pieces of 200 samples hold no whole frame: six frames count only if the rest carries over.
            SpeechActivity activity = new SpeechActivity();
            float[] tone = Tone(16000, 440, 0.04, 1920);
            for (int i = 0; i < tone.Length; i += 200) activity.Add(tone.Skip(i).Take(200).ToArray());
            Assert.True(activity.HasSpeech);
        }

        [Fact]
        public void PinnedLanguageHasNoFallback() {
            Func<string, string, ModelInfo> model = (id, langs) => new ModelInfo(Path.Combine("m", id, "r1"), new CatalogModel {
                id = id, languages = langs.Split(','), status = "ready", minAppVersion = "0.0.1", backendMinVersion = "1.0" }, false);
            ModelInfo multi = model("multi", "ru,en"), ru = model("ru", "ru");
            SpeechLanguagePolicy policy = new SpeechLanguagePolicy { Mode = "manual", Language = "RU " };
            policy.Pins["ru"] = "ru";
            Assert.Equal(ru, policy.Select(new[] { multi, ru }, multi.Id, null));
            // The default model covers Russian too, but a pin to a missing model still gives null.
            policy.Pins["ru"] = "missing";
            Assert.Null(policy.Select(new[] { multi, ru }, multi.Id, null));
            Assert.Throws<ArgumentException>(() => SpeechLanguagePolicy.Normalize("en-us"));
        }

        [Fact]
        public void StrictJsonRejectsWhatLenientParsersAccept() {
            StrictJson.Check("{\"a\":[1,-0.5e3,\"\\u0041\",true,null]}");
            foreach (string bad in new[] { "{\"a\":1,\"a\":2}", "[01]", "{} x", "[1,]", "\"a\tb\"" })
                Assert.Equal("CatalogSchema", Assert.Throws<IOException>(() => StrictJson.Check(bad)).Message);
        }
    }
}
