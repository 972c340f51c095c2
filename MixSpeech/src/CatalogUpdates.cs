using System;
using System.IO;
using System.Net;
using System.Threading;

namespace MixSpeech {
    /// <summary>
    /// The catalogue in use: the last signed catalogue accepted into the model folder, else the
    /// built-in one. Refreshing needs a source address in catalog.source in that folder; the
    /// address serves the catalogue and address + ".sig" its Ed25519 signature.
    /// </summary>
    public sealed class CatalogUpdates {
        // The release key that also signs update manifests.
        const string SigningKey = "9IA06EU1gUpksoWXqcGHCY+Kkg7U+K9ya7WbUglTsvQ=";

        private readonly string root, source;

        public Catalog Current { get; private set; }
        /// <summary>The error code that made a stored catalogue unusable, or null.</summary>
        public string LastError { get; private set; }
        public bool Configured { get { return source != null; } }

        public CatalogUpdates(string modelRoot) {
            root = modelRoot;
            Catalog builtin = Catalog.Builtin();
            try {
                string sourcePath = Stored("catalog.source", 2048);
                source = sourcePath == null ? null : System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(sourcePath)).Trim();
                if (source == "") source = null;
                string catalogPath = Stored("catalog.json", 1 << 20), signaturePath = Stored("catalog.json.sig", 64);
                // Only a stored catalogue older than the built-in one is a rollback: after an update
                // of the program, the built-in catalogue may be the newer.
                if (catalogPath != null) Current = Accept(File.ReadAllBytes(catalogPath), signaturePath == null ? null : File.ReadAllBytes(signaturePath), builtin.version - 1);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                LastError = ErrorMessages.Code(e);
            }
            if (Current == null) Current = builtin;
        }

        /// <summary>A stored file's path, or null when absent; a file over maximum bytes is refused.</summary>
        private string Stored(string name, int maximum) {
            string path = Path.Combine(root, name);
            ModelPaths.RejectLinks(path);
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > maximum) throw new IOException("CatalogSize");
            return path;
        }

        /// <summary>The signature is checked before the bytes are parsed at all.</summary>
        private static Catalog Accept(byte[] data, byte[] signature, int after) {
            if (!CatalogSignature.Verify(data, signature, Convert.FromBase64String(SigningKey))) throw new IOException("CatalogSignature");
            Catalog catalog = Catalog.Parse(data);
            if (catalog.version <= after) throw new IOException("CatalogRollback");
            return catalog;
        }

        /// <summary>
        /// Fetches, verifies and stores a newer catalogue. False without a configured source, with
        /// no network use; any refusal throws and keeps the current catalogue.
        /// </summary>
        public bool Refresh(CancellationToken token) {
            if (source == null) return false;
            byte[] data = Fetch(source, 1 << 20, token), signature = Fetch(source + ".sig", 64, token);
            Catalog accepted = Accept(data, signature, Current.version);
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "catalog.json");
            ModelPaths.RejectLinks(path); ModelPaths.RejectLinks(path + ".sig");
            // A write cut short leaves a pair that fails its signature, so the next start falls
            // back to the built-in catalogue and reports it.
            File.WriteAllBytes(path, data); File.WriteAllBytes(path + ".sig", signature);
            Current = accepted; LastError = null;
            return true;
        }

        private static byte[] Fetch(string url, int maximum, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            WebRequest request = WebRequest.Create(url);
            request.Timeout = 15000;
            try {
                // Aborting the request lets cancellation interrupt a blocking call.
                using (token.Register(request.Abort))
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream()) {
                    byte[] buffer = new byte[65536];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                        output.Write(buffer, 0, n);
                        if (output.Length > maximum) throw new IOException("CatalogSize");
                    }
                    token.ThrowIfCancellationRequested();
                    return output.ToArray();
                }
            } catch {
                token.ThrowIfCancellationRequested();
                throw;
            }
        }
    }
}
