/*
 * Checks a single job-file argument, runs a PowerShell helper script on it with no window, and
 * then waits on whichever launcher process the helper reports. The job path must be a GUID-named
 * .json file inside the "jobs" folder next to the executable, or the program returns 2. The
 * helper's exit code chooses the next step: zero reads the job's ".ready" file to bring the new
 * launcher forward, and nonzero reads ".result" for a fallback process. Every related file uses
 * the job path as its prefix. An exception returns 1 and writes a ".startup-error" file if the job
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Web.Script.Serialization;

internal static class StartLauncherUpdate {
    [STAThread]
    private static int Main(string[] args) {
        string job = null;
        try {
            // Rejects any argument count other than one, and quote or control characters that
            // would break the quoted command line built below.
            if (args.Length != 1 || args[0].IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) { return 2; }
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The trailing separator makes the prefix check match only paths inside the folder, so
            // a sibling such as "jobs2\x.json" fails.
            string jobsRoot = Path.GetFullPath(Path.Combine(root, "jobs")) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(args[0]);
            Guid jobId;
            if (!candidate.StartsWith(jobsRoot, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(Path.GetFileNameWithoutExtension(candidate), out jobId) || Path.GetExtension(candidate) != ".json" || !File.Exists(candidate)) { return 2; }
            job = candidate;
            string helper = Path.Combine(root, "Apply-LauncherUpdate.ps1");
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo info = new ProcessStartInfo(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + helper + "\" -JobFile \"" + job + "\"");
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardInput = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            using (Process p = new Process()) {
                p.StartInfo = info;
                p.OutputDataReceived += delegate { };
                p.ErrorDataReceived += delegate { };
                if (!p.Start()) { throw new InvalidOperationException(); }
                // Closing stdin gives the script end-of-input at once. The empty handlers read
                // output and error lines and discard them.
                p.StandardInput.Close(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                do {} while (!p.WaitForExit(1000));
                // An existing ".armed" file for the job stops the startup-error marker from being
                // written when the helper fails.
                if (p.ExitCode != 0 && !File.Exists(job + ".armed")) { Failure(job); }
                if (p.ExitCode == 0) { KeepReopenedLauncher(job); } else { KeepFallback(job); }
                return p.ExitCode;
            }
        } catch {
            if (job != null && File.Exists(job)) { Failure(job); }
            return 1;
        }
    }
    /// <summary>
    /// Writes UTF-8 without a BOM and ignores any write error.
    /// </summary>
    private static void Failure(string job) { try { File.WriteAllText(job + ".startup-error", "Windows could not start the update helper.", new UTF8Encoding(false)); } catch {} }
    private static Dictionary<string, object> Read(string file) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }
    private static void KeepReopenedLauncher(string job) {
        try {
            // Returns early unless the ready file holds a "ui" object whose "visible" value is
            // true.
            Dictionary<string, object> ready = Read(job + ".ready"); object uiReady; if (!ready.TryGetValue("ui", out uiReady)) { return; }
            Dictionary<string, object> ui = uiReady as Dictionary<string, object>; if (ui == null || !ui.ContainsKey("visible") || !Convert.ToBoolean(ui["visible"])) { return; }
            int pid = Convert.ToInt32(ready["pid"]); if (pid == Process.GetCurrentProcess().Id) { return; }
            using (Process launcher = Process.GetProcessById(pid)) {
                IntPtr window = IntPtr.Zero;
                // Polls up to 20 times, 100 ms apart (about 2 seconds), for a main window, and
                // stops early if the launcher exits.
                for (int i = 0; i < 20 && !launcher.HasExited; i++) { launcher.Refresh(); window = launcher.MainWindowHandle; if (window != IntPtr.Zero) { break; } Thread.Sleep(100); }
                if (launcher.HasExited) { return; }
                // Command 9 restores a minimized window before it is brought to the front.
                if (window != IntPtr.Zero) { if (IsIconic(window)) { ShowWindowAsync(window, 9); } SetForegroundWindow(window); }
                File.WriteAllText(job + ".relaunch", new JavaScriptSerializer().Serialize(new { oldPid=Process.GetCurrentProcess().Id, newPid=pid, open=window!=IntPtr.Zero && IsWindowVisible(window), trusted=true }), new UTF8Encoding(false));
                // Blocks until the reopened launcher exits, which keeps this process alive that
                // long.
                launcher.WaitForExit();
            }
        } catch {}
    }
    private static void KeepFallback(string job) {
        try {
            Dictionary<string, object> result = Read(job + ".result"); object value; if (!result.TryGetValue("fallbackPid", out value) || value == null) { return; }
            int fallbackPid = Convert.ToInt32(value);
            // A zero, negative, or own process id means there is no other process to wait for.
            if (fallbackPid <= 0 || fallbackPid == Process.GetCurrentProcess().Id) { return; }
            using (Process fallback = Process.GetProcessById(fallbackPid)) { fallback.WaitForExit(); }
        } catch {}
    }
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
}
