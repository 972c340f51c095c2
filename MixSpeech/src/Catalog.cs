/*
 * Defines the shapes that JavaScriptSerializer fills from model-catalog JSON: models with their
 * downloadable artifacts and benchmark profiles, plus revocation entries. The lowercase property
 * names mirror the JSON keys. Properties marked ScriptIgnore are computed and are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;

namespace MixSpeech
{
    /// <summary>
    /// One downloadable file of a model: its URL, exact byte length, sha256, target path and role.
    /// </summary>
    public sealed class Artifact
    {
        public string url { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public string path { get; set; }
        public string role { get; set; }
    }

    public sealed class CatalogModel
    {
        public string id { get; set; }
        public string revision { get; set; }
        public string family { get; set; }
        public string displayName { get; set; }
        public string descriptionKey { get; set; }
        public string upstreamUrl { get; set; }
        public string licenseId { get; set; }
        public string licenseUrl { get; set; }
        public string attribution { get; set; }
        public string backendId { get; set; }
        public string backendMinVersion { get; set; }
        public string format { get; set; }
        public string quantization { get; set; }
        public string[] languages { get; set; }
        public Dictionary<string, bool> capabilities { get; set; }
        public Dictionary<string, object> requirements { get; set; }
        public BenchmarkProfile[] benchmarkProfiles { get; set; }
        public Artifact[] artifacts { get; set; }
        public string status { get; set; }
        public string minAppVersion { get; set; }
        public int catalogSchemaVersion { get; set; }
        public string[] categories { get; set; }

        public int featureDim { get; set; }
        /// <summary>
        /// The sum of the declared sizes of all artifacts.
        /// </summary>
        [ScriptIgnore] public long DiskBytes { get { return artifacts.Sum(a => a.bytes); } }
        /// <summary>
        /// Both versions are parsed with System.Version, which needs two to four numeric components
        /// and has no prerelease part. The backend limit is compared against a fixed 2.0.3.
        /// </summary>
        [ScriptIgnore] public bool Compatible { get { return new Version(minAppVersion) <= Catalog.AppVersion && new Version(backendMinVersion) <= new Version("2.0.3"); } }
    }

    public sealed class BenchmarkProfile
    {
        public string source { get; set; }
        public string date { get; set; }
        public string hardware { get; set; }
        public double medianMs { get; set; }
        public double maximumMs { get; set; }
        public double privateWorkingSetMiB { get; set; }
        public double privateBytesMiB { get; set; }
    }

    /// <summary>
    /// Pairs a model id and revision with a reason.
    /// </summary>
    public sealed class Revocation
    {
        public string id { get; set; }
        public string revision { get; set; }
        public string reason { get; set; }
    }
}
