using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MixSpeech;

namespace MixVoice.Tests {
    /// <summary>
    /// A CTC model small enough to write by hand: its logits are the mean log-mel feature of each
    /// frame for the word and -8 for blank, so every loud burst of audio becomes one word and
    /// silence (about -16) none. The ONNX file is encoded here as raw protobuf.
    /// </summary>
    static class TinyModel {
        const int FeatureDim = 64;
        const string Tokens = "\u2581hi 0\n<blk> 1\n";

        static byte[] Varint(ulong v) {
            var b = new List<byte>();
            for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
            b.Add((byte)v);
            return b.ToArray();
        }
        static byte[] Field(int field, ulong value) { return Varint((ulong)field << 3).Concat(Varint(value)).ToArray(); }
        static byte[] Field(int field, params byte[][] parts) {
            byte[] body = parts.SelectMany(p => p).ToArray();
            return Varint((ulong)field << 3 | 2).Concat(Varint((ulong)body.Length)).Concat(body).ToArray();
        }
        static byte[] Field(int field, string text) { return Field(field, Encoding.UTF8.GetBytes(text)); }
        // ValueInfoProto with a tensor type of the given element type and no shape.
        static byte[] Value(int field, string name, int type) { return Field(field, Field(1, name), Field(2, Field(1, Field(1, (ulong)type)))); }
        static byte[] Tensor(string name, float[] data, params int[] dims) {
            return Field(5, dims.Select(d => Field(1, (ulong)d)).Concat(new[] { Field(2, 1), Field(8, name),
                Field(9, data.SelectMany(BitConverter.GetBytes).ToArray()) }).ToArray());
        }
        static byte[] Node(string op, string[] inputs, string output, params byte[][] attributes) {
            return Field(1, inputs.Select(i => Field(1, i)).Concat(new[] { Field(2, output), Field(4, op) }).Concat(attributes).ToArray());
        }
        static byte[] Metadata(string key, string value) { return Field(14, Field(1, key), Field(2, value)); }

        // features (1, 64, T) → Transpose → MatMul (64, 2) → Add → logits (1, T, 2). The metadata
        // is what sherpa-onnx reads from a NeMo CTC model; is_giga_am selects GigaAM's 64-bin features.
        static byte[] Onnx() {
            float[] weights = Enumerable.Range(0, FeatureDim * 2).Select(i => i % 2 == 0 ? 1f / FeatureDim : 0f).ToArray();
            byte[] graph = Field(7,
                Node("Transpose", new[] { "audio_signal" }, "frames", Field(5, Field(1, "perm"), Field(20, 7), Field(8, 0), Field(8, 2), Field(8, 1))),
                Node("MatMul", new[] { "frames", "weights" }, "scores"),
                Node("Add", new[] { "scores", "bias" }, "logits"),
                Field(2, "tiny"), Tensor("weights", weights, FeatureDim, 2), Tensor("bias", new[] { 0f, -8f }, 2),
                Value(11, "audio_signal", 1), Value(11, "length", 7), Value(12, "logits", 1));
            return Field(1, 7).Concat(Field(8, Field(1, ""), Field(2, 13))).Concat(graph)
                .Concat(Metadata("vocab_size", "2")).Concat(Metadata("subsampling_factor", "1"))
                .Concat(Metadata("is_giga_am", "1")).ToArray();
        }

        /// <summary>
        /// Installs the model as tiny-ctc revision 1 under root. No catalogue lists it, so the store
        /// accepts it through its installation record, a copy of the built-in CTC entry.
        /// </summary>
        public static void Install(string root) {
            string dir = Path.Combine(root, "tiny-ctc", "1");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "model.onnx"), Onnx());
            File.WriteAllText(Path.Combine(dir, "tokens.txt"), Tokens);
            CatalogModel model = Catalog.Builtin().models.First(m => m.family == "gigaam-ctc");
            model.id = "tiny-ctc"; model.revision = "1";
            model.artifacts = new[] { "model.onnx", "tokens.txt" }.Select(name => new Artifact {
                url = "http://127.0.0.1/" + name, path = name, role = name == "model.onnx" ? "model" : "tokens",
                bytes = new FileInfo(Path.Combine(dir, name)).Length, sha256 = ModelStore.Hash(Path.Combine(dir, name))
            }).ToArray();
            File.WriteAllText(Path.Combine(dir, "installation.json"), Catalog.Serializer.Serialize(model));
        }
    }
}
