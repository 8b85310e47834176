using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

public class StartLauncherUpdateTests {
    static readonly string Built = Path.Combine(Mono.Root, "StartLauncherUpdate/bin/Debug/net48");
    readonly string dir = Mono.Temp(), install, jobs, source, target, started;

    // A temporary install folder holds the built exe and its script, beside a jobs folder.
    public StartLauncherUpdateTests() {
        install = Path.Combine(dir, "install"); jobs = Path.Combine(install, "jobs"); source = Path.Combine(dir, "source"); target = Path.Combine(dir, "target");
        started = Path.Combine(dir, "started");
        Directory.CreateDirectory(jobs); Directory.CreateDirectory(target);
        foreach (var name in new[] { "StartLauncherUpdate.exe", "Apply-LauncherUpdate.ps1" }) File.Copy(Path.Combine(Built, name), Path.Combine(install, name));
        // The target starts with the "old" launcher, which the failed update must leave in place.
        Launcher(target, "old");
    }
    // Each launcher records its pid when it starts and, two seconds on, when it ends.
    void Launcher(string folder, string version) {
        var file = Path.Combine(folder, "launcher.sh");
        File.WriteAllText(file, "#!/bin/sh\n# " + version + "\necho $$ > '" + started + "'\nsleep 2\necho $$ > '" + started + ".ended'\n");
        File.SetUnixFileMode(file, (UnixFileMode)Convert.ToInt32("755", 8));
    }
    string Job(string text) { var job = Path.Combine(jobs, Guid.NewGuid() + ".json"); File.WriteAllText(job, text); return job; }
    string Job(int launcherPid) {
        return Job(JsonSerializer.Serialize(new { launcherPid, source, target, launcher = Path.Combine(target, "launcher.sh"), ui = new { visible = true } }));
    }
    /// <summary>
    /// No registry is involved, so the child keeps the caller's HOME.
    /// </summary>
    int Run(string job) { return Mono.Run(Path.Combine(install, "StartLauncherUpdate.exe"), null, job); }
    int Pid(string file) { return int.Parse(File.ReadAllText(file).Trim()); }

    [Fact]
    public void AppliesTheUpdateAndStaysWhileTheReopenedLauncherRuns() {
        Directory.CreateDirectory(source); Launcher(source, "new");
        // launcherPid names a real process that exits on its own after one second.
        using var old = Process.Start("sleep", "1");
        var job = Job(old.Id);
        Assert.Equal(0, Run(job));
        Assert.Contains("# new", File.ReadAllText(Path.Combine(target, "launcher.sh")));
        var ready = Mono.Json(job + ".ready");
        Assert.Equal(Pid(started), ready.GetProperty("pid").GetInt32());
        Assert.True(ready.GetProperty("ui").GetProperty("visible").GetBoolean());
        var relaunch = Mono.Json(job + ".relaunch");
        Assert.Equal(Pid(started), relaunch.GetProperty("newPid").GetInt32());
        Assert.True(relaunch.GetProperty("trusted").GetBoolean());
        // The ".ended" pid shows Run returned only after the reopened launcher finished.
        Assert.Equal(Pid(started), Pid(started + ".ended"));
    }

    [Fact]
    public void FailedUpdatesAndRefusedArguments() {
        // A missing source fails after .armed: the old launcher is started as the fallback.
        var job = Job(0);
        Assert.Equal(1, Run(job));
        Assert.Contains("# old", File.ReadAllText(Path.Combine(target, "launcher.sh")));
        // The fallback pid is the one the started old launcher recorded.
        Assert.Equal(Pid(started), Mono.Json(job + ".result").GetProperty("fallbackPid").GetInt32());
        Assert.False(File.Exists(job + ".startup-error"));
        // A job that is not JSON fails before .armed, so the exe reports the startup error.
        job = Job("not json");
        Assert.NotEqual(0, Run(job));
        Assert.True(File.Exists(job + ".startup-error"));
        Assert.False(File.Exists(job + ".armed"));
        var outside = Path.Combine(install, Guid.NewGuid() + ".json"); File.WriteAllText(outside, "{}");
        var unnamed = Path.Combine(jobs, "update.json"); File.WriteAllText(unnamed, "{}");
        // Counting entries under install shows that refused jobs leave no marker files behind.
        var before = Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories).Length;
        Assert.Equal(2, Run(outside));
        // Outside the jobs folder, and a name that is not a Guid, are each refused with 2.
        Assert.Equal(2, Run(unnamed));
        Assert.Equal(before, Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories).Length);
    }
}
