using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

public static class PrismAuthReturn
{
    const string KeyPath = @"Software\Classes\prismlauncher";
    /// <summary>
    /// This is milliseconds since the Unix epoch, the unit of every timestamp in Session.
    /// </summary>
    static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
    static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
    static string Quote(string s) {
        // A trailing backslash would escape the closing quote under Windows argument parsing, and
        // quotes, CR, LF or NUL would split the argument, so all of these throw instead of being
        // quoted.
        if (s == null || s.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0 || s.EndsWith("\\")) throw new Exception();
        return "\"" + s + "\"";
    }
    static Session Read(string file) {
        var session = Json.Deserialize<Session>(File.ReadAllText(file));
        Guid id;
        if (session.schema != 1 || !Guid.TryParse(session.id, out id) || !Path.IsPathRooted(session.engineExe)
            || !Path.IsPathRooted(session.authRoot) || !Path.IsPathRooted(session.receiptFile)) throw new Exception();
        return session;
    }
    static string Command(string file, Session s) { return Quote(s.helperExe) + " --callback " + Quote(file) + " " + Quote(s.engineExe) + " \"%1\""; }
    static bool Alive(int pid, long started, string executable = null) {
        try {
            var process = Process.GetProcessById(pid);
            var actual = (long)(process.StartTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            // The 5000 ms start-time window ties the pid to the process recorded in the session,
            // so a reused pid from a later process reads as dead.
            return !process.HasExited && Math.Abs(actual - started) < 5000
                && (executable == null || string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase));
        } catch { return false; }
    }
    static bool Owned(RegistryKey key, string file, Session s) {
        if (key == null || Convert.ToString(key.GetValue("SyroNexOwner")) != s.id || Convert.ToString(key.GetValue("SyroNexSession")) != file) return false;
        using (var command = key.OpenSubKey(@"shell\open\command")) return command != null && Convert.ToString(command.GetValue("")) == Command(file, s);
    }
    static int Register(string file, Session s) {
        // The registered command launches helperExe, so only that executable may register it (9).
        if (!string.Equals(Self, s.helperExe, StringComparison.OrdinalIgnoreCase)) return 9;
        using (var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\prismlauncher\UserChoice")) {
            var choiceProgId = choice == null ? "" : Convert.ToString(choice.GetValue("ProgId"));
            // A UserChoice ProgId other than prismlauncher would route links elsewhere. An empty
            // or missing ProgId is accepted.
            if (choiceProgId.Length != 0 && !string.Equals(choiceProgId, "prismlauncher", StringComparison.OrdinalIgnoreCase))
                return 4;
        }
        bool empty = false;
        using (var machine = Registry.LocalMachine.OpenSubKey(KeyPath)) {
            if (machine != null && (machine.GetValueNames().Length != 0 || machine.GetSubKeyNames().Length != 0)) {
                var machineSession = Convert.ToString(machine.GetValue("SyroNexSession"));
                if (string.IsNullOrEmpty(machineSession)) return 4;
                Session existing;
                try { existing = Read(machineSession); } catch { return 4; }
                if (!Owned(machine, machineSession, existing)) return 4;
                // A machine-wide class that a live, unexpired session owns is busy (5). An expired
                // or dead owner's class is left alone, because this helper only writes the
                // per-user key.
                if (Alive(existing.ownerPid, existing.ownerStartedAt) && Now() < existing.expiresAt) return 5;
            }
        }
        using (var current = Registry.CurrentUser.OpenSubKey(KeyPath)) {
            if (current != null) {
                if (current.GetValueNames().Length == 0 && current.GetSubKeyNames().Length == 0) empty = true;
                else {
                    var existingFile = Convert.ToString(current.GetValue("SyroNexSession"));
                    // An unreadable session file throws here, and Main turns it into 9.
                    var existing = Read(existingFile);
                    if (!Owned(current, existingFile, existing)) return 4;
                    // Re-registering over our own key carries the earlier restore flag forward, so
                    // Release still restores the state from before the first claim rather than our
                    // own key.
                    empty = Convert.ToInt32(current.GetValue("SyroNexRestoreEmpty", 0)) == 1;
                }
            }
        }
        // The value-reading handle is closed before the tree is deleted. The claimed key is always
        // rebuilt from scratch.
        using (var current = Registry.CurrentUser.OpenSubKey(KeyPath)) {
            if (current != null) {
                current.Close();
                Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            }
        }
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
            key.SetValue("", "URL:ATM Remoded Microsoft sign-in");
            key.SetValue("URL Protocol", "");
            key.SetValue("SyroNexOwner", s.id);
            key.SetValue("SyroNexSession", file);
            key.SetValue("SyroNexRestoreEmpty", empty ? 1 : 0);
            using (var command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", Command(file, s));
        }
        return 0;
    }
    static int Release(string file, Session s) {
        bool empty = false;
        using (var current = Registry.CurrentUser.OpenSubKey(KeyPath)) {
            if (current == null) return 0;
            if (!Owned(current, file, s)) return 4;
            empty = Convert.ToInt32(current.GetValue("SyroNexRestoreEmpty", 0)) == 1;
        }
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        // A key that existed but was empty before the claim is recreated empty.
        if (empty) using (var key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
        }
        return 0;
    }
    static string Hash(string value) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
    static void Receipt(Session s, bool engineExitedZero) {
        var temporary = s.receiptFile + "." + Guid.NewGuid().ToString() + ".tmp";
        // helperDelivered is always true here: the helper handed the link on, whatever the engine did.
        File.WriteAllText(temporary, Json.Serialize(new { schema = 1, sessionId = s.id, helperDelivered = true, engineExitedZero, at = Now() }));
        // The write goes to a unique temp file first, so a reader never sees a half-written
        // receipt. File.Replace needs an existing target, so a missing one is moved into place.
        if (File.Exists(s.receiptFile)) File.Replace(temporary, s.receiptFile, null);
        else File.Move(temporary, s.receiptFile);
    }
    static int Callback(string file, string engine, string value, Session s) {
        if (Now() > s.expiresAt || !Alive(s.ownerPid, s.ownerStartedAt) || engine != s.engineExe
            || !Alive(s.enginePid, s.engineStartedAt, s.engineExe)) return 6;
        using (var key = Registry.CurrentUser.OpenSubKey(KeyPath)) { if (!Owned(key, file, s)) return 6; }
        Uri uri;
        // These are the characters Quote rejects; rejecting them here returns 7 instead of
        // throwing into Main's catch (9). The 32768 cap bounds the engine's command line.
        if (value.Length > 32768 || value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0 || !Uri.TryCreate(value, UriKind.Absolute, out uri)
            || uri.Scheme != "prismlauncher" || uri.Host != "oauth" || uri.AbsolutePath != "/microsoft" || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
            return 7;
        NameValueCollection q = HttpUtility.ParseQueryString(uri.Query);
        string state = q["state"];
        // Only the hash of state is stored. The link must carry a state whose SHA-256 lowercase
        // hex matches it, plus either code or error.
        if (string.IsNullOrEmpty(s.stateHash) || string.IsNullOrEmpty(state) || Hash(state) != s.stateHash || (string.IsNullOrEmpty(q["code"]) && string.IsNullOrEmpty(q["error"]))) return 7;
        using (Mutex gate = new Mutex(false, @"Local\SyroNexAuthReturn_" + s.id)) {
        bool locked = false;
        try {
            try { locked = gate.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            // The per-session mutex is tried without waiting, and an existing receipt ends the
            // attempt. Together they allow at most one delivery per session.
            if (!locked || File.Exists(s.receiptFile)) return 7;
            var startInfo = new ProcessStartInfo(s.engineExe, "--dir " + Quote(s.authRoot) + " " + Quote(value));
            startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.WorkingDirectory = Path.GetDirectoryName(s.engineExe);
            using (var process = Process.Start(startInfo)) {
                // An engine that runs past 10 s or exits nonzero still gets a receipt, with
                // engineExitedZero false, and returns 8.
                if (!process.WaitForExit(10000) || process.ExitCode != 0) { Receipt(s, false); return 8; }
            }
            Receipt(s, true); return 0;
        } finally { if (locked) gate.ReleaseMutex(); }
        }
    }
    public static int Main(string[] args) {
        // Exit codes are 2 usage, 4 key owned by someone else, 5 busy, 6 stale session, 7 rejected
        // link, 8 engine failed, 9 error.
        if (args.Length < 2) return 2;
        try {
            string file = Path.GetFullPath(args[1]);
            var session = Read(file);
            // Callbacks skip the global registry mutex and rely on the per-session one.
            if (args[0] == "--callback" && args.Length == 4) return Callback(file, args[2], args[3], session);
            using (Mutex gate = new Mutex(false, @"Local\SyroNexAuthProtocol")) {
            bool locked = false;
            try {
                // An abandoned mutex is still owned by this thread, so it counts as acquired.
                try { locked = gate.WaitOne(5000); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) return 5;
                if (args[0] == "--register" && args.Length == 2) return Register(file, session);
                if (args[0] == "--release" && args.Length == 2) return Release(file, session);
            } finally { if (locked) gate.ReleaseMutex(); }
            }
        } catch { return 9; }
        return 2;
    }
    static JavaScriptSerializer Json = new JavaScriptSerializer();
    public class Session {
        public int schema, ownerPid, enginePid;
        public string id, engineExe, authRoot, stateHash, receiptFile, helperExe;
        public long createdAt, expiresAt, ownerStartedAt, engineStartedAt;
        public bool pkceBound;
    }
}
