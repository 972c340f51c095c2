using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Utilities.Bzip2;

namespace MixSpeech {
    public static class ModelDownloader {
        // The archive the recommended model was first installed from; SpeechEngine.ModelArchiveHash
        // is its SHA-256.
        private const string ArchiveUrl = "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8.tar.bz2";

        public static string DefaultRoot { get { return StoragePaths.ModelRoot; } }

        /// <summary>
        /// Downloads a catalogue model into its .partial- folder, which survives cancellation so a
        /// later call resumes, and moves the checked files to their revision folder in one step.
        /// </summary>
        public static void Ensure(ModelStore store, string id, CancellationToken token, IProgress<DownloadProgress> progress) {
            CatalogModel model = store.Catalog.Find(id);
            if (model == null) throw new IOException("ModelNotFound");
            string target = store.Destination(model);
            using (store.Gate(id)) {
                if (store.Ready(target, model)) return;
                string tmp = ModelPaths.Within(store.Root, id + "/.partial-" + model.revision);
                ModelPaths.RejectLinks(tmp);
                long done = 0;
                foreach (Artifact a in model.artifacts) {
                    string file = ModelPaths.Within(tmp, a.path);
                    ModelPaths.RejectLinks(file);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    long before = done;
                    Fetch(a.url, file, a.bytes, token, (n, total) => {
                        if (progress != null) progress.Report(new DownloadProgress { CompletedBytes = before + n, TotalBytes = model.DiskBytes });
                    });
                    // Only the bad file goes; the others stay for the next attempt.
                    if (new FileInfo(file).Length != a.bytes || ModelStore.Hash(file) != a.sha256) {
                        File.Delete(file);
                        throw new IOException("ModelHashMismatch");
                    }
                    done += a.bytes;
                }
                File.WriteAllText(Path.Combine(tmp, "installation.json"), Catalog.Serializer.Serialize(model));
                Replace(tmp, target);
            }
        }

        /// <summary>
        /// Installs the recommended model from its archive into the folder named after the
        /// archive hash, marked by a verified.sha256 stamp instead of an installation record.
        /// </summary>
        public static void Install(string root, IProgress<double> progress, CancellationToken token) {
            // Checked before the store creates any folder.
            token.ThrowIfCancellationRequested();
            CatalogModel model = Catalog.Builtin().models[0];
            string slug = SpeechEngine.ModelArchiveHash.Substring(0, 16);
            ModelStore store = new ModelStore(root);
            string target = ModelPaths.Within(store.Root, model.id + "/" + slug);
            using (store.Gate(model.id)) {
                if (store.Ready(target, model)) return;
                string tmp = ModelPaths.Within(store.Root, model.id + "/.partial-" + slug), archive = Path.Combine(tmp, "model.tar.bz2");
                ModelPaths.RejectLinks(tmp);
                Directory.CreateDirectory(tmp);
                Fetch(ArchiveUrl, archive, -1, token, (n, total) => { if (progress != null && total > 0) progress.Report((double)n / total); });
                if (ModelStore.Hash(archive) != SpeechEngine.ModelArchiveHash) {
                    File.Delete(archive);
                    throw new IOException("ModelHashMismatch");
                }
                using (Stream input = new CBZip2InputStream(File.OpenRead(archive)))
                    Untar(input, tmp, model.artifacts.Select(a => a.path).ToArray(), token);
                File.Delete(archive);
                File.WriteAllText(Path.Combine(tmp, "verified.sha256"), SpeechEngine.ModelArchiveHash);
                if (!ModelStore.FilesMatch(tmp, model, false, token)) throw new IOException("ModelHashMismatch");
                Replace(tmp, target);
            }
        }

        /// <summary>
        /// A target that exists here failed Ready, so it is a damaged install and is replaced.
        /// </summary>
        private static void Replace(string tmp, string target) {
            if (Directory.Exists(target)) {
                ModelPaths.CheckTree(target);
                Directory.Delete(target, true);
            }
            Directory.Move(tmp, target);
        }

        /// <summary>
        /// A 200 carries the whole file, so writing starts over. A 206 is usable only when it
        /// starts at the offset that was asked for.
        /// </summary>
        public static long ResumeOffset(int status, string contentRange, long requested) {
            if (status == 200) return 0;
            if (status == 206 && contentRange != null && contentRange.StartsWith("bytes " + requested + "-", StringComparison.Ordinal)) return requested;
            throw new IOException("ModelNetwork");
        }

        /// <summary>
        /// Continues a shorter file with a Range request. With expected below 0 the length is
        /// unknown, so the download always starts over.
        /// </summary>
        private static void Fetch(string url, string file, long expected, CancellationToken token, Action<long, long> progress) {
            long have = expected >= 0 && File.Exists(file) ? new FileInfo(file).Length : 0;
            // A longer file is not a prefix of this one.
            if (have > expected) have = 0;
            if (have == expected) { progress(have, expected); return; }
            token.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = 15000;
            if (have > 0) request.AddRange(have);
            try {
                // Aborting the request lets cancellation interrupt a blocking call.
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream()) {
                    long offset = ResumeOffset((int)response.StatusCode, response.Headers["Content-Range"], have);
                    if (response.ContentLength > new DriveInfo(Path.GetPathRoot(file)).AvailableFreeSpace) throw new IOException("ModelDiskSpace");
                    long total = expected >= 0 ? expected : response.ContentLength;
                    using (FileStream output = new FileStream(file, offset == 0 ? FileMode.Create : FileMode.Append)) {
                        byte[] buffer = new byte[65536];
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, n);
                            progress(output.Length, total);
                        }
                    }
                }
            } catch {
                // An abort surfaces as a network error; report the cancellation instead.
                token.ThrowIfCancellationRequested();
                throw;
            }
        }

        /// <summary>
        /// Writes the regular files of a tar stream whose path below the archive's top folder is
        /// one of wanted; all other entries are skipped.
        /// </summary>
        private static void Untar(Stream tar, string dir, string[] wanted, CancellationToken token) {
            byte[] header = new byte[512], buffer = new byte[65536];
            while (Read(tar, header, 512) == 512 && header[0] != 0) {
                string name = Field(header, 0, 100);
                long size = Convert.ToInt64(Field(header, 124, 12).Trim(), 8), left = (size + 511) / 512 * 512;
                string path = name.Substring(name.IndexOf('/') + 1);
                bool keep = (header[156] == '0' || header[156] == 0) && wanted.Contains(path);
                using (Stream output = keep ? File.Create(ModelPaths.Within(dir, path)) : Stream.Null) {
                    for (long written = 0; left > 0; ) {
                        token.ThrowIfCancellationRequested();
                        int n = Read(tar, buffer, (int)Math.Min(buffer.Length, left));
                        if (n == 0) throw new IOException("ModelHashMismatch");
                        // Entries are padded to 512 bytes; the padding is not file data.
                        output.Write(buffer, 0, (int)Math.Max(0, Math.Min(n, size - written)));
                        written += n; left -= n;
                    }
                }
            }
        }

        private static string Field(byte[] header, int offset, int length) {
            return Encoding.ASCII.GetString(header, offset, length).Split('\0')[0];
        }

        private static int Read(Stream s, byte[] buffer, int count) {
            int total = 0, n;
            while (total < count && (n = s.Read(buffer, total, count - total)) > 0) total += n;
            return total;
        }
    }
}
