using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MixSpeech;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace MixVoice.Tests {
    public class CatalogTests : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        static HardwareProfile Machine() {
            return new HardwareProfile { LogicalCores = 8, PhysicalCores = 4, TotalMemory = 8L << 30, FreeMemory = 5L << 30,
                FreeDisk = 20L << 30, Avx2 = true, X64 = true, SupportedWindows = true };
        }

        [Fact]
        public void BuiltinCatalogValidatesAndRevokesByRevision() {
            Catalog catalog = Catalog.Builtin();
            Assert.Equal(12, catalog.models.Length);
            CatalogModel first = catalog.models[0];
            catalog.revocations.Add(new Revocation { id = first.id, revision = first.revision, reason = "test" });
            Assert.True(catalog.IsRevoked(first) && !catalog.IsRevoked(first, "older") && !catalog.IsRevoked(catalog.models[1], null));
            first.artifacts[0].url = "https://example.org/model.tar.bz2";
            Assert.Equal("CatalogArchiveUnsupported", Assert.Throws<IOException>(() => Catalog.ValidateModel(first)).Message);
        }

        [Fact]
        public void SignatureIsEd25519OverExactBytes() {
            Ed25519KeyPairGenerator generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var keys = generator.GenerateKeyPair();
            byte[] data = Encoding.UTF8.GetBytes("{}"), key = ((Ed25519PublicKeyParameters)keys.Public).GetEncoded();
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(true, keys.Private); signer.BlockUpdate(data, 0, data.Length);
            byte[] signature = signer.GenerateSignature();
            Assert.True(CatalogSignature.Verify(data, signature, key));
            Assert.False(CatalogSignature.Verify(Encoding.UTF8.GetBytes("{ }"), signature, key));
            Assert.False(CatalogSignature.Verify(data, signature.Take(63).ToArray(), key));
        }

        [Fact]
        public void UnsignedStoredCatalogueFallsBackToBuiltin() {
            Directory.CreateDirectory(root);
            File.WriteAllBytes(Path.Combine(root, "catalog.json"), Catalog.Resource("MixSpeech.catalog.json"));
            File.WriteAllBytes(Path.Combine(root, "catalog.json.sig"), new byte[64]);
            CatalogUpdates updates = new CatalogUpdates(root);
            Assert.Equal("CatalogSignature", updates.LastError);
            Assert.False(updates.Configured || updates.Refresh(CancellationToken.None));
            Assert.Equal(12, updates.Current.models.Length);
        }

        [Fact]
        public void OversizedDownloadIsRefusedAndNothingStored() {
            using (FileServer server = new FileServer()) {
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "catalog.source"), server.Url);
                CatalogUpdates updates = new CatalogUpdates(root);
                // The server answers the signature address with 300000 bytes too.
                Assert.Equal("CatalogSize", Assert.Throws<IOException>(() => updates.Refresh(CancellationToken.None)).Message);
                Assert.False(File.Exists(Path.Combine(root, "catalog.json")));
                Assert.Null(updates.LastError);
            }
        }

        [Fact]
        public void UpdateSchemaRefusesBadManifest() {
            var schema = (Dictionary<string, object>)Catalog.Serializer.DeserializeObject(Encoding.UTF8.GetString(Catalog.Resource("MixSpeech.update.schema.json")));
            string good = "{\"version\":\"0.2.0\",\"date\":\"2026-01-02\",\"minUpdaterVersion\":\"1.0.0\",\"notes\":{\"en\":\"x\"},"
                + "\"package\":{\"url\":\"https://updates.example/p.zip\",\"bytes\":5,\"sha256\":\"" + new string('a', 64) + "\"}}";
            Schema.Validate(Catalog.Serializer.DeserializeObject(good), schema);
            foreach (string bad in new[] { good.Replace("\"bytes\":5", "\"bytes\":\"5\""), good.Replace(new string('a', 64), new string('a', 64) + "\\n"),
                    good.Replace("\"notes\":{\"en\":\"x\"},", ""), good.Replace("\"en\":\"x\"", "\"en\":1"), good.Replace("}}", ",\"extra\":1}}") })
                Assert.Equal("CatalogSchema", Assert.Throws<IOException>(() => Schema.Validate(Catalog.Serializer.DeserializeObject(bad), schema)).Message);
        }

        [Fact]
        public void AdvisorHardLimits() {
            CatalogModel parakeet = Catalog.Builtin().models[0];
            HardwareProfile p = Machine();
            Assert.Equal(AdviceStatus.Recommended, HardwareAdvisor.Check(p, parakeet, false).Status);
            p.FreeDisk = 1;
            Assert.Equal(AdviceStatus.Unsafe, HardwareAdvisor.Check(p, parakeet, false).Status);
            Assert.Equal(AdviceStatus.Recommended, HardwareAdvisor.Check(p, parakeet, true).Status);
            p.FreeDisk = 0;
            Assert.Equal(AdviceStatus.Blocked, HardwareAdvisor.Check(p, parakeet, false).Status);
            p = Machine(); p.TotalMemory = 1L << 30;
            Assert.Equal(AdviceStatus.TooLarge, HardwareAdvisor.Check(p, parakeet, false).Status);
            p = Machine(); p.TotalMemory = 0;
            Assert.Equal(AdviceStatus.Unknown, HardwareAdvisor.Check(p, parakeet, false).Status);
            parakeet.benchmarkProfiles = new BenchmarkProfile[0];
            Assert.Equal("NotMeasured", HardwareAdvisor.Check(Machine(), parakeet, false).Reason);
        }

        [Fact]
        public void ProbeReadsFiguresWithoutCreatingTheFolder() {
            HardwareProfile p = HardwareProbe.Probe(root);
            Assert.True(p.LogicalCores > 0 && p.PhysicalCores > 0 && p.TotalMemory > 0 && p.FreeMemory > 0 && p.FreeDisk > 0);
            Assert.False(string.IsNullOrEmpty(p.Cpu) || string.IsNullOrEmpty(p.Windows));
            Assert.False(Directory.Exists(root));
        }
    }
}
