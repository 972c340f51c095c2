/*
 * Runs speech recognition over one loaded native model at a time: either an offline recognizer
 * that decodes whole buffers, or an online recognizer that consumes audio incrementally per
 * session. Callers start a session, push 16 kHz PCM, may poll partial previews, and then finish or
 * cancel it. FinishSession and PollPartial pick the offline or online path by which recognizer is
 * loaded. Loading and unloading take the gate lock and hold the native lock exclusively, while
 * finishing and previews hold it shared, so the model is not freed under a decode. Each session's
 * NativeUsers count defers disposal of its cancellation sources until no native call is using
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.ExceptionServices;
using MixSpeech.Sherpa;

namespace MixSpeech {
  public sealed class SpeechEngine : IDisposable {
    public const string ModelArchiveHash =
      "1495e91b59d7fc53ddca91f3431758ec99f8fa253fdb0e1e851be0f72b14b0f9";

    public string LoadedLanguage { get { return loadedLanguage; } }

    /// <summary>
    /// At most one of recognizer and online is non-null: LoadModel unloads first and then creates
    /// one according to the model's NativeStreaming capability, and UnloadModel disposes both.
    /// </summary>
    SherpaRecognizer recognizer;
    // Native model users. Unload enters exclusively after cancelling jobs,
    // while sessions and partials hold shared use.
    readonly ReaderWriterLockSlim native = new ReaderWriterLockSlim();
    SherpaOnlineRecognizer online;
    string loadedLanguage = "auto";
    IDisposable modelUse;
    long nextId;
    /// <summary>
    /// Holds 0 or 1. PollPartial claims it with a compare-exchange, so at most one preview decode
    /// runs across all sessions, and other polls return their last snapshot.
    /// </summary>
    int previewWorkers;
    readonly object gate = new object();
    /// <summary>
    /// Live sessions, guarded by locking the set itself. UnloadModel scans it for bound sessions,
    /// and Dispose cancels everything in it.
    /// </summary>
    readonly HashSet<SpeechSession> sessions = new HashSet<SpeechSession>();
    public ModelInfo LoadedModel { get; private set; }
    public ModelStore Store { get; private set; }
    readonly string root;

    public string ModelRoot { get { return root; } }

    public SpeechEngine(string modelRoot = null) {
      root = System.IO.Path.GetFullPath(modelRoot ?? ModelDownloader.DefaultRoot);
      Store = new ModelStore(root);
    }

    public ModelInfo[] EnumerateModels() { return Store.EnumerateInstalled(); }
    public CatalogModel[] EnumerateCatalog() { return Store.EnumerateCatalog(); }
    public static RecognitionMode ModeFor(CatalogModel model) {
      return new ModelCapabilities(model).Mode;
    }

    /// <summary>Loads a model after revalidating its installation. The loaded model is kept
    /// when its directory and language are unchanged; otherwise it is unloaded first.</summary>
    public double LoadModel(ModelInfo model) { return LoadModel(model, "auto"); }
    /// <summary>
    /// Returns the load time in milliseconds, or 0 when the same directory is already loaded with
    /// the same effective language. Only the whisper family keeps a specific language; any other
    /// family loads as auto, so asking for ru and then en on such a model returns 0 the second
    /// time. Validation and the language check run before unloading, so a rejected request leaves
    /// the current model in place.
    /// </summary>
    public double LoadModel(ModelInfo model, string language) {
      lock (gate) {
        CheckDisposed();
        Store.ValidateInstalled(model, false);
        language = SpeechLanguagePolicy.Normalize(language);
        if (language != "auto" && !System.Linq.Enumerable.Contains(model.Definition.languages, language))
          throw new ArgumentException("UnsupportedSpeechLanguage");
        string target = model.Definition.family == "whisper" ? language : "auto";
        if (recognizer != null || online != null) {
          if (LoadedModel.Directory == model.Directory && loadedLanguage == target)
            return 0;
        }
        UnloadModel();
        // Hold a use of the installation so it cannot be removed while loaded.
        IDisposable use = Store.AcquireUse(model);
        try {
          var sw = Stopwatch.StartNew();
          // The write lock waits for any finish or preview holding the read lock before the new
          // native model is constructed.
          native.EnterWriteLock();
          try {
            if (model.Capabilities.NativeStreaming) {
              online = new SherpaOnlineRecognizer(model.Directory, model.Definition);
            } else {
              recognizer = new SherpaRecognizer(model.Directory, model.Definition, "cpu", target);
            }
          } finally { native.ExitWriteLock(); }
          loadedLanguage = target;
          modelUse = use;
          LoadedModel = model;
          return sw.Elapsed.TotalMilliseconds;
        } catch { use.Dispose(); throw; }
      }
    }

    public void UnloadModel() {
      lock (gate) {
        // Sessions bound to the model are cancelled before native memory is released: first
        // before the write lock, so that a running decode or preview stops instead of being
        // waited for, then under it for any session that bound meanwhile.
        void CancelBound() {
          SpeechSession[] active;
          // Only sessions with a ModelDirectory, meaning Bind has tied them to a model, are
          // cancelled; unbound sessions survive an unload and can bind to the next model.
          lock (sessions) active = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(sessions, s => s.ModelDirectory != null));
          foreach (SpeechSession s in active) CancelSession(s);
        }
        CancelBound();
        native.EnterWriteLock();
        try {
          CancelBound();
          if (recognizer != null) { recognizer.Dispose(); recognizer = null; }
          if (online != null) { online.Dispose(); online = null; }
          // The installation use is released only after both native objects are disposed.
          if (modelUse != null) { modelUse.Dispose(); modelUse = null; }
          LoadedModel = null;
          loadedLanguage = "auto";
        } finally { native.ExitWriteLock(); }
      }
    }

    /// <summary>
    /// The disposed check and the insert share the sessions lock with Dispose, so no session is
    /// added after Dispose has copied the set.
    /// </summary>
    public SpeechSession StartSession(CancellationToken token) {
      lock (sessions) {
        CheckDisposed();
        var session = new SpeechSession(this, Interlocked.Increment(ref nextId), token);
        sessions.Add(session);
        return session;
      }
    }
    public void PushAudio(SpeechSession session, float[] pcm) {
      ValidateOwner(session);
      // Audio goes both to the buffer used for decoding and to the activity detector that
      // AdvanceOnline consults; a cancelled token or a finished session throws instead.
      lock (session.Sync) { CheckSession(session); session.Buffer.Add(pcm); session.Activity.Add(pcm); }
    }
    public void PushAudio(SpeechSession session, short[] pcm) { PushAudio(session, Convert(pcm)); }
    public void StopPreview(SpeechSession session) {
      ValidateOwner(session);
      // Only the preview source is cancelled, so a running preview stops but the session can still
      // be finished.
      lock (session.Sync) { if (!session.SourceDisposed) session.PreviewCancellation.Cancel(); }
    }
    /// <summary>
    /// Scales 16-bit samples by 1/32768, so -32768 maps to -1.0 and 32767 to about 0.99997; null
    /// throws InvalidAudio.
    /// </summary>
    static float[] Convert(short[] pcm) {
      if (pcm == null) throw new SpeechException(ErrorCode.InvalidAudio);
      var result = new float[pcm.Length];
      for (int i = 0; i < pcm.Length; i++) result[i] = pcm[i] / 32768f;
      return result;
    }

    /// <summary>
    /// Marks the session finished and cancels its preview before copying the buffer, so no later
    /// push or poll changes what is decoded. The NativeUsers increment keeps the cancellation
    /// sources alive during the decode even if CancelSession runs concurrently.
    /// </summary>
    public Transcription FinishSession(SpeechSession session, IProgress<double> progress = null) {
      ValidateOwner(session);
      float[] pcm;
      lock (session.Sync) {
        CheckSession(session);
        session.Finished = true;
        session.PreviewCancellation.Cancel();
        pcm = session.Buffer.ToArray();
        session.NativeUsers++;
      }
      try {
        native.EnterReadLock();
        try {
          // Bind throws if an earlier preview tied the session to a different model than the one
          // now loaded.
          Bind(session);
          if (online == null) return Decode(pcm, session.Token, progress);
          if (progress != null) progress.Report(0);
          var sw = Stopwatch.StartNew();
          Transcription result;
          lock (session.NativeSync) result = AdvanceOnline(session, true, session.Token);
          // AudioSeconds assumes 16000 samples per second: 48000 samples give 3.0.
          result.AudioSeconds = pcm.Length / 16000.0;
          result.RecognitionMilliseconds = sw.Elapsed.TotalMilliseconds;
          if (progress != null) progress.Report(1);
          return result;
        } finally { native.ExitReadLock(); }
      } finally {
        Array.Clear(pcm, 0, pcm.Length);
        lock (session.Sync) {
          session.NativeUsers--;
          if (session.NativeUsers == 0) ReleaseCancellation(session);
          session.PartialText.Clear(); session.LastPartial = session.StablePartial = "";
          session.Buffer.Clear();
        }
        lock (session.NativeSync) { if (session.Online != null) { session.Online.Dispose(); session.Online = null; } }
        lock (sessions) sessions.Remove(session);
      }
    }

    /// <summary>
    /// May run during a finish or preview: the cancellations stop it, and source disposal is left
    /// to whichever of them brings NativeUsers to zero.
    /// </summary>
    public void CancelSession(SpeechSession session) {
      ValidateOwner(session);
      lock (session.Sync) {
        if (!session.SourceDisposed) { session.PreviewCancellation.Cancel(); session.Cancellation.Cancel(); }
        session.Finished = true; session.Buffer.Clear(); session.PartialText.Clear(); session.LastPartial = session.StablePartial = "";
        if (session.NativeUsers == 0) ReleaseCancellation(session);
      }
      // The stream is disposed under NativeSync so it is not freed in the middle of AdvanceOnline.
      lock (session.NativeSync) { if (session.Online != null) { session.Online.Dispose(); session.Online = null; } }
      lock (sessions) sessions.Remove(session);
    }

    /// <summary>
    /// SourceDisposed prevents a second disposal and tells the cancel paths not to touch disposed
    /// sources.
    /// </summary>
    static void ReleaseCancellation(SpeechSession session) {
      if (!session.SourceDisposed) {
        session.PreviewCancellation.Dispose(); session.Cancellation.Dispose(); session.SourceDisposed = true;
      }
    }
    void ValidateOwner(SpeechSession s) {
      if (s == null || !object.ReferenceEquals(s.Owner, this)) throw new SpeechException(ErrorCode.InvalidState);
    }
    /// <summary>
    /// A cancelled caller token throws OperationCanceledException; a finished or cancelled session
    /// throws InvalidState.
    /// </summary>
    static void CheckSession(SpeechSession s) {
      s.Token.ThrowIfCancellationRequested();
      if (s.Finished) throw new SpeechException(ErrorCode.InvalidState);
    }

    /// <summary>
    /// One-shot transcription through a temporary session, so it follows the same model binding and
    /// cleanup as streaming use.
    /// </summary>
    public Transcription TranscribePcm(float[] pcm, CancellationToken token, IProgress<double> progress = null) {
      SpeechSession session = StartSession(token);
      try { PushAudio(session, pcm); return FinishSession(session, progress); }
      finally { session.Dispose(); }
    }
    public Transcription TranscribePcm(short[] pcm, CancellationToken token, IProgress<double> progress = null) {
      return TranscribePcm(Convert(pcm), token, progress);
    }
    /// <summary>
    /// Runs under the native read lock. Audio the energy gate judges silent skips the native
    /// decoder and yields empty text with no segments. The token is checked again after decoding,
    /// so a cancellation during it still throws.
    /// </summary>
    Transcription Decode(float[] pcm, CancellationToken token, IProgress<double> progress) {
      token.ThrowIfCancellationRequested();
      if (progress != null) progress.Report(0);
      CheckDisposed();
      if (recognizer == null) throw new SpeechException(ErrorCode.ModelNotFound);
      var sw = Stopwatch.StartNew();
      Transcription result = SpeechGate.HasSpeech(pcm)
        ? recognizer.Decode(pcm, token, progress)
        : new Transcription { Text = "", Segments = new TimedSegment[0] };
      result.Text = TextPostprocessor.Process(result.Text);
      token.ThrowIfCancellationRequested();
      result.AudioSeconds = pcm.Length / 16000.0;
      result.RecognitionMilliseconds = sw.Elapsed.TotalMilliseconds;
      if (progress != null) progress.Report(1);
      return result;
    }

    /// <summary>
    /// Pins a session to the first model directory it decodes with; a later call under a different
    /// model throws InvalidState, so one session does not mix models.
    /// </summary>
    void Bind(SpeechSession session) {
      CheckDisposed();
      if (LoadedModel == null) throw new SpeechException(ErrorCode.ModelNotFound);
      lock (session.Sync) {
        session.Token.ThrowIfCancellationRequested();
        if (session.ModelDirectory != null && session.ModelDirectory != LoadedModel.Directory)
          throw new SpeechException(ErrorCode.InvalidState);
        session.ModelDirectory = LoadedModel.Directory;
      }
    }
    /// <summary>
    /// Feeds the online stream only the samples pushed since the previous call: with OnlineEnd at
    /// 16000 and 17600 buffered, the 1600-sample tail is sent and OnlineEnd moves to 17600. The
    /// stream is created on first use. When the session's detector has found no speech, text and
    /// segments are blanked.
    /// </summary>
    Transcription AdvanceOnline(SpeechSession session, bool final, CancellationToken token) {
      float[] slice;
      bool speech;
      lock (session.Sync) {
        token.ThrowIfCancellationRequested();
        slice = session.Buffer.Slice(session.OnlineEnd,
                                     session.Buffer.Count - session.OnlineEnd);
        session.OnlineEnd = session.Buffer.Count; speech = session.Activity.HasSpeech;
      }
      try {
        if (session.Online == null) session.Online = online.CreateStream();
        Transcription result = online.Advance(session.Online, slice, final, token);
        result.Text = speech ? TextPostprocessor.Process(result.Text) : "";
        if (!speech) result.Segments = new TimedSegment[0];
        return result;
      } finally { Array.Clear(slice, 0, slice.Length); }
    }

    public HardwareProfile ProbeHardware() { return HardwareProbe.Probe(Store.Root); }
    public ModelAdvice CheckCompatibility(string modelId) {
      HardwareProfile p = ProbeHardware();
      // First throws InvalidOperationException when the id is not in the catalog.
      CatalogModel definition = System.Linq.Enumerable.First(Store.EnumerateCatalog(), (CatalogModel m) => m.id == modelId);
      bool installed = System.Linq.Enumerable.Any(Store.EnumerateInstalled(), (ModelInfo m) => m.Id == modelId);
      return HardwareAdvisor.Check(p, definition, installed);
    }

    /// <summary>
    /// Reports ErrorCode.None whenever Ensure returns; it builds no other result itself.
    /// </summary>
    public OperationResult EnsureModel(string modelId, CancellationToken token) {
      ModelDownloader.Ensure(Store, modelId, token, null);
      return new OperationResult(ErrorCode.None);
    }
    /// <summary>
    /// Returns the previous snapshot with Updated false whenever a preview cannot or need not run:
    /// an offline-only model, a preview already busy on this session, too little new audio, or
    /// another session holding the single preview slot.
    /// </summary>
    public PartialResult PollPartial(SpeechSession session) {
      ValidateOwner(session);
      float[] pcm = null; int start = 0, end = 0; bool claimed = false;
      native.EnterReadLock();
      try {
        lock (session.Sync) {
          CheckSession(session); session.PreviewToken.ThrowIfCancellationRequested(); if (LoadedModel == null || LoadedModel.Capabilities.Mode == RecognitionMode.OfflineOnly || session.PartialBusy)
            return Snapshot(session, false);
          // Streaming models preview after every 0.1 s of new audio, offline models after every second.
          int required = LoadedModel.Capabilities.NativeStreaming ? 1600 : 16000;
          if (session.Buffer.Count - session.PartialEnd < required)
            return Snapshot(session, false);
          if (Interlocked.CompareExchange(ref previewWorkers, 1, 0) != 0)
            return Snapshot(session, false);
          session.PartialBusy = true;
          session.NativeUsers++;
          claimed = true;
          end = session.Buffer.Count;
          // The window start snaps to 3 s boundaries and keeps more than 3 and at most 6 s. For
          // example, end 100000 gives (4000+47999)/48000 = 1, so start is 48000 and the window
          // holds 52000 samples; up to 96000 samples the window starts at 0.
          start = end <= 96000 ? 0 : ((end - 96000 + 47999) / 48000) * 48000;
          // PartialEnd advances before decoding, so the next poll waits for a fresh amount of
          // audio.
          session.PartialEnd = end;
          if (!LoadedModel.Capabilities.NativeStreaming)
            // Offline models decode a bounded window of recent audio.
            pcm = session.Buffer.Slice(start, end - start);
        }
        Bind(session);
        Transcription partial;
        if (online != null) {
          lock (session.NativeSync) partial = AdvanceOnline(session, false, session.PreviewToken);
        } else {
          partial = Decode(pcm, session.PreviewToken, null);
        }
        lock (session.Sync) {
          // A cancel or finish during the decode throws here instead of publishing text for a
          // closed session.
          CheckSession(session);
          session.PreviewToken.ThrowIfCancellationRequested();
          string updatedText;
          if (online != null) {
            // Online models return a replaceable hypothesis, not an append-only window.
            string previous = session.LastPartial, latest = partial.Text;
            int common = 0;
            int comparable = Math.Min(previous.Length, latest.Length);
            while (common < comparable && previous[common] == latest[common]) common++;
            // Stable text ends at the last space inside the unchanged prefix.
            int split = latest.LastIndexOf(' ', Math.Max(0, common - 1), common);
            session.StablePartial = split < 0 ? "" : latest.Substring(0, split);
            updatedText = latest;
          } else {
            // Offline previews go through PartialText, which is given the window's start and end
            // in seconds; its StableText becomes the stable part.
            updatedText = session.PartialText.Update(partial.Text, start / 16000.0, end / 16000.0);
            session.StablePartial = session.PartialText.StableText;
          }
          bool updated = updatedText != session.LastPartial;
          session.LastPartial = updatedText;
          return Snapshot(session, updated);
        }
      } finally {
        if (pcm != null) Array.Clear(pcm, 0, pcm.Length);
        // Releasing the claim frees the engine-wide preview slot and, if the session finished
        // meanwhile, disposes the sources that FinishSession or CancelSession left alive.
        if (claimed) {
          lock (session.Sync) {
            session.PartialBusy = false;
            session.NativeUsers--;
            if (session.Finished && session.NativeUsers == 0) ReleaseCancellation(session);
          }
          Interlocked.Exchange(ref previewWorkers, 0);
        }
        native.ExitReadLock();
      }
    }
    /// <summary>
    /// UnstableText is the rest of LastPartial after the stable prefix, with leading spaces
    /// removed: hello world with stable hello gives world.
    /// </summary>
    static PartialResult Snapshot(SpeechSession s, bool updated) {
      string stable = s.StablePartial;
      return new PartialResult {
        Text = s.LastPartial, StableText = stable,
        UnstableText = s.LastPartial.Substring(Math.Min(s.LastPartial.Length, stable.Length)).TrimStart(),
        Updated = updated
      };
    }

    public OperationResult TranscribeFile(string file, CancellationToken token,
                                          IProgress<double> progress = null) {
      return Unsupported();
    }

    public OperationResult RunBenchmark(CancellationToken token) {
      return Unsupported();
    }

    static OperationResult Unsupported() { return new OperationResult(ErrorCode.NotImplementedInThisVersion); }

    void CheckDisposed() {
      if (disposed) throw new ObjectDisposedException("SpeechEngine");
    }
    /// <summary>
    /// Volatile because CheckDisposed reads it from paths such as Bind and Decode that do not take
    /// the sessions lock it is written under.
    /// </summary>
    volatile bool disposed;
    /// <summary>
    /// Cancels a copy of the set because CancelSession removes each session from it, and the nested
    /// lock on sessions is reentrant. Unloading then frees the native model; later calls that check
    /// disposal throw ObjectDisposedException.
    /// </summary>
    public void Dispose() {
      lock (sessions) {
        disposed = true;
        foreach (SpeechSession session in new List<SpeechSession>(sessions)) CancelSession(session);
      }
      UnloadModel();
    }
  }
}
