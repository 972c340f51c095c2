using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MixSpeech {
    /// <summary>
    /// A model catalogue: the built-in one embedded in this assembly or a signed one accepted by
    /// CatalogUpdates. version only ever grows, which is what refuses rollbacks.
    /// </summary>
    public sealed class Catalog {
        public int version { get; set; }
        public CatalogModel[] models { get; set; }
        public List<Revocation> revocations { get; set; } = new List<Revocation>();

        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>Compared with each model's minAppVersion: the assembly version, 0.1.0.0 for 0.1.0.</summary>
        public static readonly Version AppVersion = typeof(Catalog).Assembly.GetName().Version;
        private static readonly Dictionary<string, object> CatalogSchema = Load("MixSpeech.catalog.schema.json");
        private static readonly Dictionary<string, object> ModelSchema = (Dictionary<string, object>)((Dictionary<string, object>)
            ((Dictionary<string, object>)CatalogSchema["properties"])["models"])["items"];

        /// <summary>
        /// The artifact roles each family's loader looks up; an artifact with another role belongs to
        /// a model of another family.
        /// </summary>
        private static readonly Dictionary<string, string[]> Roles = new Dictionary<string, string[]> {
            { "nemo-transducer", new[] { "encoder", "decoder", "joiner", "tokens" } },
            { "gigaam-rnnt", new[] { "encoder", "decoder", "joiner", "tokens" } },
            { "zipformer-online", new[] { "encoder", "decoder", "joiner", "tokens" } },
            { "nemotron-online", new[] { "encoder", "decoder", "joiner", "tokens" } },
            { "whisper", new[] { "encoder", "decoder", "tokens" } },
            { "gigaam-ctc", new[] { "model", "tokens" } },
        };

        public CatalogModel Find(string id) { return models.FirstOrDefault(m => m.id == id); }

        /// <summary>A null revision means the revision this catalogue offers.</summary>
        public bool IsRevoked(CatalogModel m, string revision = null) {
            return revocations.Any(r => r.id == m.id && r.revision == (revision ?? m.revision));
        }

        /// <summary>Parsed afresh on every call, so callers may change what they get.</summary>
        public static Catalog Builtin() { return Parse(Resource("MixSpeech.catalog.json")); }

        public static byte[] Resource(string name) {
            using (Stream s = typeof(Catalog).Assembly.GetManifestResourceStream(name)) {
                if (s == null) throw new IOException("CatalogSchema");
                using (MemoryStream copy = new MemoryStream()) { s.CopyTo(copy); return copy.ToArray(); }
            }
        }

        private static Dictionary<string, object> Load(string name) {
            return (Dictionary<string, object>)Serializer.DeserializeObject(Encoding.UTF8.GetString(Resource(name)));
        }

        /// <summary>
        /// The text must be strict JSON that meets the schema before it is deserialized, and every
        /// model must then pass ValidateModel.
        /// </summary>
        internal static Catalog Parse(byte[] data) {
            if (data.Length > 1 << 20) throw new IOException("CatalogSize");
            try {
                // Invalid UTF-8 throws an ArgumentException, caught below.
                string text = new UTF8Encoding(false, true).GetString(data);
                StrictJson.Check(text);
                Schema.Validate(Serializer.DeserializeObject(text), CatalogSchema);
                Catalog catalog = Serializer.Deserialize<Catalog>(text);
                foreach (CatalogModel m in catalog.models) ValidateModel(m);
                return catalog;
            } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) {
                throw new IOException("CatalogSchema");
            }
        }

        /// <summary>
        /// Checks one model, e.g. an installation record, against the catalogue schema's model entry,
        /// its family's artifact roles and the path rules. Archives are refused because the
        /// downloader stores each artifact as it arrives.
        /// </summary>
        public static void ValidateModel(CatalogModel m) {
            try {
                Schema.Validate(Serializer.DeserializeObject(Serializer.Serialize(m)), ModelSchema);
                string[] roles;
                if (!Roles.TryGetValue(m.family, out roles) || m.artifacts.Any(a => !roles.Contains(a.role))) throw new IOException("CatalogSchema");
                ModelPaths.Relative(m.id + "/" + m.revision);
                foreach (Artifact a in m.artifacts) {
                    ModelPaths.Relative(a.path);
                    if (Regex.IsMatch(new Uri(a.url).AbsolutePath, @"\.(zip|tar|tgz|gz|bz2|xz|7z)$", RegexOptions.IgnoreCase))
                        throw new IOException("CatalogArchiveUnsupported");
                }
            } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException) {
                throw new IOException("CatalogSchema");
            }
        }
    }

    /// <summary>
    /// The subset of JSON Schema the bundled schemas use: type, enum, required, properties,
    /// additionalProperties, items, minItems, maxItems, maxLength, pattern, minimum and maximum.
    /// Values are what JavaScriptSerializer.DeserializeObject returns.
    /// </summary>
    public static class Schema {
        public static void Validate(object value, Dictionary<string, object> schema) {
            object rule;
            if (schema.TryGetValue("type", out rule) && !Is(value, (string)rule)) Bad();
            if (schema.TryGetValue("enum", out rule) && !((object[])rule).Any(x => Equals(x, value))) Bad();
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null) {
                if (schema.TryGetValue("required", out rule) && ((object[])rule).Any(name => !map.ContainsKey((string)name))) Bad();
                schema.TryGetValue("properties", out rule);
                Dictionary<string, object> properties = rule as Dictionary<string, object> ?? new Dictionary<string, object>();
                schema.TryGetValue("additionalProperties", out rule);
                foreach (KeyValuePair<string, object> pair in map) {
                    object inner;
                    if (properties.TryGetValue(pair.Key, out inner)) Validate(pair.Value, (Dictionary<string, object>)inner);
                    else if (rule is Dictionary<string, object>) Validate(pair.Value, (Dictionary<string, object>)rule);
                    else if (false.Equals(rule)) Bad();
                }
            }
            object[] list = value as object[];
            if (list != null) {
                if (schema.TryGetValue("minItems", out rule) && list.Length < (int)rule) Bad();
                if (schema.TryGetValue("maxItems", out rule) && list.Length > (int)rule) Bad();
                if (schema.TryGetValue("items", out rule)) foreach (object item in list) Validate(item, (Dictionary<string, object>)rule);
            }
            string text = value as string;
            if (text != null) {
                if (schema.TryGetValue("maxLength", out rule) && text.Length > (int)rule) Bad();
                // A final $ becomes \z: as in JSON Schema, "a\n" must not match "^a$".
                if (schema.TryGetValue("pattern", out rule) && !Regex.IsMatch(text, Regex.Replace((string)rule, @"\$$", @"\z"), RegexOptions.CultureInvariant)) Bad();
            }
            if (Is(value, "number")) {
                decimal number = Convert.ToDecimal(value);
                if (schema.TryGetValue("minimum", out rule) && number < Convert.ToDecimal(rule)) Bad();
                if (schema.TryGetValue("maximum", out rule) && number > Convert.ToDecimal(rule)) Bad();
            }
        }

        private static bool Is(object value, string type) {
            switch (type) {
                case "object": return value is Dictionary<string, object>;
                case "array": return value is object[];
                case "string": return value is string;
                case "boolean": return value is bool;
                case "integer": return value is int || value is long;
                case "number": return value is int || value is long || value is decimal || value is double;
                default: return false;
            }
        }

        private static void Bad() { throw new IOException("CatalogSchema"); }
    }

    public static class CatalogSignature {
        /// <summary>Ed25519 over the exact bytes; a malformed key or signature is simply not valid.</summary>
        public static bool Verify(byte[] data, byte[] signature, byte[] publicKey) {
            if (data == null || signature == null || publicKey == null || signature.Length != 64 || publicKey.Length != 32) return false;
            try {
                Ed25519Signer verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(signature);
            } catch (ArgumentException) { return false; }
        }
    }

    /// <summary>What the engine may do with a model, read from its catalogue capabilities.</summary>
    public sealed class ModelCapabilities {
        public bool NativeStreaming { get; private set; }
        public bool LanguageHint { get; private set; }
        public RecognitionMode Mode { get; private set; }

        public ModelCapabilities(CatalogModel model) {
            Func<string, bool> flag = name => { bool on; return model.capabilities != null && model.capabilities.TryGetValue(name, out on) && on; };
            NativeStreaming = flag("streaming");
            LanguageHint = flag("languageHint");
            // Offline models preview by decoding windows of recent audio when they allow partials.
            Mode = NativeStreaming ? RecognitionMode.Streaming : flag("partials") ? RecognitionMode.BlockPartial : RecognitionMode.OfflineOnly;
        }
    }
}
