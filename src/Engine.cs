/*
 * Installs the sound library and editor panel. Install works inside a temporary workspace filled
 * from embedded resources. It first confirms the purchase with the activation endpoint, then finds
 * or downloads Node.js and FFmpeg/FFprobe and checks each archive's SHA-256. It then downloads and
 * hash-checks the panel update, downloads the library archive and extracts both. Last, it runs the
 * bundled PowerShell script with the tool paths. Every external program goes through Run, and a
 * non-zero exit becomes an IOException whose message is the program's combined output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace HushSetup {
  internal static class Engine {
    const string Site = "https://store.example/checkout/";
    static readonly string Runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "HUSH", "setup-runtime");

    /// <summary>
    /// Only counts matching processes. Each Process handle is disposed at once because only the
    /// array length is needed.
    /// </summary>
    public static bool AdobeIsOpen() {
      foreach (var name in new[] { "AfterFX", "Adobe Premiere Pro" }) {
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes) process.Dispose();
        if (processes.Length > 0) return true;
      }
      return false;
    }

    /// <summary>
    /// The steps must run in this order: activation, then tools, then the update download and its
    /// hash check, then the library download, then extraction and setup. A failed step throws, so
    /// nothing after it runs.
    /// </summary>
    public static void Install(string buyer, string license, IProgress<InstallState> progress, CancellationToken token) {
      InWorkspace((work, zip) => {
        // Redirects are turned off, and buffered response bodies are capped at 64 KB.
        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })) {
          client.Timeout = TimeSpan.FromSeconds(45);
          client.MaxResponseContentBufferSize = 64 * 1024;
          const string updatePackage = "premiere-0.2.3";
          const string updateHash = "d7fd31d2cdc31fbd6cf17226a0228d8ea61ab4a4de7f8befae7239a01d7e39d0";
          // The same dictionary is reused for later requests. Activation posts only email and
          // code, because the "package" key is added afterwards.
          var values = new Dictionary<string, string> { { "email", buyer }, { "code", license } };
          Activate(client, values, progress, token);
          var tools = ResolveTools(client, work, zip, progress, token);
          var update = Path.Combine(work, "HUSH-Premiere-0.2.3.zip");
          values["package"] = updatePackage;
          Report(progress, "Загружаем HUSH 0.2.3", "Получаем обновление панели Adobe…", -1, true);
          // The form is built by a lambda that reads values when it is called. It therefore sends
          // whatever "package" holds at that moment, which here is the update package name.
          Transfer.Download(client, Site + "download.php", () => new FormUrlEncodedContent(values), update, "Загружаем HUSH 0.2.3", progress, token);
          VerifyHash(update, updateHash, "Не удалось проверить целостность обновления HUSH 0.2.3.");
          values["package"] = "library";
          Report(progress, "Загружаем библиотеку", "Запрашиваем 9 648 звуков…", -1, true);
          var archive = Path.Combine(work, "HUSH.7z");
          Transfer.Download(client, Site + "download.php", () => new FormUrlEncodedContent(values), archive, "Загружаем библиотеку", progress, token);
          // Passing false keeps the open-editor check active before the setup script runs.
          InstallPayload(archive, update, work, zip, tools, progress, token, false);
        }
      });
    }

    /// <summary>
    /// Each call gets its own GUID-named temp folder, so parallel or leftover runs never share
    /// files.
    /// </summary>
    static void InWorkspace(Action<string, string> action) {
      var work = Path.Combine(Path.GetTempPath(), "HUSH-Setup-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(work);
      try {
        foreach (var name in new[] { "7za.exe", "7-Zip-License.txt", "install-payload.ps1", "verify-library.cjs", "scroll-controls.css", "patch-speech.cjs" }) {
          using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
          using (var target = File.Create(Path.Combine(work, name))) source.CopyTo(target);
        }
        // The zip argument is the 7za.exe just copied out of the resources. Every extraction below
        // uses that copy.
        action(work, Path.Combine(work, "7za.exe"));
      } finally {
        // Delete errors are swallowed so that a failed cleanup does not hide an exception thrown
        // by action.
        try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
    }

    /// <summary>
    /// The whole request, status check and parsing run inside Transfer.Retry, together with the
    /// step title and the message asking the user to retry.
    /// </summary>
    static void Activate(HttpClient client, Dictionary<string, string> values, IProgress<InstallState> progress, CancellationToken token) {
      var json = new JavaScriptSerializer();
      Transfer.Retry(() => {
        using (var request = new HttpRequestMessage(HttpMethod.Post, Site + "activate.php")) {
          request.Headers.ConnectionClose = true;
          request.Content = new StringContent(json.Serialize(values), Encoding.UTF8, "application/json");
          using (var response = Transfer.ReadNetwork(() => client.SendAsync(request, token).GetAwaiter().GetResult(), token)) {
            // Transfer.CheckTransientStatus runs first, before 400, 401 and 403 are mapped to the
            // "purchase not confirmed" message and any other non-success code to a message naming
            // the HTTP status.
            Transfer.CheckTransientStatus(response);
            if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
              throw new IOException("Покупку не удалось подтвердить. Проверьте почту и код из письма.");
            if (!response.IsSuccessStatusCode) throw new IOException("Сайт активации вернул HTTP " + (int)response.StatusCode + ".");
            var body = Transfer.ReadNetwork(() => response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), token);
            Dictionary<string, object> result;
            // Both exception types the serializer can raise for a bad body are rewrapped as
            // IOException, so callers only need to handle one type.
            try {
              result = json.Deserialize<Dictionary<string, object>>(body);
            } catch (ArgumentException error) {
              throw new IOException("Сайт вернул неожиданный ответ при активации.", error);
            } catch (InvalidOperationException error) {
              throw new IOException("Сайт вернул неожиданный ответ при активации.", error);
            }
            object valid;
            // The value must be the boolean true. A string "true" or the number 1 fails Equals and
            // is treated as a rejected purchase.
            if (result == null || !result.TryGetValue("valid", out valid) || !Equals(valid, true))
              throw new IOException("Покупку не удалось подтвердить. Проверьте почту и код из письма.");
          }
        }
      }, "Проверяем покупку", "Сайт активации не ответил. Проверьте интернет и нажмите «Повторить».", progress, token);
    }

    /// <summary>
    /// Holds the absolute paths of the three executables after each has answered a version probe.
    /// </summary>
    sealed class Tools {
      public string Node;
      public string FFmpeg;
      public string FFprobe;
    }

    /// <summary>
    /// Node is looked for in its runtime folder, then in Program Files, then on PATH. FFmpeg and
    /// FFprobe are looked for in the user's HUSH\tools folder, then in the runtime folder, then on
    /// PATH.
    /// </summary>
    static Tools ResolveTools(HttpClient client, string work, string zip, IProgress<InstallState> progress, CancellationToken token) {
      const string nodeUrl = "https://nodejs.org/dist/v24.16.0/node-v24.16.0-win-x64.zip";
      const string audioUrl = "https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-9.0.2-essentials_build.7z";
      const string nodeHash = "edaca9bd58ec8e92037dac4e877d52f6b8f430b81c18b57e264b4e2fb111cd56";
      const string audioHash = "4705843ccaaf54257c16ad90f3e952ece33c17df964ecf7bfdbb0f49c7171077";
      var node = Path.Combine(Runtime, "node-v24.16.0-win-x64");
      var audio = Path.Combine(Runtime, "ffmpeg-9.0.2-essentials_build");
      var localTools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "HUSH", "tools");
      Report(progress, "Проверяем компоненты", "Node.js, FFmpeg и FFprobe", -1, true);
      var tools = new Tools {
        Node = Find("node", "--version", token, Path.Combine(node, "node.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe")),
        FFmpeg = Find("ffmpeg", "-version", token, Path.Combine(localTools, "ffmpeg.exe"), Path.Combine(audio, "bin", "ffmpeg.exe")),
        FFprobe = Find("ffprobe", "-version", token, Path.Combine(localTools, "ffprobe.exe"), Path.Combine(audio, "bin", "ffprobe.exe"))
      };
      if (tools.Node == null) {
        Provision(client, nodeUrl, nodeHash, work, zip, node, "Node.js", progress, token);
        tools.Node = Find("node", "--version", token, Path.Combine(node, "node.exe"));
      }
      // FFmpeg and FFprobe come from one archive, so if either is missing both are downloaded
      // again.
      if (tools.FFmpeg == null || tools.FFprobe == null) {
        Provision(client, audioUrl, audioHash, work, zip, audio, "FFmpeg и FFprobe", progress, token);
        // After provisioning, only the freshly unpacked path is probed again. A copy that failed
        // on PATH is never picked up instead.
        tools.FFmpeg = Find("ffmpeg", "-version", token, Path.Combine(audio, "bin", "ffmpeg.exe"));
        tools.FFprobe = Find("ffprobe", "-version", token, Path.Combine(audio, "bin", "ffprobe.exe"));
      }
      if (tools.Node == null || tools.FFmpeg == null || tools.FFprobe == null)
        throw new IOException("Не удалось запустить один из компонентов HUSH.");
      return tools;
    }

    /// <summary>
    /// The preferred paths are tried before the PATH entries. Distinct, ignoring case, drops a path
    /// that appears in both lists. Relative or missing paths are skipped without being run.
    /// </summary>
    static string Find(string name, string args, CancellationToken token, params string[] preferred) {
      var pathEntries = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
      var onPath = pathEntries.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => Path.Combine(path.Trim().Trim('"'), name + ".exe"));
      foreach (var candidate in preferred.Concat(onPath).Distinct(StringComparer.OrdinalIgnoreCase)) {
        token.ThrowIfCancellationRequested();
        if (!Path.IsPathRooted(candidate) || !File.Exists(candidate)) continue;
        try {
          using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // Each probe is limited to 8 seconds. A timeout alone is swallowed, and the next
            // candidate is tried. If the user cancels, ThrowIfCancellationRequested in the catch
            // rethrows.
            bounded.CancelAfter(TimeSpan.FromSeconds(8));
            var version = Run(candidate, args, bounded.Token).Trim();
            if (name == "node") {
              Version parsed;
              // For example, "v22.3.1" becomes "22.3.1", which parses with Major 22 and is
              // accepted. "v18.19.0" is rejected, and so is a bare "22" because Version needs at
              // least two parts.
              if (Version.TryParse(version.TrimStart('v'), out parsed) && parsed.Major >= 20) return candidate;
            } else if (version.StartsWith(name + " version", StringComparison.OrdinalIgnoreCase)) return candidate;
          }
        } catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); } catch (IOException) { } catch (System.ComponentModel.Win32Exception) { }
      }
      return null;
    }

    static void Provision(HttpClient client, string url, string expected, string work, string zip, string destination, string name, IProgress<InstallState> progress, CancellationToken token) {
      // The download is saved under the URL's file name inside the workspace, so it is removed
      // together with the workspace.
      var archive = Path.Combine(work, Path.GetFileName(url));
      Transfer.Download(client, url, null, archive, "Загружаем " + name, progress, token);
      VerifyHash(archive, expected, "Контрольная сумма компонента не совпала: " + name);
      Directory.CreateDirectory(Runtime);
      // The stage folder sits inside Runtime, on the same volume as destination, which
      // Directory.Move requires.
      var stage = Path.Combine(Runtime, "stage-" + Guid.NewGuid().ToString("N"));
      try {
        Run(zip, "x -y " + Quote(archive) + " " + Quote("-o" + stage), token);
        // The archive must contain a top folder named like destination's last part. For example,
        // the Node archive must unpack to stage\node-v24.16.0-win-x64.
        var staged = Path.Combine(stage, Path.GetFileName(destination));
        if (!Directory.Exists(staged)) throw new IOException("Компонент не найден в архиве: " + name);
        var previous = Path.Combine(stage, "previous");
        // An existing install is moved aside into stage\previous first. If the move into place
        // fails, it is moved back.
        if (Directory.Exists(destination)) Directory.Move(destination, previous);
        try { Directory.Move(staged, destination); } catch { if (Directory.Exists(previous) && !Directory.Exists(destination)) Directory.Move(previous, destination); throw; }
      } finally {
        // The stage folder is kept only when the old install is still inside it and destination is
        // missing, so that copy is not deleted.
        if (!Directory.Exists(Path.Combine(stage, "previous")) || Directory.Exists(destination)) {
          try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
      }
    }

    static void VerifyHash(string archive, string expected, string error) {
      using (var sha = SHA256.Create())
      using (var file = File.OpenRead(archive)) {
        // BitConverter gives uppercase pairs separated by dashes. Removing the dashes leaves 64
        // hex characters, which are compared with expected regardless of case.
        var hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException(error);
      }
    }

    static void InstallPayload(string archive, string update, string work, string zip, Tools tools, IProgress<InstallState> progress, CancellationToken token, bool isolated) {
      var payload = Path.Combine(work, "payload");
      Report(progress, "Проверяем и распаковываем HUSH", "Проверка целостности архива…", -1, true);
      // The first six bytes must match the fixed signature. All stops at the first mismatch, so a
      // short or HTML reply is rejected before 7-Zip runs.
      using (var file = File.OpenRead(archive)) { var signature = new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }; if (!signature.All(b => file.ReadByte() == b)) throw new IOException("Сайт вернул файл в неожиданном формате."); }
      try {
        Run(zip, "x -y " + Quote(archive) + " " + Quote("-o" + payload), token);
      } catch (IOException) {
        throw new IOException("Архив повреждён или не хватает свободного места для распаковки.");
      }
      // The payload root and its direct subfolders are searched. Exactly one of them may contain
      // both the manifest and the install script. If the root and a subfolder both match, the
      // result is an error.
      var candidates = Directory.GetDirectories(payload).Concat(new[] { payload })
        .Where(p => File.Exists(Path.Combine(p, @"dist\CSXS\manifest.xml")) && File.Exists(Path.Combine(p, @"scripts\install-cc0-pack.ps1")))
        .ToArray();
      if (candidates.Length != 1) throw new IOException("В архиве отсутствует полный пакет HUSH.");
      var package = candidates[0];
      var updateTarget = Path.Combine(package, "dist");
      Report(progress, "Применяем HUSH 0.2.3", "Добавляем обработку речи и автосубтитры для Premiere Pro.", -1, true);
      // The update is extracted over the package's dist folder, and -y overwrites any files
      // already there.
      try { Run(zip, "x -y " + Quote(update) + " " + Quote("-o" + updateTarget), token); } catch (IOException error) { throw new IOException("Не удалось распаковать обновление HUSH 0.2.3.", error); }
      token.ThrowIfCancellationRequested();
      // The check runs only after all downloads and extractions. Closing the editors while those
      // run is therefore enough.
      if (!isolated && AdobeIsOpen()) throw new IOException("Закройте After Effects и Premiere Pro перед установкой.");
      Report(progress, "Устанавливаем панель Adobe", "Проверяем связь панели с After Effects и Premiere Pro.", -1, false);
      var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
      var setup = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(Path.Combine(work, "install-payload.ps1")) + " -Package " + Quote(package) + " -Node " + Quote(tools.Node) + " -FFmpeg " + Quote(tools.FFmpeg) + " -FFprobe " + Quote(tools.FFprobe) + (isolated ? " -IsolatedTest" : "");
      // The script runs with CancellationToken.None. These two stdout marker lines switch the
      // progress text, and all other lines only go into the error output.
      try { Run(powershell, setup, CancellationToken.None, line => { if (line == "HUSH_STAGE_LIBRARY") Report(progress, "Добавляем звуки", "Копируем и индексируем библиотеку SFX.", -1, false); if (line == "HUSH_STAGE_VERIFY") Report(progress, "Проверяем библиотеку", "Сверяем звуки с каталогом.", -1, false); }); } catch (IOException error) {
        var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "HUSH");
        Directory.CreateDirectory(logFolder);
        // Only the exception message, which is the script's combined stdout and stderr from Run,
        // is written. A new file replaces the previous log.
        File.WriteAllText(Path.Combine(logFolder, "setup-error.log"), error.Message, Encoding.UTF8);
        throw new IOException("Не удалось завершить установку. Подробности в HUSH\\setup-error.log в папке пользователя.");
      }
    }

    static string Run(string file, string args, CancellationToken token, Action<string> onOutput = null) {
      // Stdout and stderr go into one buffer. The lock is needed because the two events can fire
      // on different threads. Only stdout lines are forwarded to onOutput.
      token.ThrowIfCancellationRequested(); var output = new StringBuilder();
      using (var process = new Process { StartInfo = new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } }) {
        process.OutputDataReceived += (sender, data) => { if (data.Data == null) return; lock (output) output.AppendLine(data.Data); if (onOutput != null) onOutput(data.Data); };
        process.ErrorDataReceived += (sender, data) => { if (data.Data != null) lock (output) output.AppendLine(data.Data); };
        process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        // If the token is cancelled the process is killed, and errors from a process that has
        // already exited are ignored. Disposing the registration after WaitForExit stops a late
        // kill.
        using (token.Register(() => {
          try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
        })) process.WaitForExit();
        // A killed process ends with a non-zero code. Checking the token first reports it as a
        // cancellation, not as a tool failure.
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new IOException(output.ToString().Trim());
      }
      return output.ToString();
    }
    /// <summary>
    /// Wraps the value in double quotes as it is, with no escaping.
    /// </summary>
    static string Quote(string path) { return "\"" + path + "\""; }

    /// <summary>
    /// A null progress is allowed, and the report is then simply skipped.
    /// </summary>
    static void Report(IProgress<InstallState> progress, string title, string details, int percent, bool cancel) {
      if (progress != null) progress.Report(new InstallState(title, details, percent, cancel));
    }
  }
}
