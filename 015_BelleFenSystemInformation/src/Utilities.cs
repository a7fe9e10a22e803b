using System.Diagnostics;

namespace BelleFen.SystemInformation {
    /// <summary>Helpers shared by the information classes.</summary>
    internal static class Utilities {
        /// <summary>Runs a command and returns what it writes to standard output.</summary>
        internal static string GetCommandReturnValue(string fileName, string arguments) {
            var startInfo = new ProcessStartInfo(fileName, arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo)) {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
