using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MixSpeech.Sherpa {
  /// <summary>
  /// sherpa-onnx 1.13.8's C API. Nested config structs are written out in place: every member is a
  /// pointer, int32 or float, so C# sequential layout gives the same offsets and padding as C.
  /// Members this code never sets stay zero, which the C API reads as "unused" or its default.
  /// </summary>
  static class Native {
    const string Library = "sherpa-onnx-c-api";

    [StructLayout(LayoutKind.Sequential)]
    internal struct OfflineConfig {
      public int SampleRate, FeatureDim;
      // SherpaOnnxOfflineModelConfig: transducer, paraformer, nemo_ctc, whisper, tdnn.
      public IntPtr Encoder, Decoder, Joiner, Paraformer, NemoCtc;
      public IntPtr WhisperEncoder, WhisperDecoder, WhisperLanguage, WhisperTask;
      public int WhisperTailPaddings, WhisperTokenTimestamps, WhisperSegmentTimestamps;
      public IntPtr Tdnn, Tokens;
      public int NumThreads, Debug;
      public IntPtr Provider, ModelType, ModelingUnit, BpeVocab, TeleSpeechCtc;
      // sense_voice, moonshine, fire_red_asr, dolphin, zipformer_ctc, canary.
      public IntPtr SenseVoice, SenseVoiceLanguage; public int SenseVoiceItn;
      public IntPtr MoonshinePreprocessor, MoonshineEncoder, MoonshineUncached, MoonshineCached, MoonshineMerged;
      public IntPtr FireRedEncoder, FireRedDecoder, Dolphin, ZipformerCtc;
      public IntPtr CanaryEncoder, CanaryDecoder, CanarySource, CanaryTarget; public int CanaryPnc;
      // wenet_ctc, omnilingual, medasr, funasr_nano, fire_red_asr_ctc, qwen3_asr, cohere_transcribe.
      public IntPtr WenetCtc, Omnilingual, MedAsr;
      public IntPtr NanoAdaptor, NanoLlm, NanoEmbedding, NanoTokenizer, NanoSystemPrompt, NanoUserPrompt;
      public int NanoMaxNewTokens; public float NanoTemperature, NanoTopP; public int NanoSeed;
      public IntPtr NanoLanguage; public int NanoItn; public IntPtr NanoHotwords, FireRedCtc;
      public IntPtr QwenFrontend, QwenEncoder, QwenDecoder, QwenTokenizer;
      public int QwenMaxTotalLength, QwenMaxNewTokens; public float QwenTemperature, QwenTopP; public int QwenSeed;
      public IntPtr QwenHotwords, CohereEncoder, CohereDecoder, CohereLanguage; public int CoherePunctuation, CohereItn;
      // SherpaOnnxOfflineLMConfig, then the recognizer's own members and its homophone replacer.
      public IntPtr LmModel; public float LmScale;
      public IntPtr DecodingMethod; public int MaxActivePaths;
      public IntPtr HotwordsFile; public float HotwordsScore;
      public IntPtr RuleFsts, RuleFars; public float BlankPenalty;
      public IntPtr DictDir, Lexicon, ReplacerFsts;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OnlineConfig {
      public int SampleRate, FeatureDim;
      // SherpaOnnxOnlineModelConfig: transducer, paraformer, zipformer2_ctc, shared members, nemo_ctc, t_one_ctc.
      public IntPtr Encoder, Decoder, Joiner, ParaformerEncoder, ParaformerDecoder, Zipformer2Ctc, Tokens;
      public int NumThreads; public IntPtr Provider; public int Debug;
      public IntPtr ModelType, ModelingUnit, BpeVocab, TokensBuffer; public int TokensBufferSize;
      public IntPtr NemoCtc, ToneCtc;
      public IntPtr DecodingMethod; public int MaxActivePaths, EnableEndpoint;
      public float Rule1Silence, Rule2Silence, Rule3Length;
      public IntPtr HotwordsFile; public float HotwordsScore;
      public IntPtr FstGraph; public int FstMaxActive;
      public IntPtr RuleFsts, RuleFars; public float BlankPenalty;
      public IntPtr HotwordsBuffer; public int HotwordsBufferSize;
      public IntPtr DictDir, Lexicon, ReplacerFsts;
    }

    // Leading members of the two result structs; only these are read.
    [StructLayout(LayoutKind.Sequential)]
    internal struct OfflineResult { public IntPtr Text, Timestamps; public int Count; public IntPtr Tokens, TokenArray; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct OnlineResult { public IntPtr Text, Tokens, TokenArray, Timestamps; public int Count; }

    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOfflineRecognizer(ref OfflineConfig config);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int n);
    [DllImport(Library)] internal static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxGetOfflineStreamResult(IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOfflineRecognizerResult(IntPtr result);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOnlineRecognizer(ref OnlineConfig config);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOnlineRecognizer(IntPtr recognizer);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxCreateOnlineStream(IntPtr recognizer);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOnlineStream(IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxOnlineStreamAcceptWaveform(IntPtr stream, int sampleRate, float[] samples, int n);
    [DllImport(Library)] internal static extern int SherpaOnnxIsOnlineStreamReady(IntPtr recognizer, IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxDecodeOnlineStream(IntPtr recognizer, IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxOnlineStreamInputFinished(IntPtr stream);
    [DllImport(Library)] internal static extern IntPtr SherpaOnnxGetOnlineStreamResult(IntPtr recognizer, IntPtr stream);
    [DllImport(Library)] internal static extern void SherpaOnnxDestroyOnlineRecognizerResult(IntPtr result);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern bool SetDllDirectory(string path);

    /// <summary>
    /// On Windows the native DLLs ship in runtime\ beside the program. Elsewhere the build puts the
    /// shared libraries beside this assembly, where Mono looks by itself.
    /// </summary>
    internal static void Locate() {
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        SetDllDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime"));
    }

    // Capped so that a decode leaves cores for audio capture and the UI.
    internal static readonly int Threads = Math.Min(4, Environment.ProcessorCount);

    internal static string ArtifactPath(string directory, CatalogModel definition, string role) {
      return ModelPaths.Within(directory, definition.artifacts.First(a => a.role == role).path);
    }

    /// <summary>The C API takes and returns UTF-8, which the ANSI marshaller would garble on Windows.</summary>
    internal static string Text(IntPtr p) {
      if (p == IntPtr.Zero) return "";
      int n = 0;
      while (Marshal.ReadByte(p, n) != 0) n++;
      var bytes = new byte[n];
      Marshal.Copy(p, bytes, 0, n);
      return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>One segment per token, ending where the next starts; the last ends with the audio.</summary>
    internal static TimedSegment[] Segments(IntPtr tokens, IntPtr timestamps, int count, double seconds) {
      if (tokens == IntPtr.Zero || timestamps == IntPtr.Zero) return new TimedSegment[0];
      var start = new float[count];
      Marshal.Copy(timestamps, start, 0, count);
      var result = new TimedSegment[count];
      for (int i = 0; i < count; i++)
        result[i] = new TimedSegment {
          Text = Text(Marshal.ReadIntPtr(tokens, i * IntPtr.Size)), Start = start[i],
          End = i + 1 < count ? start[i + 1] : Math.Max(start[i], seconds)
        };
      return result;
    }
  }

  /// <summary>UTF-8 copies of config strings. The C API copies them, so they are freed right after creation.</summary>
  sealed class NativeStrings : IDisposable {
    readonly List<IntPtr> owned = new List<IntPtr>();
    public IntPtr Add(string value) {
      byte[] bytes = Encoding.UTF8.GetBytes(value + "\0");
      IntPtr p = Marshal.AllocHGlobal(bytes.Length);
      owned.Add(p);
      Marshal.Copy(bytes, 0, p, bytes.Length);
      return p;
    }
    public void Dispose() { foreach (IntPtr p in owned) Marshal.FreeHGlobal(p); }
  }

  public sealed class SherpaRecognizer : IDisposable {
    IntPtr handle;

    /// <summary>One configuration per catalogue family; files are found by their artifact roles.</summary>
    public SherpaRecognizer(string modelDirectory, CatalogModel definition, string provider, string language) {
      Native.Locate();
      var c = new Native.OfflineConfig { SampleRate = 16000, FeatureDim = definition.featureDim, NumThreads = Native.Threads };
      using (var s = new NativeStrings()) {
        Func<string, IntPtr> file = role => s.Add(Native.ArtifactPath(modelDirectory, definition, role));
        switch (definition.family) {
          case "nemo-transducer": case "gigaam-rnnt":
            c.Encoder = file("encoder"); c.Decoder = file("decoder"); c.Joiner = file("joiner");
            c.ModelType = s.Add("nemo_transducer");
            break;
          case "whisper":
            c.WhisperEncoder = file("encoder"); c.WhisperDecoder = file("decoder");
            // An empty language lets whisper detect it.
            c.WhisperLanguage = s.Add(language == "auto" ? "" : language);
            break;
          case "gigaam-ctc":
            c.NemoCtc = file("model");
            break;
          default: throw new IOException("ModelFamily");
        }
        c.Tokens = file("tokens"); c.Provider = s.Add(provider); c.DecodingMethod = s.Add("greedy_search");
        handle = Native.SherpaOnnxCreateOfflineRecognizer(ref c);
      }
      // The C API returns null when its config check fails, e.g. for a missing file.
      if (handle == IntPtr.Zero) throw new IOException("ModelLoad");
    }

    /// <summary>
    /// The native decode is a single call, so it can't be cancelled once started and has no
    /// progress to report between the caller's 0 and 1.
    /// </summary>
    public Transcription Decode(float[] pcm16k, CancellationToken token, IProgress<double> progress) {
      token.ThrowIfCancellationRequested();
      IntPtr stream = Native.SherpaOnnxCreateOfflineStream(handle);
      try {
        Native.SherpaOnnxAcceptWaveformOffline(stream, 16000, pcm16k, pcm16k.Length);
        Native.SherpaOnnxDecodeOfflineStream(handle, stream);
        IntPtr p = Native.SherpaOnnxGetOfflineStreamResult(stream);
        try {
          var r = Marshal.PtrToStructure<Native.OfflineResult>(p);
          return new Transcription {
            Text = Native.Text(r.Text), Segments = Native.Segments(r.TokenArray, r.Timestamps, r.Count, pcm16k.Length / 16000.0)
          };
        } finally { Native.SherpaOnnxDestroyOfflineRecognizerResult(p); }
      } finally { Native.SherpaOnnxDestroyOfflineStream(stream); }
    }

    public void Dispose() {
      if (handle != IntPtr.Zero) { Native.SherpaOnnxDestroyOfflineRecognizer(handle); handle = IntPtr.Zero; }
    }
  }

  public sealed class SherpaOnlineRecognizer : IDisposable {
    IntPtr handle;

    public SherpaOnlineRecognizer(string modelDirectory, CatalogModel definition) {
      // sherpa-onnx tells zipformer from NeMo streaming transducers by the decoder's outputs.
      if (definition.family != "zipformer-online" && definition.family != "nemotron-online") throw new IOException("ModelFamily");
      Native.Locate();
      var c = new Native.OnlineConfig { SampleRate = 16000, FeatureDim = definition.featureDim, NumThreads = Native.Threads };
      using (var s = new NativeStrings()) {
        Func<string, IntPtr> file = role => s.Add(Native.ArtifactPath(modelDirectory, definition, role));
        c.Encoder = file("encoder"); c.Decoder = file("decoder"); c.Joiner = file("joiner"); c.Tokens = file("tokens");
        c.Provider = s.Add("cpu"); c.DecodingMethod = s.Add("greedy_search");
        handle = Native.SherpaOnnxCreateOnlineRecognizer(ref c);
      }
      if (handle == IntPtr.Zero) throw new IOException("ModelLoad");
    }

    public OnlineStream CreateStream() { return new OnlineStream(Native.SherpaOnnxCreateOnlineStream(handle)); }

    /// <summary>
    /// Feeds a slice and decodes every ready chunk. The token is checked between chunks; a chunk
    /// left undecoded stays ready for the next call.
    /// </summary>
    public Transcription Advance(OnlineStream stream, float[] slice, bool final, CancellationToken token) {
      token.ThrowIfCancellationRequested();
      if (slice.Length > 0) Native.SherpaOnnxOnlineStreamAcceptWaveform(stream.Handle, 16000, slice, slice.Length);
      stream.Samples += slice.Length;
      if (final) Native.SherpaOnnxOnlineStreamInputFinished(stream.Handle);
      while (Native.SherpaOnnxIsOnlineStreamReady(handle, stream.Handle) != 0) {
        token.ThrowIfCancellationRequested();
        Native.SherpaOnnxDecodeOnlineStream(handle, stream.Handle);
      }
      IntPtr p = Native.SherpaOnnxGetOnlineStreamResult(handle, stream.Handle);
      try {
        var r = Marshal.PtrToStructure<Native.OnlineResult>(p);
        return new Transcription {
          Text = Native.Text(r.Text), Segments = Native.Segments(r.TokenArray, r.Timestamps, r.Count, stream.Samples / 16000.0)
        };
      } finally { Native.SherpaOnnxDestroyOnlineRecognizerResult(p); }
    }

    public void Dispose() {
      if (handle != IntPtr.Zero) { Native.SherpaOnnxDestroyOnlineRecognizer(handle); handle = IntPtr.Zero; }
    }
  }

  /// <summary>A native stream; SpeechEngine disposes it before unloading the recognizer.</summary>
  public sealed class OnlineStream : IDisposable {
    internal IntPtr Handle;
    internal long Samples;
    internal OnlineStream(IntPtr handle) { Handle = handle; }
    public void Dispose() {
      if (Handle != IntPtr.Zero) { Native.SherpaOnnxDestroyOnlineStream(Handle); Handle = IntPtr.Zero; }
    }
  }
}
