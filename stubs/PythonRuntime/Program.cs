// Stand-in for runtime/python.exe, the Windows Python that the captions and motion-capture modules
// bundle. It runs this machine's python3 with the same arguments; the child inherits this
// process's standard streams, so the caller talks to python3 directly. Being a .NET program, it
// also runs where the module's zip left it without an executable bit.
using System;
using System.Diagnostics;
using System.Text;

namespace CalnoTo.Bridge.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var arguments = new StringBuilder();
            foreach (string argument in args) arguments.Append(arguments.Length > 0 ? " " : "").Append("\"" + argument.Replace("\"", "\\\"") + "\"");
            using (var python = Process.Start(new ProcessStartInfo("python3", arguments.ToString()) { UseShellExecute = false }))
            {
                python.WaitForExit();
                return python.ExitCode;
            }
        }
    }
}
