/*
 * Runs FileDownloader.Instance against a local HTTP server, calling Update in a polling loop the
 * way a host loop would. Each test starts with empty AssetDownloadManager progress and size tables
 * and records started requests through OnDownloadStarted. Afterwards it restores
 * MaxActiveDownloads to 3 and deletes its temporary folder, because the downloader and the manager
 * are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MTGALauncher;
using Xunit;

public class FileDownloaderTests : IDisposable
{
    readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    readonly List<FileDownloadRequest> started = new List<FileDownloadRequest>();

    public FileDownloaderTests()
    {
        AssetDownloadManager.bundleProgress.Clear();
        AssetDownloadManager.bundleSizes.Clear();
        FileDownloader.Instance.OnDownloadStarted += started.Add;
    }

    public void Dispose()
    {
        FileDownloader.Instance.OnDownloadStarted -= started.Add;
        AssetDownloadManager.MaxActiveDownloads = 3;
        dir.Delete(true);
    }

    FileDownloadRequest Request(LocalServer server, string name, Action<FileDownloadResponse> onComplete)
    {
        // Callers register each file under its name before queuing it.
        AssetDownloadManager.bundleSizes.Add(name, 0);
        AssetDownloadManager.bundleProgress.Add(name, 0);
        // The URL is the server root plus the name, and the target is a file with that name in the
        // test folder.
        return new FileDownloadRequest(new Uri(server.Url + name), new FileInfo(Path.Combine(dir.FullName, name)), onComplete);
    }

    [Fact]
    public void DownloadsUnpackMtgaFilesMovePlainFilesAndReportHttpErrors()
    {
        byte[] bundle = Encoding.UTF8.GetBytes("bundle contents");
        byte[] plain = Encoding.UTF8.GetBytes("plain contents");
        // The .mtga file is served gzip-compressed so the downloader has to unpack it, while other
        // names are saved as received.
        MemoryStream zipped = new MemoryStream();
        using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress, true))
            gzip.Write(bundle, 0, bundle.Length);

        using LocalServer server = new LocalServer(context =>
        {
            string name = context.Request.Url.AbsolutePath.TrimStart('/');
            // Any name other than the two known files gets a 404 with no body.
            byte[] body = name == "x.mtga" ? zipped.ToArray() : name == "plain.txt" ? plain : null;
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        });

        Dictionary<string, FileDownloadResponse> responses = new Dictionary<string, FileDownloadResponse>();
        foreach (string name in new[] { "x.mtga", "plain.txt", "missing.bin" })
            FileDownloader.Instance.QueueRequest(Request(server, name, response => { lock (responses) responses.Add(name, response); }));

        // Update has to keep being called, because it is what starts queued downloads, at most
        // MaxActiveDownloads at once.
        LocalServer.WaitUntil(() => { FileDownloader.Instance.Update(); lock (responses) return responses.Count == 3; });

        Assert.Equal("bundle contents", File.ReadAllText(responses["x.mtga"].DownloadedFile.FullName));
        // The reported MD5 is lowercase hex of the unpacked contents, not of the gzip bytes that
        // were served.
        Assert.Equal(Convert.ToHexString(MD5.HashData(bundle)).ToLowerInvariant(), responses["x.mtga"].MD5);
        Assert.Equal(plain, File.ReadAllBytes(responses["plain.txt"].DownloadedFile.FullName));
        Assert.Contains("404", responses["missing.bin"].Error.Message);
        Assert.Null(responses["missing.bin"].DownloadedFile);
        // A failed download leaves no file at its target path.
        Assert.False(File.Exists(Path.Combine(dir.FullName, "missing.bin")));
        Assert.Equal(3, started.Count);
    }

    [Fact]
    public void CancelAllDownloadsCancelsTheRunningDownloadDropsTheQueueAndCallsBackOnce()
    {
        // With one slot, second.bin stays queued while first.bin runs, so the cancel must drop it
        // from the queue.
        AssetDownloadManager.MaxActiveDownloads = 1;
        ManualResetEventSlim cancelled = new ManualResetEventSlim();
        using LocalServer server = new LocalServer(context =>
        {
            // The server sends half of an 8192-byte body and holds back the rest until the test
            // has cancelled. This keeps first.bin running when CancelAllDownloads is called.
            byte[] half = new byte[4096];
            context.Response.ContentLength64 = half.Length * 2;
            context.Response.OutputStream.Write(half, 0, half.Length);
            context.Response.OutputStream.Flush();
            cancelled.Wait(TimeSpan.FromSeconds(20));
            context.Response.OutputStream.Write(half, 0, half.Length);
        });

        List<FileDownloadResponse> responses = new List<FileDownloadResponse>();
        FileDownloader.Instance.QueueRequest(Request(server, "first.bin", responses.Add));
        FileDownloader.Instance.QueueRequest(Request(server, "second.bin", responses.Add));

        // Waiting for counted bytes ensures first.bin is running, not just queued, when it is
        // cancelled.
        LocalServer.WaitUntil(() => { FileDownloader.Instance.Update(); return AssetDownloadManager.bundleProgress["first.bin"] > 0; });
        int callbacks = 0;
        FileDownloader.Instance.CancelAllDownloads(() => callbacks++);
        cancelled.Set();
        LocalServer.WaitUntil(() => { FileDownloader.Instance.Update(); return callbacks > 0; });
        // One more Update after the callback fired checks that the callback is not run twice,
        // since Update clears it once it has called it.
        FileDownloader.Instance.Update();

        Assert.Equal(1, callbacks);
        // Only first.bin reports, and as cancelled. second.bin never started, so it has no
        // response and no start event, and neither download leaves a file in the folder.
        Assert.True(Assert.Single(responses).Cancelled);
        Assert.Equal("first.bin", Path.GetFileName(Assert.Single(started).DownloadUri.LocalPath));
        Assert.Empty(dir.GetFiles());
    }
}
