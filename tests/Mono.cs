using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

// Runs the built programs as their callers do: "mono <exe> <args>" in a child process.
static class Mono {
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static string Temp() { var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()); Directory.CreateDirectory(dir); return dir; }
    public static JsonElement Json(string file) { return JsonDocument.Parse(File.ReadAllText(file)).RootElement; }
    // A home of its own gives Mono's registries, the user's kept under $HOME/.mono and the
    // machine's under MONO_REGISTRY_PATH, an empty start.
    public static int Run(string exe, string home, params string[] args) {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(exe); foreach (var arg in args) info.ArgumentList.Add(arg);
        var tools = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet", "tools");
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + tools + ":" + Environment.GetEnvironmentVariable("PATH");
        if (home != null) { info.Environment["HOME"] = home; info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine"); }
        using var process = Process.Start(info);
        if (!process.WaitForExit(60000)) { process.Kill(true); throw new TimeoutException(exe); }
        return process.ExitCode;
    }
}
