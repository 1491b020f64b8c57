// Stand-in for nebula.exe and nebula-cert.exe of the official nebula-windows-amd64.zip, which don't
// run here. One small managed program, packed under both names: chosen by its own file name, it
// replaces its own process with Debian's /usr/bin/nebula or /usr/bin/nebula-cert (execv through
// libc), so the process the program starts, and Disconnect kills, is nebula itself.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class NebulaStandIn
{
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    static int Main(string[] args)
    {
        var tool = "/usr/bin/" + Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        // argv ends with a null entry, as execv needs.
        var argv = new string[args.Length + 2]; argv[0] = tool; args.CopyTo(argv, 1);
        execv(tool, argv);
        Console.Error.WriteLine(tool + ": exec failed, errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
