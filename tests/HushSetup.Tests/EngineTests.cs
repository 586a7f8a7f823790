/*
 * Runs Engine's private install steps through reflection, so each test takes the same code path an
 * install does. Call finds a non-public static method by name and rethrows the exception raised
 * inside it, which lets Assert.Throws see an IOException instead of a TargetInvocationException.
 * Tests that need Engine's workspace run their body through InWorkspace, which passes them the
 * work and zip strings. Shell runs an outside tool such as 7zz or chmod and fails the test on a
 * nonzero exit. The tests expect 7zz, pwsh, node, ffmpeg and ffprobe at the paths they name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace HushSetup.Tests {
  // The install steps behind the purchase check, called directly inside Engine's own workspace,
  // so that they use the embedded 7za.exe and install files as an install does.
  public sealed class EngineTests {
    static object Call(string name, params object[] args) {
      // The bare throw after Throw() never runs; it only lets the catch block end without
      // returning a value.
      try { return typeof(Engine).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
      catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    static void InWorkspace(Action<string, string> action) { Call("InWorkspace", action); }

    static void Shell(string file, string args) {
      // All redirected output is read before WaitForExit, so a tool that prints a lot cannot stall
      // on a full pipe.
      using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
      }
    }

    static string InstallPayloadError(string archive, string work, string zip) {
      // The true flag lets CreateInstance use Tools' non-public constructor. The archive path
      // fills both of the first two parameters, the sixth is null, and the last is true.
      var tools = Activator.CreateInstance(typeof(Engine).GetNestedType("Tools", BindingFlags.NonPublic), true);
      return Assert.Throws<IOException>(() => Call("InstallPayload", archive, archive, work, zip, tools, null, CancellationToken.None, true)).Message;
    }

    [Fact]
    public void InstallPayloadRefusesAForeignFileAndAnArchiveWithoutOnePackage() {
      InWorkspace((work, zip) => {
        var page = Path.Combine(work, "page.7z");
        File.WriteAllText(page, "<html>Not found</html>");
        // A page saved under a .7z name is not a 7-Zip archive, so the format check refuses it
        // before anything is unpacked.
        Assert.Equal("Сайт вернул файл в неожиданном формате.", InstallPayloadError(page, work, zip));

        // A panel without its scripts folder is no full package.
        var dist = Path.Combine(work, "source", "HUSH", "dist", "CSXS");
        Directory.CreateDirectory(dist);
        File.WriteAllText(Path.Combine(dist, "manifest.xml"), "<ExtensionManifest/>");
        var archive = Path.Combine(work, "HUSH.7z");
        // Passing the HUSH folder itself puts HUSH at the top of the archive, holding dist but no
        // scripts folder.
        Shell("7zz", "a \"" + archive + "\" \"" + Path.Combine(work, "source", "HUSH") + "\"");
        Assert.Equal("В архиве отсутствует полный пакет HUSH.", InstallPayloadError(archive, work, zip));
      });
    }

    [Fact]
    public void VerifyHashRefusesAWrongHash() {
      var file = Path.GetTempFileName();
      File.WriteAllText(file, "HUSH 0.2.3");
      string hash;
      // Lowercase hex with no dashes, e.g. "A1-B2" becomes "a1b2". A matching hash returns
      // quietly.
      using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
      Call("VerifyHash", file, hash, "wrong");
      // Sixty-four zeros cannot match, and the IOException carries the third argument as its
      // message.
      Assert.Equal("wrong", Assert.Throws<IOException>(() => Call("VerifyHash", file, new string('0', 64), "wrong")).Message);
    }

    [Fact]
    public void FindTakesNode20OrNewerAndOnlyARealFFmpeg() {
      var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hush-find-" + Guid.NewGuid().ToString("N"))).FullName;
      Func<string, string, string> script = (name, version) => {
        var path = Path.Combine(folder, name);
        // Each script prints only the given version, so Find judges the candidate by that text
        // alone.
        File.WriteAllText(path, "#!/bin/sh\necho " + version + "\n");
        Shell("chmod", "+x \"" + path + "\"");
        return path;
      };
      var old = script("node18", "v18.19.0");
      var current = script("node20", "v20.0.0");
      // node18 is listed first but is passed over because its version is below 20.
      Assert.Equal(current, Call("Find", "node", "--version", CancellationToken.None, new[] { old, current }));
      // echo answers "-version", which is not FFmpeg's banner.
      Assert.Equal("/usr/bin/ffmpeg", Call("Find", "ffmpeg", "-version", CancellationToken.None, new[] { "/bin/echo", "/usr/bin/ffmpeg" }));
    }

    // A package as the library archive holds it: the panel, and a sound pack script that writes two
    // short sounds and a catalog naming the given files.
    static string MakePackage(string work, string catalog) {
      // The script writes two 0.1-second sine tones, a.wav and b.wav, into the panel's library
      // folder, then writes catalog.json with the text it was given. A catalog that names any
      // other file points at a sound that does not exist.
      var package = Path.Combine(work, "HUSH");
      Directory.CreateDirectory(Path.Combine(package, "dist", "CSXS"));
      Directory.CreateDirectory(Path.Combine(package, "scripts"));
      File.WriteAllText(Path.Combine(package, "dist", "CSXS", "manifest.xml"), "<ExtensionManifest/>");
      File.WriteAllText(Path.Combine(package, "dist", "index.html"), "<html><head><title>HUSH</title></head><body></body></html>");
      File.WriteAllText(Path.Combine(package, "scripts", "install-cc0-pack.ps1"),
        "param($Panel, $Node, $FFmpeg, $FFprobe)\n" +
        "$library = Join-Path $Panel 'library'\n" +
        "New-Item -ItemType Directory -Path $library -Force | Out-Null\n" +
        "foreach ($name in 'a.wav', 'b.wav') { & $FFmpeg -v error -f lavfi -i 'sine=duration=0.1' -y (Join-Path $library $name) }\n" +
        "Set-Content (Join-Path $library 'catalog.json') '" + catalog + "'\n");
      return package;
    }

    static void RunPayload(string work, string package, Action<string> onOutput) {
      // -IsolatedTest makes the script install under the package's isolated-test folder, which the
      // test below then reads.
      var args = "-NoProfile -NonInteractive -File \"" + Path.Combine(work, "install-payload.ps1") + "\" -Package \"" + package +
        "\" -Node /usr/bin/node -FFmpeg /usr/bin/ffmpeg -FFprobe /usr/bin/ffprobe -IsolatedTest";
      Call("Run", "pwsh", args, CancellationToken.None, onOutput);
    }

    [Fact]
    public void PayloadScriptInstallsThePanelAndLibraryAndFailsOnAMissingSound() {
      InWorkspace((work, zip) => {
        var package = MakePackage(work, "[\"a.wav\", \"b.wav\"]");
        var lines = new List<string>();
        RunPayload(work, package, lines.Add);
        // Only the HUSH_STAGE marker lines are compared, and they must come in this order.
        Assert.Equal(new[] { "HUSH_STAGE_LIBRARY", "HUSH_STAGE_VERIFY" }, lines.Where(line => line.StartsWith("HUSH_STAGE")));
        var panel = Path.Combine(package, "isolated-test", "HUSH");
        Assert.True(File.Exists(Path.Combine(panel, "CSXS", "manifest.xml")));
        // The installed index.html must have the stylesheet link placed just before </head>.
        Assert.Contains("<link rel=\"stylesheet\" href=\"scroll-controls.css\">\n</head>", File.ReadAllText(Path.Combine(panel, "index.html")));
        Assert.Contains("/usr/bin/ffprobe", File.ReadAllText(Path.Combine(panel, "speech-tools.json")));

        // This rewrites the same package's script, so the second run writes a catalog naming
        // missing.wav, and the failure message must name that file.
        MakePackage(work, "[\"a.wav\", \"missing.wav\"]");
        Assert.Contains("missing.wav", Assert.Throws<IOException>(() => RunPayload(work, package, null)).Message);
      });
    }
  }
}
