using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MixSpeech {
    /// <summary>Sizes are bytes; a figure the probe could not read stays 0.</summary>
    public sealed class HardwareProfile {
        public string Cpu { get; set; }
        public string Gpu { get; set; }
        public string Windows { get; set; }
        public int LogicalCores { get; set; }
        public int PhysicalCores { get; set; }
        public long TotalMemory { get; set; }
        public long FreeMemory { get; set; }
        public long FreeDisk { get; set; }
        public bool Avx2 { get; set; }
        public bool X64 { get; set; }
        public bool SupportedWindows { get; set; }
    }

    /// <summary>
    /// Callers use several names for one verdict; the aliases share a value. Blocked models can't
    /// be downloaded or chosen, Unsafe ones may fail, Slow ones work but lag.
    /// </summary>
    public enum AdviceStatus {
        Unknown, Recommended, Suitable, Slow, Unsafe, Blocked,
        NotRecommended = Unsafe, Block = Blocked, TooLarge = Blocked, Incompatible = Blocked
    }

    /// <summary>
    /// Reason says which rule decided Status: UnsupportedWindows, Not64Bit, NotMeasured, NoFreeDisk,
    /// HardwareUnknown, TooLittleMemory, LowDisk, FewCores, LowMemory, NoAvx2, BusyMemory or Fits.
    /// Value is the figure the rule compared against: bytes, or cores for FewCores, else 0.
    /// </summary>
    public sealed class ModelAdvice {
        public AdviceStatus Status { get; private set; }
        public string Reason { get; private set; }
        public long Value { get; private set; }
        internal ModelAdvice(AdviceStatus status, string reason, long value) { Status = status; Reason = reason; Value = value; }
    }

    public static class HardwareAdvisor {
        private static long Requirement(CatalogModel m, string name, long unit) { return Convert.ToInt64(m.requirements[name]) * unit; }

        /// <summary>
        /// Rules in order, first match wins. An installed model needs no disk. Memory needs come from
        /// the model's requirements and its largest measured working set.
        /// </summary>
        public static ModelAdvice Check(HardwareProfile p, CatalogModel m, bool installed) {
            const long MiB = 1 << 20;
            if (!p.SupportedWindows) return new ModelAdvice(AdviceStatus.Unsafe, "UnsupportedWindows", 0);
            if (!p.X64) return new ModelAdvice(AdviceStatus.Incompatible, "Not64Bit", 0);
            if (m.benchmarkProfiles.Length == 0) return new ModelAdvice(AdviceStatus.Blocked, "NotMeasured", 0);
            if (!installed && p.FreeDisk <= 0) return new ModelAdvice(AdviceStatus.Blocked, "NoFreeDisk", m.DiskBytes);
            if (p.TotalMemory <= 0 || p.LogicalCores <= 0) return new ModelAdvice(AdviceStatus.Unknown, "HardwareUnknown", 0);
            long minimum = Requirement(m, "minimumMemoryMiB", MiB), recommended = Requirement(m, "recommendedMemoryMiB", MiB);
            long cores = Requirement(m, "recommendedCores", 1), working = (long)(m.benchmarkProfiles.Max(b => b.privateWorkingSetMiB) * MiB);
            if (p.TotalMemory < minimum) return new ModelAdvice(AdviceStatus.TooLarge, "TooLittleMemory", minimum);
            if (!installed && p.FreeDisk < m.DiskBytes) return new ModelAdvice(AdviceStatus.Unsafe, "LowDisk", m.DiskBytes);
            if (p.LogicalCores < cores) return new ModelAdvice(AdviceStatus.Slow, "FewCores", cores);
            if (p.TotalMemory < recommended) return new ModelAdvice(AdviceStatus.Slow, "LowMemory", recommended);
            if (!p.Avx2) return new ModelAdvice(AdviceStatus.Slow, "NoAvx2", 0);
            if (p.FreeMemory < working) return new ModelAdvice(AdviceStatus.Suitable, "BusyMemory", working);
            return new ModelAdvice(AdviceStatus.Recommended, "Fits", working);
        }

        /// <summary>
        /// A ready high-accuracy model that covers every language of the current one and suits this
        /// computer, or null when the current model is already one of them.
        /// </summary>
        public static CatalogModel Improvement(CatalogModel current, CatalogModel[] candidates, HardwareProfile p) {
            if (current.categories.Contains("accuracy")) return null;
            return candidates.FirstOrDefault(m => m.id != current.id && m.status == "ready" && m.categories.Contains("accuracy")
                && current.languages.All(l => m.languages.Contains(l)) && Check(p, m, false).Status is AdviceStatus.Recommended or AdviceStatus.Suitable);
        }
    }

    /// <summary>
    /// Reads the computer through WMI. Where WMI is missing, as under Mono, runtime and /proc
    /// figures stand in. Nothing is written.
    /// </summary>
    public static class HardwareProbe {
        [DllImport("kernel32.dll")] private static extern bool IsProcessorFeaturePresent(int feature);

        public static HardwareProfile Probe(string modelRoot) {
            HardwareProfile p = new HardwareProfile { Cpu = "", Gpu = "", Windows = Environment.OSVersion.VersionString,
                LogicalCores = Environment.ProcessorCount, PhysicalCores = Environment.ProcessorCount, X64 = Environment.Is64BitOperatingSystem };
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // 40 is PF_AVX2_INSTRUCTIONS_AVAILABLE.
            if (windows) p.Avx2 = IsProcessorFeaturePresent(40);
            try { FromWmi(p); } catch (Exception) { }
            // Mono's WMI either throws or answers nothing.
            if (p.TotalMemory == 0) FromProc(p);
            // WMI reports the real version; Environment.OSVersion may be capped by the manifest.
            Version version;
            p.SupportedWindows = windows && p.X64 && Version.TryParse(p.Windows.Split(' ').Last(), out version) && version.Major >= 10;
            string root = Path.GetFullPath(modelRoot);
            try {
                // The deepest mount that holds the folder, which need not exist yet.
                DriveInfo drive = DriveInfo.GetDrives().Where(d => root.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
                if (drive != null) p.FreeDisk = drive.AvailableFreeSpace;
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return p;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FromWmi(HardwareProfile p) {
            foreach (ManagementBaseObject o in Query("Win32_OperatingSystem", "Caption, Version, TotalVisibleMemorySize, FreePhysicalMemory")) {
                p.Windows = o["Caption"] + " " + o["Version"];
                p.TotalMemory = Convert.ToInt64(o["TotalVisibleMemorySize"]) * 1024; p.FreeMemory = Convert.ToInt64(o["FreePhysicalMemory"]) * 1024;
            }
            ManagementBaseObject[] processors = Query("Win32_Processor", "Name, NumberOfCores");
            p.Cpu = string.Join(", ", processors.Select(o => Convert.ToString(o["Name"]).Trim()).Distinct());
            int physical = processors.Sum(o => Convert.ToInt32(o["NumberOfCores"]));
            if (physical > 0) p.PhysicalCores = physical;
            p.Gpu = string.Join(", ", Query("Win32_VideoController", "Name").Select(o => Convert.ToString(o["Name"])));
        }

        private static ManagementBaseObject[] Query(string table, string fields) {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + fields + " FROM " + table))
                return searcher.Get().Cast<ManagementBaseObject>().ToArray();
        }

        private static void FromProc(HardwareProfile p) {
            Func<string, string[]> read = file => File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            string[] cpu = read("/proc/cpuinfo"), memory = read("/proc/meminfo");
            Func<string[], string, IEnumerable<string>> values = (lines, name) => lines.Where(l => l.Split(':')[0].Trim() == name)
                .Select(l => l.Substring(l.IndexOf(':') + 1).Trim());
            p.Cpu = values(cpu, "model name").FirstOrDefault() ?? "unknown";
            p.Avx2 = values(cpu, "flags").Any(f => f.Split(' ').Contains("avx2"));
            // A core is a distinct (socket, core) pair; each logical processor lists one.
            string[] sockets = values(cpu, "physical id").ToArray(), cores = values(cpu, "core id").ToArray();
            int physical = sockets.Length == cores.Length ? sockets.Zip(cores, (s, c) => s + "/" + c).Distinct().Count() : 0;
            if (physical > 0) p.PhysicalCores = physical;
            Func<string, long> kib = name => values(memory, name).Select(v => long.Parse(v.Split(' ')[0]) * 1024).FirstOrDefault();
            p.TotalMemory = kib("MemTotal"); p.FreeMemory = kib("MemAvailable");
        }
    }
}
