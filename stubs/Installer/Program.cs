// Stand-in for the ZalteTra setup program (ZalteTra-Setup-x.y.z-installer.exe) that the updater
// runs. It installs nothing: it appends the arguments it was given, one run a line, to the file
// named by ZALTETRA_INSTALLER_LOG and exits with the code in ZALTETRA_INSTALLER_EXIT (default 0).
using System;
using System.IO;

namespace CalnoTo.Bridge.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string log = Environment.GetEnvironmentVariable("ZALTETRA_INSTALLER_LOG");
            if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
            int code;
            return int.TryParse(Environment.GetEnvironmentVariable("ZALTETRA_INSTALLER_EXIT"), out code) ? code : 0;
        }
    }
}
