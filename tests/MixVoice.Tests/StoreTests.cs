using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MixSpeech;
using Xunit;

namespace MixVoice.Tests {
    // Stands in for a model server: serves one file on 127.0.0.1 and honours "Range: bytes=N-".
    sealed class FileServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly byte[] Data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        public readonly string Url;
        public string LastRange;

        public FileServer() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/model.bin";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    string range = LastRange = c.Request.Headers["Range"];
                    int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                    if (range != null) {
                        c.Response.StatusCode = 206;
                        c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (Data.Length - 1) + "/" + Data.Length);
                    }
                    c.Response.ContentLength64 = Data.Length - from;
                    try { c.Response.OutputStream.Write(Data, from, Data.Length - from); c.Response.Close(); } catch { }
                }
            });
        }
        public void Dispose() { listener.Close(); }
    }

    sealed class Cancelling : IProgress<DownloadProgress> {
        public readonly CancellationTokenSource Source = new CancellationTokenSource();
        public void Report(DownloadProgress p) { Source.Cancel(); }
    }

    public class StoreTests : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        readonly FileServer server = new FileServer();
        public void Dispose() { server.Dispose(); if (Directory.Exists(root)) Directory.Delete(root, true); }

        ModelStore Store(string sha256 = null) {
            CatalogModel m = Catalog.Serializer.Deserialize<CatalogModel>(Catalog.Serializer.Serialize(Catalog.Builtin().models[0]));
            m.id = "test-model"; m.revision = "r1";
            m.artifacts = new[] { new Artifact { url = server.Url, path = "model.bin", role = m.artifacts[0].role, bytes = server.Data.Length,
                sha256 = sha256 ?? ModelStoreHash(server.Data) } };
            return new ModelStore(root, new Catalog { models = new[] { m } });
        }
        static string ModelStoreHash(byte[] data) {
            string file = Path.GetTempFileName();
            try { File.WriteAllBytes(file, data); return ModelStore.Hash(file); } finally { File.Delete(file); }
        }
        string Partial { get { return Path.Combine(root, "test-model", ".partial-r1"); } }
        ModelInfo Installed(ModelStore store) {
            ModelDownloader.Ensure(store, "test-model", CancellationToken.None, null);
            return store.EnumerateInstalled().Single(m => m.Id == "test-model");
        }

        [Fact]
        public void HostilePathsAreRejected() {
            foreach (string hostile in new[] { "../escape", "/absolute", "C:/escape", "a/../b", "a\\b", "CON.onnx", "lpt1.tar.gz", "x:stream", "x.", "x ", "a//b" })
                Assert.Equal("UnsafeModelPath", Assert.Throws<IOException>(() => ModelPaths.Relative(hostile)).Message);
            Assert.Equal("sub/model.onnx", ModelPaths.Relative("sub/model.onnx"));
        }

        [Fact]
        public void DownloadResumesFromPartialFile() {
            Directory.CreateDirectory(Partial);
            File.WriteAllBytes(Path.Combine(Partial, "model.bin"), server.Data.Take(1000).ToArray());
            ModelInfo model = Installed(Store());
            Assert.Equal("bytes=1000-", server.LastRange);
            Assert.Equal(server.Data, File.ReadAllBytes(Path.Combine(model.Directory, "model.bin")));
            Assert.False(Directory.Exists(Partial));
        }

        [Fact]
        public void HashMismatchIsRefusedAndFileDropped() {
            ModelStore store = Store(new string('0', 64));
            Assert.Equal("ModelHashMismatch", Assert.Throws<IOException>(() => ModelDownloader.Ensure(store, "test-model", CancellationToken.None, null)).Message);
            Assert.False(File.Exists(Path.Combine(Partial, "model.bin")));
            Assert.Empty(store.EnumerateInstalled());
        }

        [Fact]
        public void CancelKeepsPartialUntilRemoved() {
            ModelStore store = Store();
            Cancelling progress = new Cancelling();
            Assert.ThrowsAny<OperationCanceledException>(() => ModelDownloader.Ensure(store, "test-model", progress.Source.Token, progress));
            Assert.True(new FileInfo(Path.Combine(Partial, "model.bin")).Length > 0);
            store.RemovePartial("test-model");
            Assert.False(Directory.Exists(Partial));
        }

        [Fact]
        public void LegacyParakeetFolderIsListed() {
            CatalogModel parakeet = Catalog.Builtin().models[0];
            string dir = Path.Combine(root, parakeet.id, SpeechEngine.ModelArchiveHash.Substring(0, 16));
            Directory.CreateDirectory(dir);
            // Without an installation record only lengths are compared, so sparse files suffice.
            foreach (Artifact a in parakeet.artifacts)
                using (FileStream f = File.Create(ModelPaths.Within(dir, a.path))) f.SetLength(a.bytes);
            File.WriteAllText(Path.Combine(dir, "verified.sha256"), SpeechEngine.ModelArchiveHash);
            Assert.Equal(dir, new ModelStore(root).EnumerateInstalled().Single().Directory);
        }

        [Fact]
        public void VerifyHashesEveryByte() {
            ModelStore store = Store();
            ModelInfo model = Installed(store);
            Assert.True(store.Verify(model, CancellationToken.None));
            byte[] damaged = (byte[])server.Data.Clone(); damaged[5] ^= 1;
            File.WriteAllBytes(Path.Combine(model.Directory, "model.bin"), damaged);
            Assert.False(store.Verify(model, CancellationToken.None));
        }

        [Fact]
        public void DeleteRefusedWhileInUse() {
            ModelStore store = Store();
            ModelInfo model = Installed(store);
            using (store.AcquireUse(model)) {
                Assert.Single(store.UseCheck(model));
                Assert.Equal("ModelBusy", Assert.Throws<IOException>(() => store.Delete(model)).Message);
            }
            Assert.Empty(store.UseCheck(model));
            store.Delete(model);
            Assert.False(Directory.Exists(model.Directory));
        }
    }
}
