using System;
using System.IO;
using System.Threading;
using MixSpeech.Sherpa;

namespace MixSpeech {
  /// <summary>
  /// Callers use two names for some codes; the aliases share one value so either name matches.
  /// </summary>
  public enum ErrorCode {
    None, InvalidAudio, InvalidState, BufferLimit, ModelNotFound, NoInstalledModel, NotImplementedInThisVersion,
    LimitExceeded = BufferLimit, NoModel = NoInstalledModel
  }

  public enum RecognitionMode { Streaming, BlockPartial, OfflineOnly, OnlineStreaming = Streaming, Chunked = BlockPartial }

  public sealed class SpeechException : Exception {
    public ErrorCode Code { get; private set; }
    public SpeechException(ErrorCode code) : base(code.ToString()) { Code = code; }
  }

  public static class ErrorMessages {
    /// <summary>
    /// Store and protocol failures carry their code as the IOException message; engine failures
    /// carry an ErrorCode. Anything else has no code.
    /// </summary>
    public static string Code(Exception e) {
      if (e is AggregateException && e.InnerException != null) e = e.InnerException;
      if (e is SpeechException) return ((SpeechException)e).Code.ToString();
      if (e is UnauthorizedAccessException) return "StorageReadOnly";
      return e is IOException ? e.Message : "";
    }
  }

  public sealed class OperationResult {
    public ErrorCode Code { get; private set; }
    public OperationResult(ErrorCode code) { Code = code; }
  }

  public sealed class DownloadProgress {
    public long CompletedBytes { get; set; }
    public long TotalBytes { get; set; }
  }

  public sealed class TimedSegment {
    public string Text { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
  }

  public sealed class Transcription {
    public string Text { get; set; }
    public TimedSegment[] Segments { get; set; }
    public double AudioSeconds { get; set; }
    public double RecognitionMilliseconds { get; set; }
  }

  public sealed class PartialResult {
    public string Text { get; set; }
    public string StableText { get; set; }
    public string UnstableText { get; set; }
    public bool Updated { get; set; }
  }

  public sealed class ModelInfo {
    public string Directory { get; private set; }
    public CatalogModel Definition { get; private set; }
    public bool Revoked { get; private set; }
    public string Id { get { return Definition.id; } }
    /// <summary>The installation folder is named after its revision.</summary>
    public string Revision { get { return Path.GetFileName(Directory); } }
    public ModelCapabilities Capabilities { get { return new ModelCapabilities(Definition); } }
    public ModelInfo(string directory, CatalogModel definition, bool revoked) {
      Directory = directory; Definition = definition; Revoked = revoked;
    }
  }

  /// <summary>
  /// State of one dictation. SpeechEngine owns every field; Sync guards the buffers and flags,
  /// NativeSync the native stream.
  /// </summary>
  public sealed class SpeechSession : IDisposable {
    /// <summary>120 s of 16 kHz audio.</summary>
    public const int MaximumSamples = 120 * 16000;
    internal readonly object Sync = new object(), NativeSync = new object();
    internal readonly SpeechEngine Owner;
    internal readonly long Id;
    internal readonly PcmBuffer Buffer = new PcmBuffer(MaximumSamples);
    internal readonly SpeechActivity Activity = new SpeechActivity();
    internal readonly BufferedTranscript PartialText = new BufferedTranscript();
    internal readonly CancellationTokenSource Cancellation, PreviewCancellation;
    // Kept apart from the sources so that they still answer after the sources are disposed.
    internal readonly CancellationToken Token, PreviewToken;
    internal bool Finished, SourceDisposed, PartialBusy;
    internal int NativeUsers, OnlineEnd, PartialEnd;
    internal string LastPartial = "", StablePartial = "", ModelDirectory;
    internal OnlineStream Online;

    internal SpeechSession(SpeechEngine owner, long id, CancellationToken token) {
      Owner = owner; Id = id;
      Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
      PreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(Cancellation.Token);
      Token = Cancellation.Token; PreviewToken = PreviewCancellation.Token;
    }

    /// <summary>True in the last 10 s before the 120 s limit.</summary>
    public bool NearLimit { get { lock (Sync) return Buffer.Count >= MaximumSamples - 10 * 16000; } }

    /// <summary>Cancels the session unless it already finished; safe to call more than once.</summary>
    public void Dispose() { Owner.CancelSession(this); }
  }
}
