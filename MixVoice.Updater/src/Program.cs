using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MixSpeech;

// Applies a verified release package: waits for the calling application to exit,
// checks the signed manifest against the installed version, unpacks the new files,
// and then restarts the application.
internal class Updater {
    private static int Main(string[] args) {
        if (args.Length != 3) {
            return 2;
        }
        var app = Path.GetFullPath(args[0]);
        var download = Path.GetFullPath(args[1]);
        string? staging = null;
        var started = false;
        try {
            using (var caller = Process.GetProcessById(int.Parse(args[2]))) {
                // The process ID must belong to MixVoice.exe in the given install folder;
                // otherwise the helper exits with 2 before it writes or waits on anything.
                if (!string.Equals(caller.MainModule!.FileName, Path.Combine(app, "MixVoice.exe"),
                        StringComparison.OrdinalIgnoreCase)) {
                    return 2;
                }

                // The marker is written only after the caller is confirmed, before the wait.
                File.WriteAllText(Path.Combine(download, "helper.ready"), "ready");
                // A caller still running after 60 s returns 1 with started false, so nothing is
                // relaunched.
                if (!caller.WaitForExit(60_000)) {
                    return 1;
                }
            }
            // Set only after the caller has exited, so the catch block never starts a second copy
            // beside a running one.
            started = true;
            // Verify the manifest against the version that is still installed.
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(app, "MixVoice.exe")).ProductVersion;
            var manifest = UpdateManifest.Verify(File.ReadAllBytes(Path.Combine(download, "update.json")),
                File.ReadAllBytes(Path.Combine(download, "update.json.sig")), version);
            staging = UpdateFiles.Extract(Path.Combine(download, "package.zip"), app, manifest,
                CancellationToken.None);
            // The extracted MixVoice.exe must carry exactly the manifest's version.
            if (FileVersionInfo.GetVersionInfo(Path.Combine(staging, "MixVoice.exe")).ProductVersion !=
                manifest.version) {
                throw new IOException("UpdateVersion");
            }
            UpdateFiles.Install(staging, app, () => Start(app, "--updated"));
            return 0;
        }
        catch {
            // Once the calling application has exited, make sure a copy is started again.
            if (started) {
                try { Start(app, "--update-failed"); } catch { /* leave restored files as-is */ }
            }
            return 1;
        }
        finally {
            if (staging is not null) {
                try { Directory.Delete(staging, true); } catch { /* leftover temporary directory */ }
            }
        }
    }

    private static void Start(string app, string flag) {
        var psi = new ProcessStartInfo(Path.Combine(app, "MixVoice.exe"), flag) {
            UseShellExecute = false,
            WorkingDirectory = app,
        };
        // An old marker must fail this launch instead of making changed files look verified.
        var marker = Path.Combine(app, "update.ready");
        if (File.Exists(marker)) {
            File.Delete(marker);
        }
        using var process = Process.Start(psi) ?? throw new IOException("UpdateRestart");
        if (flag != "--updated") {
            return;
        }
        // 300 polls of 100 ms give the new copy about 30 s to write update.ready.
        for (var elapsed = 0; elapsed < 300; elapsed++) {
            if (File.Exists(marker)) {
                File.Delete(marker);
                return;
            }
            if (process.HasExited) {
                throw new IOException("UpdateRestart");
            }
            Thread.Sleep(100);
        }
        // A launch that timed out is killed before the throw, so the failure restart does not run
        // beside it.
        if (!process.HasExited) {
            process.Kill();
            process.WaitForExit(5000);
        }
        throw new IOException("UpdateRestart");
    }
}
