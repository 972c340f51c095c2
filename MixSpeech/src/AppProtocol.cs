/*
 * Fetches, verifies and installs signed application updates, and also buffers, resamples and
 * merges dictated speech. For updates, Check downloads the manifest and its detached signature,
 * and SaveEnvelope passes them through UpdateManifest.Verify before storing them. The package is
 * then downloaded with Fetch, and Extract checks its size and hash and unpacks the permitted
 * entries into a staging folder. Install moves the staged files into place, keeping .old backups
 * and an update.transaction marker that Cleanup or Recover later resolves. Update failures are
 * IOExceptions whose message is a short code such as UpdateSchema or UpdateHost.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;

namespace MixSpeech
{
    /// <summary>
    /// Orders semantic-version strings. The numeric parts are compared as digit strings, so
    /// arbitrarily large numbers never overflow.
    /// </summary>
    public sealed class SemVersion : IComparable<SemVersion>
    {
        /// <summary>
        /// core holds the three numeric parts, and pre holds the dot-separated prerelease
        /// identifiers, which is an empty array when there is no prerelease.
        /// </summary>
        string[] core, pre;
        public static SemVersion Parse(string text)
        {
            // A null text is matched as an empty string, which fails, so the length test after it
            // is never reached with null. Build metadata after '+' is matched but not captured, so
            // it has no effect on ordering.
            var m = Regex.Match(text ?? "", @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z");
            if (!m.Success || text.Length > 100) throw new IOException("UpdateSchema");
            string[] prerelease = m.Groups[4].Success ? m.Groups[4].Value.Split('.') : new string[0];
            // Rejects numeric prerelease identifiers with a leading zero, such as "1.0.0-01",
            // while still allowing "0" and alphanumeric identifiers like "0a".
            if (prerelease.Any(x => Regex.IsMatch(x, "\\A[0-9]+\\z") && x.Length > 1 && x[0] == '0')) throw new IOException("UpdateSchema");
            return new SemVersion { core = new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }, pre = prerelease };
        }
        /// <summary>
        /// Because leading zeros are excluded, a longer digit string is always the larger number:
        /// "10" against "9" compares lengths 2 and 1 and returns greater. Strings of equal length
        /// compare ordinally.
        /// </summary>
        static int CompareNumbers(string a, string b) { return a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length); }
        public int CompareTo(SemVersion other)
        {
            for (int i = 0; i < 3; i++) { int c = CompareNumbers(core[i], other.core[i]); if (c != 0) return c; }
            // If either side has no prerelease, the side without one ranks higher, so 1.0.0 is
            // greater than 1.0.0-beta. When both sides lack one, the result is 1 against 1, which
            // is equal.
            if (pre.Length == 0 || other.pre.Length == 0) return (pre.Length == 0 ? 1 : 0).CompareTo(other.pre.Length == 0 ? 1 : 0);
            for (int i = 0; i < Math.Min(pre.Length, other.pre.Length); i++)
            {
                bool left = Regex.IsMatch(pre[i], "\\A[0-9]+\\z"), right = Regex.IsMatch(other.pre[i], "\\A[0-9]+\\z");
                // Numeric identifiers rank below alphanumeric ones, so "1" is less than "alpha".
                // Two alphanumeric identifiers compare ordinally by character code.
                int c = left && right ? CompareNumbers(pre[i], other.pre[i]) : left != right ? (left ? -1 : 1) : string.CompareOrdinal(pre[i], other.pre[i]);
                if (c != 0) return c;
            }
            // When all shared identifiers are equal, the longer list wins, so 1.0.0-alpha is less
            // than 1.0.0-alpha.1.
            return pre.Length.CompareTo(other.pre.Length);
        }
    }

    /// <summary>
    /// Describes the downloadable archive: where it is, its exact byte length and the sha256 text
    /// that VerifyPackage compares against ModelStore.Hash.
    /// </summary>
    public sealed class UpdatePackage
    {
        public string url { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class UpdateManifest
    {
        public string version { get; set; }
        public string date { get; set; }
        public string minUpdaterVersion { get; set; }
        public Dictionary<string, string> notes { get; set; }
        public UpdatePackage package { get; set; }

        /// <summary>
        /// Base64-encoded key that Verify decodes and hands to CatalogSignature.Verify.
        /// </summary>
        const string SigningKey = "9IA06EU1gUpksoWXqcGHCY+Kkg7U+K9ya7WbUglTsvQ=";

        public static UpdateManifest Verify(byte[] bytes, byte[] signature, string current)
        {
            return VerifyWith(bytes, signature, current, Convert.FromBase64String(SigningKey));
        }

        /// <summary>
        /// The signature is checked on the raw bytes before any decoding or parsing takes place.
        /// Only then come the size cap, strict UTF-8 decoding, StrictJson.Check, validation against
        /// the embedded schema, typed deserialization and the field-level checks.
        /// </summary>
        static UpdateManifest VerifyWith(byte[] bytes, byte[] signature, string current, byte[] key)
        {
            if (!CatalogSignature.Verify(bytes, signature, key)) throw new IOException("UpdateSignature");
            try
            {
                if (bytes.Length > 64 * 1024) throw new IOException("UpdateSchema");
                // The second constructor argument makes invalid UTF-8 throw instead of being
                // replaced. The resulting DecoderFallbackException is an ArgumentException, so it
                // ends up as UpdateSchema.
                string text = new UTF8Encoding(false, true).GetString(bytes);
                StrictJson.Check(text);
                var schemaText = Encoding.UTF8.GetString(Catalog.Resource("MixSpeech.update.schema.json"));
                var schema = (Dictionary<string, object>)Catalog.Serializer.DeserializeObject(schemaText);
                Schema.Validate(Catalog.Serializer.DeserializeObject(text), schema);
                var manifest = Catalog.Serializer.Deserialize<UpdateManifest>(text);
                DateTime date;
                if (!DateTime.TryParseExact(manifest.date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new IOException("UpdateSchema");
                // Caps the package at 1 GiB (1L << 30 = 1073741824 bytes).
                if (manifest.package.bytes > 1L << 30) throw new IOException("UpdateSchema");
                UpdateTransport.Validate(new Uri(manifest.package.url));
                // A manifest whose version equals the current one is also rejected as a rollback,
                // because only a strictly newer version passes.
                if (SemVersion.Parse(manifest.version).CompareTo(SemVersion.Parse(current)) <= 0) throw new IOException("UpdateRollback");
                // The manifest may demand at most updater version 1.0.0; anything newer is
                // reported as UpdateRequiresUpdater.
                if (SemVersion.Parse(manifest.minUpdaterVersion).CompareTo(SemVersion.Parse("1.0.0")) > 0) throw new IOException("UpdateRequiresUpdater");
                return manifest;
            }
            catch (IOException e) { if (e.Message == "CatalogSchema") throw new IOException("UpdateSchema"); throw; }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is OverflowException)
            {
                // CatalogSchema errors from the shared validators are renamed to UpdateSchema in
                // the catch above. Parser, cast and overflow failures become UpdateSchema here, so
                // callers only ever see IOException codes.
                throw new IOException("UpdateSchema");
            }
        }
    }

    public static class UpdateTransport
    {
        /// <summary>
        /// Manifest location; Check appends ".sig" to it to fetch the detached signature.
        /// </summary>
        public const string Endpoint = "https://updates.example/mixvoice/update.json";

        /// <summary>
        /// Allows only absolute https on port 443 to one fixed host, with no user info, query or
        /// fragment. It is applied to the starting URL, to every redirect target and to the package
        /// URL taken from the manifest.
        /// </summary>
        public static void Validate(Uri uri)
        {
            bool ok = uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host == "updates.example" && uri.Port == 443 &&
                uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;
            if (!ok) throw new IOException("UpdateHost");
        }

        /// <summary>
        /// Follows redirects by hand (AllowAutoRedirect is false) so that each hop passes Validate,
        /// with at most five requests in total. A 200 response is returned open for the caller to
        /// dispose. Any other status that is not a redirect carrying a Location header fails as
        /// UpdateNetwork.
        /// </summary>
        static HttpWebResponse Open(Uri uri, string version, CancellationToken token)
        {
            for (int hop = 0; hop < 5; hop++)
            {
                token.ThrowIfCancellationRequested();
                Validate(uri);
                // The OR adds TLS 1.2 without removing protocols that are already enabled
                // process-wide.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET"; request.UserAgent = "MixVoice/" + version; request.AllowAutoRedirect = false;
                request.CookieContainer = null; request.Credentials = null; request.PreAuthenticate = false;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Timeout = request.ReadWriteTimeout = 15000;
                HttpWebResponse response;
                // If the token is cancelled while waiting for headers, the request is aborted. The
                // registration ends as soon as the response arrives.
                using (token.Register(request.Abort)) response = (HttpWebResponse)request.GetResponse();
                int status = (int)response.StatusCode;
                if (status == 200) return response;
                string location = response.Headers["Location"]; response.Dispose();
                if (!(status == 301 || status == 302 || status == 303 || status == 307 || status == 308) || string.IsNullOrEmpty(location))
                    throw new IOException("UpdateNetwork");
                // A relative Location is resolved against the current URI before it is validated.
                uri = new Uri(uri, location); Validate(uri);
            }
            // Reached only after five consecutive redirects.
            throw new IOException("UpdateNetwork");
        }

        /// <summary>
        /// Streams a response into output, enforcing maximum both on the declared ContentLength and
        /// on the running total. The declared length is -1 when unknown, which passes the first
        /// check. Progress is reported as a fraction of maximum rather than of the actual size:
        /// 32768 bytes received against a 65536 limit reports 0.5.
        /// </summary>
        public static void Fetch(string url, Stream output, long maximum, string version, IProgress<double> progress, CancellationToken token)
        {
            try
            {
                // Cancellation closes the response, which breaks a blocking Read. The catch below
                // then turns the resulting error into the cancellation exception.
                using (HttpWebResponse response = Open(new Uri(url), version, token))
                using (token.Register(response.Close))
                using (var input = response.GetResponseStream())
                {
                    if (response.ContentLength > maximum) throw new IOException("UpdateSize");
                    byte[] buffer = new byte[65536]; long total = 0; int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        total += n; if (total > maximum) throw new IOException("UpdateSize");
                        output.Write(buffer, 0, n);
                        if (progress != null) progress.Report((double)total / maximum);
                    }
                    // Catches a cancellation that arrives after the last chunk, so a cancelled
                    // download never returns normally.
                    token.ThrowIfCancellationRequested();
                }
            }
            catch
            {
                // Abort closes the socket mid-read; surface the cancellation the
                // caller asked for rather than a misleading network error.
                token.ThrowIfCancellationRequested();
                throw;
            }
        }

        /// <summary>
        /// Returns null when updates are disabled. Otherwise it returns the manifest (at most 65536
        /// bytes, matching the 64 KiB cap in VerifyWith) and the signature (at most 64 bytes),
        /// still unverified; SaveEnvelope performs the verification.
        /// </summary>
        public static byte[][] Check(bool enabled, string version, CancellationToken token)
        {
            if (!enabled) return null;
            var result = new byte[2][];
            for (int i = 0; i < 2; i++)
            {
                using (var body = new MemoryStream())
                {
                    Fetch(Endpoint + (i == 0 ? "" : ".sig"), body, i == 0 ? 65536 : 64, version, null, token);
                    result[i] = body.ToArray();
                }
            }
            return result;
        }
    }

    public static class UpdateFiles
    {
        /// <summary>
        /// Exact relative paths, compared ordinally, that make up an installation. Extract requires
        /// every one of them, Install moves them in this order and Recover walks them in reverse.
        /// </summary>
        public static readonly string[] Expected = new[] { "MixVoice.exe", "MixVoice.exe.config", "MixVoice.Updater.exe",
            "MixSpeech.dll", "BouncyCastle.Cryptography.dll", "THIRD_PARTY_NOTICES.md", "README-RU.txt", "README-EN.txt",
            "runtime/onnxruntime.dll", "runtime/onnxruntime_providers_shared.dll", "runtime/sherpa-onnx-c-api.dll",
            "runtime/sherpa-onnx-cxx-api.dll", "licenses/BouncyCastle-MIT.txt", "licenses/CC-BY-4.0.txt", "licenses/gigaam-LICENSE",
            "licenses/Nemotron-OpenMDW-1.1.txt", "licenses/onnxruntime-LICENSE", "licenses/sherpa-onnx-LICENSE", "licenses/whisper-LICENSE" };

        /// <summary>
        /// Nothing is written to disk unless Verify succeeds. Verify throws on any failure, so an
        /// invalid envelope leaves the download folder untouched.
        /// </summary>
        public static void SaveEnvelope(string download, byte[][] envelope, string current)
        {
            UpdateManifest.Verify(envelope[0], envelope[1], current);
            ModelPaths.RejectLinks(download); Directory.CreateDirectory(download);
            File.WriteAllBytes(ModelPaths.Within(download, "update.json"), envelope[0]);
            File.WriteAllBytes(ModelPaths.Within(download, "update.json.sig"), envelope[1]);
        }

        public static void VerifyPackage(string zip, UpdateManifest manifest)
        {
            ModelPaths.RejectLinks(zip);
            // The length is compared first as a cheap check before the whole file is hashed. The
            // hash comparison is exact, so letter case must match ModelStore.Hash output.
            if (new FileInfo(zip).Length != manifest.package.bytes) throw new IOException("UpdateSize");
            if (ModelStore.Hash(zip) != manifest.package.sha256) throw new IOException("UpdateHash");
        }

        public static string Extract(string zip, string application, UpdateManifest manifest, CancellationToken token)
        {
            VerifyPackage(zip, manifest);
            StoragePaths.CheckWritable(application);
            // The staging folder gets a random name inside the application folder, so concurrent
            // or leftover stages do not collide.
            string stage = Path.Combine(application, ".update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                    foreach (var entry in archive.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        string path = entry.FullName;
                        ModelPaths.Relative(path);
                        // An entry is accepted only if it is an Expected path or portable.flag.
                        // Duplicates are rejected case-insensitively, and entries whose Unix mode
                        // bits (the upper 16 bits of ExternalAttributes) mark a symbolic link
                        // (0xA000) are refused.
                        if (!(Expected.Contains(path, StringComparer.Ordinal) || path == "portable.flag") ||
                            !seen.Add(path) ||
                            (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new IOException("UpdateZip");
                        // Caps the total declared uncompressed size at 2 GiB (2L << 30 =
                        // 2147483648 bytes).
                        total += entry.Length; if (total > 2L << 30) throw new IOException("UpdateSize");
                        string destination = ModelPaths.Within(stage, path);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        using (var input = entry.Open())
                        using (var output = File.Create(destination))
                        {
                            byte[] buffer = new byte[65536]; long written = 0; int n;
                            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                // Stops as soon as an entry produces more bytes than its declared
                                // Length. The check after the loop then requires an exact match.
                                written += n; if (written > entry.Length) throw new IOException("UpdateZip");
                                output.Write(buffer, 0, n);
                            }
                            if (written != entry.Length) throw new IOException("UpdateZip");
                        }
                    }
                // Every Expected file must be present, while portable.flag is optional.
                if (Expected.Any(x => !seen.Contains(x))) throw new IOException("UpdateZip");
                return stage;
            }
            catch { Directory.Delete(stage, true); throw; }
        }

        /// <summary>
        /// Removes the .old backups and the transaction marker once an installed update no longer
        /// needs rolling back.
        /// </summary>
        public static void Cleanup(string application)
        {
            foreach (string item in Expected)
            {
                string backup = ModelPaths.Within(application, item) + ".old"; ModelPaths.RejectLinks(backup);
                if (File.Exists(backup)) File.Delete(backup);
            }
            string marker = ModelPaths.Within(application, "update.transaction");
            if (File.Exists(marker)) File.Delete(marker);
        }

        /// <summary>
        /// Rolls back an interrupted Install using the marker, which lists the Expected files that
        /// existed before installing. A marker larger than 8 KiB or naming unknown files stops with
        /// UpdatePending instead of acting.
        /// </summary>
        public static void Recover(string application)
        {
            string marker = ModelPaths.Within(application, "update.transaction");
            if (!File.Exists(marker)) return;
            if (new FileInfo(marker).Length > 8 * 1024) throw new IOException("UpdatePending");
            string[] replaced = File.ReadAllLines(marker);
            if (replaced.Any(x => !Expected.Contains(x, StringComparer.Ordinal))) throw new IOException("UpdatePending");
            // Walking in reverse undoes the moves in the opposite order to Install. A file with a
            // backup is restored. A file without one that was absent before the install is a new
            // addition and is deleted; for example, if README-RU.txt was not in the marker, the
            // installed copy goes.
            foreach (string item in Expected.Reverse())
            {
                string path = ModelPaths.Within(application, item), backup = path + ".old"; ModelPaths.RejectLinks(backup);
                if (File.Exists(backup)) { if (File.Exists(path)) File.Delete(path); File.Move(backup, path); }
                else if (!replaced.Contains(item) && File.Exists(path)) File.Delete(path);
            }
            File.Delete(marker);
        }

        /// <summary>
        /// Refuses to start while a marker or any .old backup from an earlier attempt remains. The
        /// marker is written before the first move, so Recover can tell which files are new if the
        /// process stops midway.
        /// </summary>
        public static void Install(string stage, string application, Action restart)
        {
            StoragePaths.CheckWritable(application); ModelPaths.CheckTree(stage);
            string marker = ModelPaths.Within(application, "update.transaction");
            if (File.Exists(marker) || Expected.Any(x => File.Exists(ModelPaths.Within(application, x) + ".old"))) throw new IOException("UpdatePending");
            var movedNew = new List<string>(); var movedOld = new List<string>();
            try
            {
                File.WriteAllLines(marker, Expected.Where(x => File.Exists(ModelPaths.Within(application, x))).ToArray());
                foreach (string item in Expected)
                {
                    string final = ModelPaths.Within(application, item), source = ModelPaths.Within(stage, item);
                    Directory.CreateDirectory(Path.GetDirectoryName(final));
                    // An existing file is renamed to .old rather than overwritten, which keeps it
                    // restorable.
                    if (File.Exists(final)) { File.Move(final, final + ".old"); movedOld.Add(item); }
                    File.Move(source, final); movedNew.Add(item);
                }
                // restart runs inside the try, so an exception from it also rolls the whole
                // install back.
                restart();
            }
            catch
            {
                // Rolls back in reverse: first the installed files are deleted, then every backup
                // is renamed back and the marker is removed, and finally the original exception is
                // rethrown.
                foreach (string item in ((IEnumerable<string>)movedNew).Reverse()) File.Delete(ModelPaths.Within(application, item));
                foreach (string item in ((IEnumerable<string>)movedOld).Reverse())
                {
                    string final = ModelPaths.Within(application, item);
                    File.Move(final + ".old", final);
                }
                File.Delete(marker);
                throw;
            }
        }
    }

    /// <summary>Bounded PCM, resampling and transcript merging.</summary>
    public sealed class PcmBuffer
    {
        private readonly float[] samples;
        private int count;
        public int Count { get { return count; } }
        public PcmBuffer(int capacity) { samples = new float[capacity]; }
        /// <summary>
        /// All checks run before anything is copied, so a rejected chunk leaves the buffer
        /// unchanged. Samples must be finite and within ±1.001, which allows slight overshoot above
        /// full scale.
        /// </summary>
        public void Add(float[] data)
        {
            if (data == null) throw new SpeechException(ErrorCode.InvalidAudio);
            if (data.Length > samples.Length - count) throw new SpeechException(ErrorCode.BufferLimit);
            foreach (float value in data)
            {
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1.001f) throw new SpeechException(ErrorCode.InvalidAudio);
            }
            Array.Copy(data, 0, samples, count, data.Length);
            count += data.Length;
        }
        public float[] ToArray()
        {
            var result = new float[count];
            Array.Copy(samples, result, count);
            return result;
        }
        public float[] Slice(int start, int length)
        {
            var result = new float[length];
            Array.Copy(samples, start, result, 0, length);
            return result;
        }
        public void Clear()
        {
            // The dictated audio must not outlive its use in plaintext.
            Array.Clear(samples, 0, count);
            count = 0;
        }
    }

    /// <summary>
    /// Converts a mono stream at 8–192 kHz to 16 kHz using windowed-sinc interpolation, carrying
    /// its position and unread input across calls.
    /// </summary>
    public sealed class MonoResampler
    {
        /// <summary>
        /// Radius is the kernel half-width in source samples. origin is the absolute index of
        /// pending[0], received is the total number of samples seen, and next is the fractional
        /// source position of the next output sample.
        /// </summary>
        const int Radius = 32; int sourceRate; long origin, received;
        double next; List<float> pending = new List<float>();
        public MonoResampler(int rate) { if (rate < 8000 || rate > 192000) throw new SpeechException(ErrorCode.InvalidAudio); sourceRate = rate; }
        public float[] Process(float[] mono, bool final)
        {
            pending.AddRange(mono); received += mono.Length;
            // step is the number of source samples per output sample; for example, 48000 Hz gives
            // 3. cutoff lowers the sinc bandwidth when downsampling, with a 0.94 margin; at 8000
            // Hz, min(1, 2) gives a cutoff of 0.94.
            var results = new List<float>(); double step = (double)sourceRate / 16000, cutoff = Math.Min(1, 16000d / sourceRate) * 0.94;
            // Outside the final call, an output is produced only once Radius samples beyond it
            // have arrived, so the right half of the kernel has data.
            while (next < received && (final || next + Radius < received))
            {
                double value = 0, weight = 0;
                long first = (long)Math.Floor(next);
                for (long i = first - Radius + 1; i <= first + Radius; i++)
                {
                    double distance = next - i;
                    if (Math.Abs(distance) >= Radius) continue;
                    double x = distance * cutoff;
                    double sinc = Math.Abs(x) < 1e-10 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
                    // The Hann window tapers the sinc to zero at ±Radius. Positions missing from
                    // pending add nothing to value but still add to weight.
                    double window = cutoff * sinc * (0.5 + 0.5 * Math.Cos(Math.PI * distance / Radius));
                    long index = i - origin; if (index >= 0 && index < pending.Count) value += window * pending[(int)index];
                    weight += window;
                }
                // Dividing by the summed weights gives unit gain for constant input, and the
                // result is clamped to [-1, 1].
                results.Add((float)Math.Max(-1, Math.Min(1, value / weight)));
                next += step;
            }
            // Samples more than Radius behind next can no longer be reached by any kernel, so they
            // are dropped and origin advances by the same count.
            int remove = (int)Math.Max(0, Math.Min(pending.Count, (long)next - Radius - origin));
            pending.RemoveRange(0, remove); origin += remove;
            return results.ToArray();
        }
        public void Clear() { for (int i = 0; i < pending.Count; i++) pending[i] = 0; pending.Clear(); }
    }
    public sealed class BufferedTranscript
    {
        /// <summary>
        /// stable is committed text; tail is the latest hypothesis, which may still be revised.
        /// </summary>
        string stable = "", tail = "";
        /// <summary>
        /// windowAnchor holds the keys of the first two words of the tail, and leadingWords counts
        /// the words that preceded the overlap in the last merged hypothesis. ReviseWindow uses
        /// both to realign a re-decoded window.
        /// </summary>
        string[] windowAnchor = Array.Empty<string>();
        /// <summary>
        /// A lastStart of -1 means Update has not been called yet.
        /// </summary>
        double lastStart = -1;
        int leadingWords = 0;
        double lastEnd = 0;
        public string Text { get { return (stable + " " + tail).Trim(); } }
        public string StableText { get { return stable; } }
        public string UnstableText { get { return tail; } }
        public void Clear() { stable = tail = ""; lastStart = -1; lastEnd = 0; windowAnchor = new string[] { }; leadingWords = 0; }
        /// <summary>
        /// Normalizes a word for matching: it lowercases the text and strips everything except
        /// letters and digits, so "Hello," becomes "hello" and pure punctuation becomes an empty
        /// string.
        /// </summary>
        static string Key(string text) { return Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{Nd}]", ""); }
        public string Append(string hypothesis)
        {
            // Passes -1 as the overlap, which skips the timed search and fallback, so only exact
            // suffix–prefix matching is used.
            return Merge(hypothesis, -1);
        }
        public string Update(string hypothesis, double start, double end)
        {
            if (lastStart < 0) tail = hypothesis.Trim();
            else if (start == lastStart) tail = ReviseWindow(hypothesis);
            else Merge(hypothesis, Math.Max(0, lastEnd - start) / Math.Max(0.001, lastEnd - lastStart));
            lastStart = start; lastEnd = end;
            return Text;
        }
        /// <summary>
        /// For a re-decoded window, looks for the anchor at each of the first five word positions
        /// and drops the words before it. Without a match, it drops leadingWords words instead.
        /// </summary>
        string ReviseWindow(string hypothesis)
        {
            string[] words = hypothesis.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (windowAnchor.Length > 0)
            {
                for (int i = 0; i < Math.Min(5, words.Length); i++)
                {
                    if (i + windowAnchor.Length <= words.Length && words.Skip(i).Take(windowAnchor.Length).Select(Key).SequenceEqual(windowAnchor))
                        return string.Join(" ", words.Skip(i));
                }
            }
            return string.Join(" ", words.Skip(Math.Min(leadingWords, words.Length)));
        }
        string Merge(string hypothesis, double fallbackOverlap)
        {
            var oldWords = tail.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var newWords = hypothesis.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int suffix = 0;
            if (fallbackOverlap >= 0)
            {
                // Estimates where the overlap begins in the old tail: 10 old words with an overlap
                // of 0.4 predict index 6, and the scan starts three words earlier, at index 3.
                int predicted = (int)(oldWords.Length * (1 - fallbackOverlap));
                int bestLength = 0, bestOld = 0, bestNew = 0, scanStart = Math.Max(0, predicted - 3);
                for (int o = scanStart; o < oldWords.Length; o++)
                {
                    for (int n = 0; n < Math.Min(newWords.Length, 5); n++)
                    {
                        int length = 0;
                        // A run stops at the first differing key or at a word whose key is empty,
                        // so punctuation alone never links two hypotheses.
                        while (o + length < oldWords.Length && n + length < newWords.Length &&
                            Key(oldWords[o + length]) == Key(newWords[n + length]) && Key(oldWords[o + length]).Length > 0) length++;
                        // Keeps the longest run of at least two matching words. Ties go to the
                        // start closest to the predicted index.
                        if (length >= 2 && (length > bestLength || (length == bestLength &&
                            Math.Abs(o - predicted) < Math.Abs(bestOld - predicted)))) { bestLength = length; bestOld = o; bestNew = n; }
                    }
                }
                if (bestLength >= 2)
                {
                    stable = (stable + " " + string.Join(" ", oldWords.Take(bestOld))).Trim();
                    // Bind the next audio-relative update to the overlap after the
                    // new hypothesis' residual prefix.
                    windowAnchor = newWords.Skip(bestNew).Take(2).Select(Key).ToArray();
                    leadingWords = bestNew;
                    tail = string.Join(" ", newWords.Skip(bestNew));
                    return Text;
                }
            }
            // Keeps the largest i for which the last i old keys equal the first i new keys.
            for (int i = 1; i <= Math.Min(oldWords.Length, newWords.Length); i++)
            {
                if (oldWords.Skip(oldWords.Length - i).Select(Key).SequenceEqual(newWords.Take(i).Select(Key))) suffix = i;
            }
            // When timed and nothing matched, that share of old words is assumed to be repeated:
            // 10 words at 0.4 drops Math.Ceiling(4.0) = 4. In the untimed case with no match,
            // every old word is committed.
            if (suffix == 0 && fallbackOverlap >= 0) suffix = Math.Min(oldWords.Length, (int)Math.Ceiling(oldWords.Length * fallbackOverlap));
            string keep = string.Join(" ", oldWords.Take(oldWords.Length - suffix));
            stable = (stable + " " + keep).Trim(); tail = hypothesis.Trim();
            windowAnchor = newWords.Take(2).Select(Key).ToArray(); leadingWords = 0;
            return Text;
        }
    }
}
