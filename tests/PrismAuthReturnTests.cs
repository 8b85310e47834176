using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

public class PrismAuthReturnTests : IDisposable {
    static readonly string Helper = Path.Combine(Mono.Root, "PrismAuthReturn/bin/Debug/net48/PrismAuthReturn.exe");
    static readonly string EngineExe = Path.Combine(Mono.Root, "stubs/engine/bin/Debug/net10.0/engine");
    const string Link = "prismlauncher://oauth/microsoft?code=C&state=S";
    readonly string home = Mono.Temp(), dir = Mono.Temp();
    // The live engine that every session names; the owner is this test process.
    readonly Process engine = Process.Start(EngineExe);
    public void Dispose() { engine.Kill(); engine.Dispose(); }
    static long Ms(DateTime time) { return new DateTimeOffset(time).ToUnixTimeMilliseconds(); }

    /// <summary>
    /// stateHash is the hash of "S", the state carried by Link. expiresIn is in milliseconds and
    /// may be negative.
    /// </summary>
    string Session(string name, long expiresIn = 600000, string helperExe = null, string authRoot = null) {
        var root = Path.Combine(dir, name); Directory.CreateDirectory(Path.Combine(root, "auth"));
        var owner = Process.GetCurrentProcess(); var now = Ms(DateTime.UtcNow);
        var file = Path.Combine(root, "session.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new {
            schema = 1, id = Guid.NewGuid().ToString(), engineExe = EngineExe, authRoot = authRoot ?? Path.Combine(root, "auth"),
            receiptFile = Path.Combine(root, "receipt.json"), helperExe = helperExe ?? Helper,
            stateHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("S"))).ToLowerInvariant(),
            ownerPid = owner.Id, ownerStartedAt = Ms(owner.StartTime), enginePid = engine.Id, engineStartedAt = Ms(engine.StartTime),
            createdAt = now, expiresAt = now + expiresIn }));
        return file;
    }
    int Run(params string[] args) { return Mono.Run(Helper, home, args); }
    /// <summary>
    /// The engine path is passed third, as the registered command does.
    /// </summary>
    int Callback(string session, string link = Link) { return Run("--callback", session, EngineExe, link); }
    static string Receipt(string session) { return Path.Combine(Path.GetDirectoryName(session), "receipt.json"); }

    [Fact]
    public void SignInRoundTripDeliversOneLinkThenRelease() {
        var session = Session("a");
        Assert.Equal(0, Run("--register", session));
        Assert.Equal(0, Callback(session));
        Assert.Equal(Link + "\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(session), "auth/links.txt")));
        var receipt = Mono.Json(Receipt(session));
        Assert.Equal(Mono.Json(session).GetProperty("id").GetString(), receipt.GetProperty("sessionId").GetString());
        Assert.True(receipt.GetProperty("helperDelivered").GetBoolean());
        Assert.True(receipt.GetProperty("engineExitedZero").GetBoolean());
        // The receipt from the first delivery makes every later callback return 7.
        Assert.Equal(7, Callback(session));
        Assert.Equal(0, Run("--release", session));
        // Release deleted the key, so the callback is now stale.
        Assert.Equal(6, Callback(session));
    }

    [Fact]
    public void LaterSessionTakesOverTheKey() {
        string a = Session("a"), b = Session("b");
        Assert.Equal(0, Run("--register", a));
        // Register accepts a user key owned by any readable session of this helper, so b replaces
        // a's claim and a can no longer release it.
        Assert.Equal(0, Run("--register", b));
        Assert.Equal(4, Run("--release", a));
        // b's key moved into the machine-wide classes: a class that a live session owns there is busy.
        var machine = Path.Combine(home, "machine/LocalMachine/software/classes"); Directory.CreateDirectory(machine);
        Directory.Move(Path.Combine(home, ".mono/registry/CurrentUser/software/classes/prismlauncher"), Path.Combine(machine, "prismlauncher"));
        Assert.Equal(5, Run("--register", a));
        // b's user key was moved away, so release finds no key and returns 0.
        Assert.Equal(0, Run("--release", b));
    }

    [Fact]
    public void ErrorPaths() {
        var session = Session("a");
        Assert.Equal(2, Run());
        Assert.Equal(2, Run("--claim", session));
        // A session whose helperExe is not this executable is refused with 9.
        Assert.Equal(9, Run("--register", Session("other", helperExe: Path.Combine(dir, "Other.exe"))));
        Assert.Equal(0, Run("--register", session));
        // State T does not hash to stateHash.
        Assert.Equal(7, Callback(session, "prismlauncher://oauth/microsoft?code=C&state=T"));
        Assert.Equal(7, Callback(session, "prismlauncher://elsewhere/microsoft?code=C&state=S"));
        Assert.False(File.Exists(Receipt(session)));
        // Registered first, so that only the expiry makes the callback stale.
        var expired = Session("expired", expiresIn: -1000);
        Assert.Equal(0, Run("--register", expired));
        Assert.Equal(6, Callback(expired));
        // The engine cannot append to a missing authRoot, so it exits non-zero and the callback
        // returns 8 with a receipt.
        var failing = Session("failing", authRoot: Path.Combine(dir, "missing"));
        Assert.Equal(0, Run("--register", failing));
        Assert.Equal(8, Callback(failing));
        Assert.False(Mono.Json(Receipt(failing)).GetProperty("engineExitedZero").GetBoolean());
    }
}
