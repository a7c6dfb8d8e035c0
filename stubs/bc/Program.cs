// Stand-in for the bundled binary-diff tool "bc" that Updater embeds and runs for BDIFF patches:
// it hands its arguments as they are to xdelta3 (Debian's package xdelta3), waits, and returns its exit code.
using System.Diagnostics;

namespace bc
{
    class Program
    {
        static int Main(string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdelta3", "\"" + string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            Process process = Process.Start(info);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
