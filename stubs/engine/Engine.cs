// Stand-in for the launcher engine that finishes the Microsoft sign-in; the engine and the sign-in
// service are not rebuilt. With no arguments it stays running, as the live engine a session names.
// As "--dir <authRoot> <link>", the way PrismAuthReturn's callback starts it, it appends the link
// to <authRoot>/links.txt and exits 0; a missing authRoot throws and exits non-zero.
using System;
using System.IO;
using System.Threading;

internal static class Engine {
    private static int Main(string[] args) {
        if (args.Length == 0) { Thread.Sleep(Timeout.Infinite); }
        if (args.Length != 3 || args[0] != "--dir") { return 2; }
        File.AppendAllText(Path.Combine(args[1], "links.txt"), args[2] + "\n");
        return 0;
    }
}
