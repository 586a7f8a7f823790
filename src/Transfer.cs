/*
 * Each download runs as a single attempt lambda inside Retry, which repeats the lambda only when
 * it throws Interrupted. ReadNetwork and CheckTransientStatus turn transport faults and transient
 * HTTP statuses into Interrupted. Any other exception leaves at once. The lambda's captured
 * validator and total carry what the last full response promised, and a later attempt appends to
 * the partial file only while both still match. CopyResponse streams the body under an idle
 * deadline that restarts before every read, and it reports progress as it goes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HushSetup {
  internal static class Transfer {
    /// <summary>
    /// Counts every try, the first one included, so there are at most three pauses between
    /// attempts.
    /// </summary>
    private const int MaxAttempts = 4;
    /// <summary>
    /// Limits a stall, not the whole transfer, because the deadline is reset before each request
    /// and each read.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Marks a failure that may be retried. RetryAfter carries the server's requested pause, if it
    /// sent one.
    /// </summary>
    private sealed class Interrupted : IOException {
      public readonly TimeSpan? RetryAfter;
      public Interrupted(string reason, Exception inner = null,
        TimeSpan? retryAfter = null) : base(reason, inner) { RetryAfter = retryAfter; }
    }

    public static void Retry(Action action, string title, string error,
        IProgress<InstallState> progress, CancellationToken token) {
      for (int attempt = 1; ; attempt++) {
        token.ThrowIfCancellationRequested();
        try { action(); return; }
        catch (Interrupted ex) {
          token.ThrowIfCancellationRequested();
          // The backoff doubles: attempt 1 waits 1 s, attempt 2 waits 2 s and attempt 3 waits 4 s.
          // Attempt 4 never waits, because the next check ends it.
          var wait = TimeSpan.FromSeconds(1 << (attempt - 1));
          // A missing hint compares as false, so the backoff stays. A server hint only lengthens
          // the pause and never shortens it.
          if (ex.RetryAfter > wait) wait = ex.RetryAfter.Value;
          // A requested pause over 30 s ends recovery at once instead of waiting.
          if (attempt == MaxAttempts || wait > TimeSpan.FromSeconds(30)) {
            SaveDiagnostic(title, attempt, ex);
            throw new IOException(error, ex);
          }
          Report(progress, title, string.Format(
              "Восстанавливаем соединение. Попытка {0} из {1}…",
              attempt + 1, MaxAttempts), -1);
          // WaitOne returns true when the token is cancelled, so a cancel during the pause exits
          // at once.
          if (token.WaitHandle.WaitOne(wait)) token.ThrowIfCancellationRequested();
        }
      }
    }

    /// <summary>
    /// Overwrites one log file each time. Write failures are swallowed so that the caller still
    /// throws the user-facing error.
    /// </summary>
    private static void SaveDiagnostic(string title, int attempt, Interrupted failure) {
      try {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "HUSH");
        Directory.CreateDirectory(folder);
        var text = new StringBuilder()
            .AppendLine(DateTimeOffset.Now.ToString("o"))
            .AppendLine(title + " · попытка " + attempt)
            .AppendLine(failure.Message);
        // Starts at the inner exception because the top-level message is already written.
        for (Exception ex = failure.InnerException; ex != null; ex = ex.InnerException) {
          var net = ex as SocketException;
          text.Append(ex.GetType().Name).Append(" 0x")
              .Append(ex.HResult.ToString("X8"));
          if (net != null) text.Append(" ").Append(net.SocketErrorCode);
          text.AppendLine();
        }
        File.WriteAllText(Path.Combine(folder, "setup-network.log"),
            text.ToString(), Encoding.UTF8);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }

    /// <summary>
    /// When the user's token is cancelled, the cancellation propagates unchanged. An idle-timeout
    /// cancellation leaves that token untouched, so it becomes a retriable Interrupted.
    /// </summary>
    public static T ReadNetwork<T>(Func<T> action, CancellationToken token) {
      try { return action(); }
      catch (Exception ex) when (ex is IOException || ex is HttpRequestException ||
          ex is WebException || ex is OperationCanceledException ||
          ex is ObjectDisposedException) {
        token.ThrowIfCancellationRequested();
        throw new Interrupted("Сетевой обмен прерван.", ex);
      }
    }

    public static void CheckTransientStatus(HttpResponseMessage response) {
      int status = (int)response.StatusCode;
      // Only 408, 429 and 5xx count as transient. Every other status returns, and the caller
      // decides what to do with it.
      if (status != 408 && status != 429 && (status < 500 || status > 599)) return;
      var retryAfter = response.Headers.RetryAfter;
      TimeSpan? wait = retryAfter == null ? null : retryAfter.Delta;
      // A date-form hint becomes a delta from now. A date in the past gives a negative value,
      // which never beats the backoff.
      if (retryAfter != null && retryAfter.Date != null)
        wait = retryAfter.Date.Value - DateTimeOffset.UtcNow;
      throw new Interrupted("HTTP " + status, retryAfter: wait);
    }

    /// <summary>One request must remain one file: a changed file triggers a
    /// full download; a missing validator ends recovery instead of splicing.</summary>
    public static void Download(HttpClient client, string url,
        Func<HttpContent> body, string target, string title,
        IProgress<InstallState> progress, CancellationToken token) {
      // These are captured by the lambda, so they survive between attempts. The 128 KiB buffer is
      // reused by every attempt.
      long? total = null;
      EntityTagHeaderValue validator = null;
      var buffer = new byte[131072];
      Retry(() => {
        // Resumes only after an earlier 200 supplied a strong ETag. Otherwise the attempt restarts
        // from zero.
        long offset = validator != null && File.Exists(target)
            ? new FileInfo(target).Length : 0;
        var request = new HttpRequestMessage(
            body == null ? HttpMethod.Get : HttpMethod.Post, url);
        using (request) using (var idle = CancellationTokenSource
            .CreateLinkedTokenSource(token)) {
          if (body != null) request.Content = body();
          request.Headers.ConnectionClose = true;
          // Identity encoding keeps the file's byte positions equal to the server's range
          // positions.
          request.Headers.AcceptEncoding.ParseAdd("identity");
          if (offset > 0) {
            request.Headers.Range = new RangeHeaderValue(offset, null);
            // If-Range makes the server send the full entity as a 200 when it has changed. That
            // branch resets offset to 0, so FileMode.Create truncates the partial file.
            request.Headers.IfRange = new RangeConditionHeaderValue(validator);
          }
          // Covers sending the request and receiving the headers.
          idle.CancelAfter(IdleTimeout);
          using (var response = ReadNetwork(() => client.SendAsync(request,
              HttpCompletionOption.ResponseHeadersRead, idle.Token).GetAwaiter().GetResult(),
              token)) {
            CheckTransientStatus(response);
            var headers = response.Content.Headers;
            var entity = response.Headers.ETag;
            var length = headers.ContentLength;
            if (response.StatusCode == HttpStatusCode.OK) {
              offset = 0; total = length;
              // Weak or wildcard ETags are refused as validators, so later attempts download from
              // scratch.
              validator = (entity != null && !entity.IsWeak && entity.Tag != "*")
                  ? entity : null;
            } else if (response.StatusCode == HttpStatusCode.PartialContent ||
                (offset > 0 && response.StatusCode ==
                    HttpStatusCode.RequestedRangeNotSatisfiable)) {
              var range = headers.ContentRange;
              // For example, with offset 1000 and total 5000, only "bytes 1000-4999/5000" with
              // Content-Length 4000 and the same ETag passes. A 416 always fails, because the
              // status must be 206.
              bool continues = response.StatusCode == HttpStatusCode.PartialContent
                  && offset != 0 && range != null && range.Unit == "bytes"
                  && range.From == offset && range.Length != null
                  && range.Length > offset
                  && range.To == range.Length - 1
                  && (!total.HasValue || total == range.Length)
                  && validator.Equals(entity) && (length == null
                      || length == range.Length - offset);
              if (!continues) {
                // Clearing these makes the next attempt start from zero instead of splicing.
                validator = null; total = null;
                throw new Interrupted("Сервер вернул несовместимый диапазон байтов.");
              }
              total = range.Length;
              // Length becomes the remaining bytes, so the space check counts only what is still
              // missing.
              length = total.Value - offset;
            } else throw new IOException("Сервер отклонил загрузку (HTTP "
                + (int)response.StatusCode + ").");
            foreach (string encoding in headers.ContentEncoding)
              if (!string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Сайт вернул архив в неожиданном формате.");

            string root = Path.GetPathRoot(Path.GetFullPath(target));
            using (var output = new FileStream(target, offset == 0
                ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
              // An unknown length compares as false, so the check is skipped.
              if (length > new DriveInfo(root).AvailableFreeSpace)
                throw new IOException("На диске " + root +
                    " недостаточно места для загрузки.");
              CopyResponse(response, output, offset, total, buffer, idle,
                  title, progress, token);
            }
          }
        }
      }, title,
        "Связь с сервером прервалась. Проверьте интернет и нажмите «Повторить».",
        progress, token);
    }

    private static void CopyResponse(HttpResponseMessage response, FileStream output,
        long offset, long? total, byte[] buffer, CancellationTokenSource idle,
        string title, IProgress<InstallState> progress, CancellationToken token) {
      // Starting at -1000 makes the first chunk report immediately.
      long written = offset, lastReport = -1000;
      var clock = Stopwatch.StartNew();
      using (var input = ReadNetwork(
          () => response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), token))
      using (idle.Token.Register(() => {
        try { input.Dispose(); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
      })) {
        while (!total.HasValue || written < total.Value) {
          idle.CancelAfter(IdleTimeout);
          // Caps each read at the bytes still expected, so no more than total is ever written.
          int count = total.HasValue
              ? (int)Math.Min(buffer.Length, total.Value - written) : buffer.Length;
          int read = ReadNetwork(() => input.ReadAsync(buffer, 0, count, idle.Token)
              .GetAwaiter().GetResult(), token);
          if (read == 0) break;
          output.Write(buffer, 0, read);
          written += read;
          if (clock.ElapsedMilliseconds - lastReport >= 350) {
            lastReport = clock.ElapsedMilliseconds;
            double speed = (written - offset) / Math.Max(0.25, clock.Elapsed.TotalSeconds);
            // Holds at 99 until the final report. An unknown or zero total gives -1.
            int percent = total > 0
                ? Math.Min(99, (int)(100.0 * written / total.Value)) : -1;
            string sized = percent < 0 ? Size(written)
                : Size(written) + " из " + Size(total.Value);
            // For example, 600 MB left at 2 MB/s is 300 s, which shows as 5 min.
            string remaining = percent < 0 || total <= written ? ""
                : "  ·  осталось ~" + Math.Ceiling((total.Value - written) / speed / 60) + " мин";
            Report(progress, title,
                sized + "  ·  " + Size(speed) + "/с" + remaining, percent);
          }
        }
        token.ThrowIfCancellationRequested();
        // Receiving no new bytes, or a short count, is retriable. If a validator is held, the
        // partial file is kept for resuming.
        if (written == offset || (total.HasValue && written != total.Value))
          throw new Interrupted("Загрузка закончилась до получения всех байтов.");
      }
      // 100 is reported only after the loop ends without a shortfall.
      Report(progress, title, Size(written) + " загружено", 100);
    }

    private static string Size(double bytes) {
      // For example, 1610612736 bytes gives "1.50 ГБ" and 5242880 gives "5.0 МБ", using the
      // current culture's decimal separator.
      return bytes >= 1073741824
          ? (bytes / 1073741824).ToString("0.00") + " ГБ"
          : (bytes / 1048576).ToString("0.0") + " МБ";
    }

    private static void Report(IProgress<InstallState> progress, string title,
        string details, int percent) {
      // A null progress is allowed and simply skips reporting.
      if (progress != null)
        progress.Report(new InstallState(title, details, percent, true));
    }
  }
}
