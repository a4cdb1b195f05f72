// Stand-in for the Windows Node.js runtime (node\node.exe) in the payload. Mono's zip extraction drops
// the exec bit, so an extracted node binary cannot start, while a managed exe still runs through Mono.
// This one replaces its own process with the machine's `node`, so the pid, the environment and the
// redirected output that the supervisor holds all reach the real runtime.
using System;
using System.Linq;
using System.Runtime.InteropServices;

internal static class Node
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        execvp("node", new[] { "node" }.Concat(args).Concat(new string[] { null }).ToArray());
        Console.Error.WriteLine("node başlatılamadı, hata " + Marshal.GetLastWin32Error());
        return 127;
    }
}
