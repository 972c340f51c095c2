/*
 * Keeps installed speech models under Root/id/revision, decides which of them are usable, and
 * coordinates their use and removal between processes. A lock file per id, opened with no sharing,
 * serializes the steps that validate, lease or delete. An install counts as ready if an
 * installation.json record or a stamp file matches and the artifact sizes fit. While a model is in
 * use, the caller holds a lease file from AcquireUse. Holders checks those leases, so Delete
 * refuses a busy model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MixSpeech {
    public sealed class ModelStore {
        private readonly CatalogUpdates updates;
        private readonly Catalog overrideCatalog;

        public string Root { get; private set; }
        /// <summary>
        /// The override wins when it is non-null. Otherwise this returns whatever CatalogUpdates
        /// currently holds, so two reads can return different catalogs.
        /// </summary>
        public Catalog Catalog { get { return overrideCatalog ?? updates.Current; } }
        public CatalogUpdates Updates { get { return updates; } }
        public ModelStore(string root = null) : this(root ?? StoragePaths.ModelRoot, null) { }

        internal ModelStore(string root, Catalog catalog) {
            // Root is stored as a full path, so the comparison in ValidateInstalled against
            // Path.Combine(Root, ...) compares normalized forms.
            Root = Path.GetFullPath(root);
            updates = new CatalogUpdates(Root);
            overrideCatalog = catalog;
        }

        public CatalogModel[] EnumerateCatalog() {
            return Catalog.models.Where(m => m.Compatible).ToArray();
        }

        /// <summary>
        /// The model is validated before its id and revision are joined into a path under Root.
        /// </summary>
        internal string Destination(CatalogModel m) {
            MixSpeech.Catalog.ValidateModel(m);
            return ModelPaths.Within(Root, m.id + "/" + m.revision);
        }

        /// <summary>
        /// Disposing the returned stream releases the lock. The lock file sits in the id folder, so
        /// it covers every revision of that id. With FileShare.None, a second open of the file
        /// fails instead of waiting.
        /// </summary>
        internal IDisposable Gate(string id) {
            ModelPaths.Relative(id);
            string dir = ModelPaths.Within(Root, id);
            StoragePaths.CheckWritable(dir);
            string lockPath = Path.Combine(dir, ".store.lock");
            ModelPaths.RejectLinks(lockPath);
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        internal static string Hash(string file) {
            using (SHA256 sha = SHA256.Create()) using (FileStream s = File.OpenRead(file)) {
                // Produces lowercase hex with no dashes; for example, the bytes AB 01 become
                // "ab01", the same form as the catalog's sha256 strings.
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// With full false, only existence and byte length are checked. With full true, every file
        /// is also hashed. Cancellation is checked between artifacts, not during a hash. An empty
        /// artifact list returns true.
        /// </summary>
        internal static bool FilesMatch(string dir, CatalogModel model, bool full, CancellationToken token) {
            foreach (Artifact a in model.artifacts) {
                token.ThrowIfCancellationRequested();
                string p = ModelPaths.Within(dir, a.path);
                if (!File.Exists(p) || new FileInfo(p).Length != a.bytes
                    || (full && Hash(p) != a.sha256)) return false;
            }
            return true;
        }

        internal bool Ready(string dir, CatalogModel model) {
            try {
                ModelPaths.RejectLinks(dir);
                string recordPath = Path.Combine(dir, "installation.json");
                ModelPaths.RejectLinks(recordPath);
                CatalogModel imported;
                if (File.Exists(recordPath)) {
                    // A record larger than 64 KiB is treated as not ready and is never read.
                    if (new FileInfo(recordPath).Length > 65536) return false;
                    imported = MixSpeech.Catalog.Serializer.Deserialize<CatalogModel>(File.ReadAllText(recordPath));
                    MixSpeech.Catalog.ValidateModel(imported);
                    // Artifacts are compared in serialized form, so any difference in order or in
                    // any field makes the install not ready.
                    if (imported.id != model.id || imported.revision != Path.GetFileName(dir)
                        || MixSpeech.Catalog.Serializer.Serialize(imported.artifacts)
                        != MixSpeech.Catalog.Serializer.Serialize(model.artifacts)) return false;
                } else {
                    // Without a record, only this id is accepted. The folder name decides which
                    // stamp file must hold which value.
                    if (model.id != "parakeet-tdt-0.6b-v3-int8") return false;
                    bool parakeetSlug = Path.GetFileName(dir) == SpeechEngine.ModelArchiveHash.Substring(0, 16);
                    string stamp = Path.Combine(dir, parakeetSlug ? "verified.sha256" : "verified.files.sha256");
                    ModelPaths.RejectLinks(stamp);
                    // If the stamp is missing, FileInfo.Length throws FileNotFoundException, which
                    // is an IOException, so the catch below returns false.
                    if (new FileInfo(stamp).Length > 256 || File.ReadAllText(stamp).Trim()
                        != (parakeetSlug ? SpeechEngine.ModelArchiveHash : model.revision)) return false;
                }
                return FilesMatch(dir, model, false, CancellationToken.None);
            } catch (Exception e) {
                // Only these exception types mean "not ready"; any other exception propagates.
                if (e is IOException || e is UnauthorizedAccessException
                    || e is ArgumentException || e is InvalidOperationException) return false;
                throw;
            }
        }

        /// <summary>
        /// Walks two directory levels and skips dot-prefixed names, such as the .partial- staging
        /// folders.
        /// </summary>
        public ModelInfo[] EnumerateInstalled() {
            List<ModelInfo> models = new List<ModelInfo>();
            if (!Directory.Exists(Root)) return models.ToArray();
            ModelPaths.RejectLinks(Root);
            foreach (string parent in Directory.GetDirectories(Root)) {
                if (Path.GetFileName(parent).StartsWith(".")) continue;
                ModelPaths.RejectLinks(parent);
                foreach (string dir in Directory.GetDirectories(parent)) {
                    if (Path.GetFileName(dir).StartsWith(".")) continue;
                    bool legacyParakeet = Path.GetFileName(parent) == "parakeet-tdt-0.6b-v3-int8"
                        && Path.GetFileName(dir) == SpeechEngine.ModelArchiveHash.Substring(0, 16);
                    // The folder layout named by the first 16 characters of the archive hash maps
                    // to the first built-in model.
                    CatalogModel match = legacyParakeet ? MixSpeech.Catalog.Builtin().models[0]
                        : Catalog.models.FirstOrDefault(m => m.id == Path.GetFileName(parent)
                            && m.revision == Path.GetFileName(dir));
                    // If the catalog lacks this revision, the install's own record is used
                    // instead, so installs of revisions that are no longer listed still appear.
                    if (match == null) {
                        string record = Path.Combine(dir, "installation.json");
                        ModelPaths.RejectLinks(record);
                        try {
                            if (File.Exists(record) && new FileInfo(record).Length <= 65536) {
                                match = MixSpeech.Catalog.Serializer.Deserialize<CatalogModel>(File.ReadAllText(record));
                                MixSpeech.Catalog.ValidateModel(match);
                                if (match.id != Path.GetFileName(parent) || match.revision != Path.GetFileName(dir)) match = null;
                            }
                        } catch (Exception e) {
                            if (!(e is IOException) && !(e is ArgumentException)
                                && !(e is InvalidOperationException) && !(e is UnauthorizedAccessException)) throw;
                            match = null;
                        }
                    }
                    // Incompatible or unready installs are skipped without an error.
                    if (match == null || !match.Compatible || !Ready(dir, match)) continue;
                    models.Add(new ModelInfo(dir, match, Catalog.IsRevoked(match, Path.GetFileName(dir))));
                }
            }
            // This id sorts first, then the rest sort by id. Within one id, revisions present in
            // the current catalog come before the others.
            return models.OrderBy(m => m.Id == "parakeet-tdt-0.6b-v3-int8" ? 0 : 1)
                .ThenBy(m => m.Id).ThenByDescending(m => Catalog.models.Any(c => c.id == m.Id && c.revision == m.Revision)).ToArray();
        }

        internal void ValidateInstalled(ModelInfo model, bool allowRevoked = false) {
            // The directory must equal Root/id/revision, compared case-insensitively, its parent
            // folder must be named after the id, and the install must pass Ready.
            if (model == null || !Path.GetFullPath(model.Directory).Equals(
                    Path.Combine(Root, model.Id, model.Revision), StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(Path.GetDirectoryName(model.Directory)) != model.Id
                || !Ready(model.Directory, model.Definition))
                throw new IOException("ModelNotFound");
            // Revocation is checked separately, so Verify, UseCheck and Delete can still reach
            // revoked installs.
            if (!allowRevoked && Catalog.IsRevoked(model.Definition, model.Revision))
                throw new IOException("ModelRevoked");
        }

        public bool Verify(ModelInfo model, CancellationToken token) {
            // The full hash check runs while a lease is held, and it is allowed on revoked models.
            using (AcquireUse(model, true)) return FilesMatch(model.Directory, model.Definition, true, token);
        }
        public IDisposable AcquireUse(ModelInfo model) { return AcquireUse(model, false); }

        private IDisposable AcquireUse(ModelInfo model, bool allowRevoked) {
            // The gate is held only while the lease is created. A Delete, which also takes the
            // gate, therefore either runs first or sees the lease.
            using (Gate(model.Id)) {
                ValidateInstalled(model, allowRevoked);
                // The process id plus a GUID makes each lease name unique, and CreateNew fails
                // rather than reuse an existing file.
                string lease = Path.Combine(model.Directory, ".use-" + Process.GetCurrentProcess().Id
                    + "-" + Guid.NewGuid().ToString("N"));
                // DeleteOnClose removes the lease when the caller disposes it. FileShare.Read lets
                // Holders read the identity while the lease is held.
                FileStream s = new FileStream(lease, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096,
                    FileOptions.DeleteOnClose);
                byte[] identity = Encoding.UTF8.GetBytes(Process.GetCurrentProcess().ProcessName + " PID "
                    + Process.GetCurrentProcess().Id);
                s.Write(identity, 0, identity.Length);
                // The identity is flushed to disk before returning, so Holders can read it from
                // another process.
                s.Flush(true);
                return s;
            }
        }

        public string[] UseCheck(ModelInfo model) {
            using (Gate(model.Id)) { ValidateInstalled(model, true); return Holders(model.Directory); }
        }

        /// <summary>
        /// An exclusive open succeeds only if no one holds the lease, so the stale file is deleted.
        /// If the open fails, the holder's identity (up to 256 characters) is read. If even that
        /// fails, "ModelBusy" is reported. Both callers hold the gate.
        /// </summary>
        private static string[] Holders(string dir) {
            List<string> holders = new List<string>();
            foreach (string lease in Directory.GetFiles(dir, ".use-*")) {
                ModelPaths.RejectLinks(lease);
                try {
                    using (FileStream exclusive = new FileStream(lease, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.None)) { }
                    File.Delete(lease);
                } catch (IOException) {
                    try {
                        using (FileStream shared = new FileStream(lease, FileMode.Open,
                            FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (StreamReader reader = new StreamReader(shared)) {
                            char[] buffer = new char[256];
                            holders.Add(new string(buffer, 0, reader.Read(buffer, 0, buffer.Length)));
                        }
                    } catch (IOException) { holders.Add("ModelBusy"); }
                }
            }
            return holders.ToArray();
        }

        public void Delete(ModelInfo model) {
            using (Gate(model.Id)) {
                ValidateInstalled(model, true);
                // Any live lease blocks deletion. Stale leases were already removed by Holders.
                if (Holders(model.Directory).Length != 0) throw new IOException("ModelBusy");
                ModelPaths.CheckTree(model.Directory);
                Directory.Delete(model.Directory, true);
            }
        }

        /// <summary>
        /// Removes the staging folder for the catalog's current revision of id. An unknown id
        /// throws ModelNotFound, and a missing folder does nothing.
        /// </summary>
        public void RemovePartial(string id) {
            CatalogModel model = Catalog.Find(id);
            if (model == null) throw new IOException("ModelNotFound");
            using (Gate(id)) {
                string tmp = Path.Combine(Root, id, ".partial-" + model.revision);
                if (Directory.Exists(tmp)) {
                    ModelPaths.CheckTree(tmp);
                    Directory.Delete(tmp, true);
                }
            }
        }
    }
}
