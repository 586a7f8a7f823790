/*
 * Stand-in for 7-Zip's console program 7za.exe, which no package registry serves. HushSetup embeds
 * this build as 7za.exe; it hands every call (Engine uses `x -y "ARCHIVE" "-oDIR"`) on unchanged to
 * the machine's 7-Zip (`7zz` from Debian's 7zip package), which inherits this process's output, and
 * returns 7-Zip's exit code.
 */
using System.Diagnostics;
using System.Linq;

namespace SevenZipStandIn {
  static class Program {
    static int Main(string[] args) {
      var command = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
      using (var process = Process.Start(new ProcessStartInfo("7zz", command) { UseShellExecute = false })) {
        process.WaitForExit();
        return process.ExitCode;
      }
    }
  }
}
