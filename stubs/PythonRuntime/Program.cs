// Stand-in for runtime/python.exe, the Windows Python that the captions and motion-capture modules
// bundle. It runs this machine's python3 with the same arguments and relays the standard streams
// both ways, so that when this process is killed, as ZalteTra kills a worker, python3 loses its
// pipes and ends too. Being a .NET program, it runs where the module's zip left it without an
// executable bit.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CalnoTo.Bridge.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var arguments = new StringBuilder();
            foreach (string argument in args) arguments.Append(arguments.Length > 0 ? " " : "").Append("\"" + argument.Replace("\"", "\\\"") + "\"");
            var start = new ProcessStartInfo("python3", arguments.ToString()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var python = Process.Start(start))
            {
                var input = Relay(Console.OpenStandardInput(), python.StandardInput.BaseStream, true);
                var output = Relay(python.StandardOutput.BaseStream, Console.OpenStandardOutput(), false);
                var error = Relay(python.StandardError.BaseStream, Console.OpenStandardError(), false);
                python.WaitForExit();
                output.Join();
                error.Join();
                return python.ExitCode;
            }
        }

        /// <summary>
        /// Copies from one stream to the other as data arrives; closing the target at the end of the
        /// source passes an end of input on.
        /// </summary>
        private static Thread Relay(Stream from, Stream to, bool closeAtEnd)
        {
            var thread = new Thread(() =>
            {
                var buffer = new byte[8192];
                int read;
                try { while ((read = from.Read(buffer, 0, buffer.Length)) > 0) { to.Write(buffer, 0, read); to.Flush(); } }
                catch (IOException) { }
                if (closeAtEnd) try { to.Close(); } catch (IOException) { }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }
    }
}
