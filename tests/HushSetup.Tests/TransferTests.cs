/*
 * Runs Transfer.Download against a local HttpListener. The constructor finds a free port by
 * binding a TcpListener to port 0 and releasing it. It then starts a background thread that takes
 * requests one at a time, records each Range header, and calls respond with the request's index
 * and resume offset. Each test sets respond before it downloads. Dispose closes the listener,
 * which makes GetContext throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace HushSetup.Tests {
  // Transfer.Download against a local HttpListener whose answers each test scripts, request by
  // request; the listener records the Range header of every request it gets.
  public sealed class TransferTests : IDisposable {
    /// <summary>
    /// 30,000 repeats of ten digits make 300,000 bytes; a cut response sends only the first
    /// 100,000, so a resume asks for bytes=100000-.
    /// </summary>
    static readonly byte[] Content = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("0123456789", 30000)));
    /// <summary>
    /// The message Download throws once it stops retrying.
    /// </summary>
    const string Failed = "Связь с сервером прервалась. Проверьте интернет и нажмите «Повторить».";
    readonly HttpListener listener = new HttpListener();
    readonly List<string> ranges = new List<string>();
    readonly string url, target = Path.GetTempFileName();
    /// <summary>
    /// Takes the request index counted from 0, the response, and the offset from the Range header,
    /// or 0 when there is none.
    /// </summary>
    Action<int, HttpListenerResponse, long> respond;

    public TransferTests() {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      url = root + "HUSH.7z";
      listener.Prefixes.Add(root);
      listener.Start();
      new Thread(() => {
        for (int i = 0; ; i++) {
          HttpListenerContext context;
          try { context = listener.GetContext(); } catch (Exception) { return; }
          var range = context.Request.Headers["Range"];
          lock (ranges) ranges.Add(range);
          // Substring(6) drops "bytes=" and TrimEnd drops the trailing dash, so "bytes=100000-"
          // gives 100000. Exceptions are swallowed so that a broken connection does not end the
          // accept loop.
          try { respond(i, context.Response, range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'))); } catch (Exception) { }
        }
      }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); File.Delete(target); }

    void Download() {
      using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
        Transfer.Download(client, url, null, target, "Загружаем библиотеку", null, CancellationToken.None);
    }

    // Sends Content from offset with the given status and headers; cut ends the connection early.
    static void Send(HttpListenerResponse response, int status, string etag, long offset = 0, bool cut = false, string range = null) {
      // ContentLength64 still announces the whole remainder when cut is set, so the client
      // receives a body shorter than promised. Flush and the 200 ms pause let the 100,000 bytes
      // arrive before Abort resets the connection.
      response.StatusCode = status;
      if (etag != null) response.AddHeader("ETag", etag);
      if (range != null) response.AddHeader("Content-Range", range);
      response.ContentLength64 = Content.Length - offset;
      response.OutputStream.Write(Content, (int)offset, cut ? 100000 : (int)(Content.Length - offset));
      if (cut) { response.OutputStream.Flush(); Thread.Sleep(200); response.Abort(); } else response.Close();
    }

    [Fact]
    public void ACutDownloadResumesWithAStrongETagAndAMatchingRange() {
      // The first request is cut at 100,000 bytes. The retry gets 206 with Content-Range "bytes
      // 100000-299999/300000", which matches the strong ETag and the offset, so the file joins up
      // whole.
      respond = (i, response, offset) => {
        if (i == 0) Send(response, 200, "\"v1\"", cut: true);
        else Send(response, 206, "\"v1\"", offset, range: "bytes " + offset + "-" + (Content.Length - 1) + "/" + Content.Length);
      };
      Download();
      Assert.Equal(Content, File.ReadAllBytes(target));
      Assert.Null(ranges[0]);
      Assert.Equal("bytes=100000-", ranges[1]);
    }

    [Fact]
    public void AWeakETagOrAForeignRangeRestartsFromZero() {
      respond = (i, response, offset) => {
        // A weak ETag cannot resume, so request 1 has no Range. Request 2 does resume, but its
        // Content-Range ends at 299998 and gives a total of 299999, which does not fit the file.
        // So request 3 starts again from zero.
        if (i == 0) Send(response, 200, "W/\"v1\"", cut: true);
        else if (i == 1) Send(response, 200, "\"v2\"", cut: true);
        else if (i == 2) Send(response, 206, "\"v2\"", offset, range: "bytes " + offset + "-" + (Content.Length - 2) + "/" + (Content.Length - 1));
        else Send(response, 200, "\"v2\"");
      };
      Download();
      Assert.Equal(Content, File.ReadAllBytes(target));
      Assert.Equal(new[] { null, null, "bytes=100000-", null }, ranges);
    }

    [Fact]
    public void ATransientStatusIsRetried() {
      // The 503 is retried once, so there are two requests in all.
      respond = (i, response, offset) => { if (i == 0) { response.StatusCode = 503; response.Close(); } else Send(response, 200, null); };
      Download();
      Assert.Equal(Content, File.ReadAllBytes(target));
      Assert.Equal(2, ranges.Count);
    }

    [Fact]
    public void RetriesEndOnALongRetryAfterOrTheFourthFailureAndLeaveANetworkLog() {
      var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "HUSH", "setup-network.log");
      File.Delete(log);
      // A Retry-After of 120 seconds ends the retries after a single request, and the log still
      // records attempt 1.
      respond = (i, response, offset) => { response.StatusCode = 429; response.AddHeader("Retry-After", "120"); response.Close(); };
      Assert.Equal(Failed, Assert.Throws<IOException>(() => Download()).Message);
      Assert.Single(ranges);
      Assert.Contains("Загружаем библиотеку · попытка 1", File.ReadAllText(log));

      // ranges keeps the first part's single request, so 5 means four requests here before giving
      // up.
      respond = (i, response, offset) => { response.StatusCode = 500; response.Close(); };
      Assert.Equal(Failed, Assert.Throws<IOException>(() => Download()).Message);
      Assert.Equal(5, ranges.Count);
      Assert.Contains("Загружаем библиотеку · попытка 4", File.ReadAllText(log));
    }

    [Fact]
    public void AnotherStatusOrAnEncodedBodyIsRefusedAtOnce() {
      // A 404 fails on the first request with the status in the message. A gzip-encoded body is
      // refused just as fast, so two requests in total.
      respond = (i, response, offset) => { response.StatusCode = 404; response.Close(); };
      Assert.Equal("Сервер отклонил загрузку (HTTP 404).", Assert.Throws<IOException>(() => Download()).Message);
      respond = (i, response, offset) => { response.AddHeader("Content-Encoding", "gzip"); Send(response, 200, null); };
      Assert.Equal("Сайт вернул архив в неожиданном формате.", Assert.Throws<IOException>(() => Download()).Message);
      Assert.Equal(2, ranges.Count);
    }
  }
}
