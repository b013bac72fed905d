// Stand-in for support/runtime/python.exe, the Python runtime bundled with the game: it hands its
// process over to the machine's python3, so the process id, the output pipes, the exit code and a
// kill all reach Python itself.
using System;
using System.Linq;
using System.Runtime.InteropServices;

static class Python {
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);
    static int Main(string[] args) {
        // The launcher names the script with backslashes, as on Windows.
        execvp("python3", new[] { "python3" }.Concat(args.Select(a => a.Replace('\\', '/'))).Concat(new string[] { null }).ToArray());
        Console.Error.WriteLine("python3 could not be started (error " + Marshal.GetLastWin32Error() + ").");
        return 127;
    }
}
