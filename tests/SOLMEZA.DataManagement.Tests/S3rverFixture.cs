/*
 * Runs s3rver under node with a new temporary data directory and port 0, then reads its standard
 * output until a "listening on" line gives the chosen port, which forms ServiceUrl. xUnit creates
 * one instance for the "s3rver" collection and disposes it after those tests, killing the process
 * and deleting the data directory. Clients from Client() use path-style addressing and cap
 * ListObjects pages at two keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

/// <summary>Starts the s3rver stand-in (stubs/s3rver, after `npm ci` there) on 127.0.0.1 at a free port; stops it after the tests.</summary>
public sealed class S3rverFixture : IDisposable {
    readonly Process server;
    /// <summary>
    /// The GUID makes the directory unique per fixture.
    /// </summary>
    readonly string dataDir = Path.Combine(Path.GetTempPath(), "s3rver-" + Guid.NewGuid().ToString("N"));
    public string ServiceUrl { get; private set; }

    public S3rverFixture() {
        // CallerFilePath supplies this source file's path at compile time; two levels above its
        // folder is the repository root.
        string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "../.."));
        Directory.CreateDirectory(dataDir);
        // With "-p 0" the operating system picks a free port, which the server reports on standard
        // output.
        server = Process.Start(new ProcessStartInfo("node",
            "\"" + Path.Combine(repo, "stubs/s3rver/node_modules/s3rver/bin/s3rver.js") + "\" -s -a 127.0.0.1 -p 0 -d \"" + dataDir + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        var read = server.StandardOutput.ReadLineAsync();
        Match port = Match.Empty;
        // Each line gets up to 30 seconds. The loop ends on a match, on a timeout, or when the
        // output ends (a null line).
        while (!port.Success && read.Wait(TimeSpan.FromSeconds(30)) && read.Result != null) {
            port = Regex.Match(read.Result, @"listening on 127\.0\.0\.1:(\d+)");
            if (!port.Success) read = server.StandardOutput.ReadLineAsync();
        }
        // Dispose kills the process and removes the data directory before the error is thrown; the
        // server's error output goes into the message.
        if (!port.Success) { Dispose(); throw new InvalidOperationException("s3rver did not start: " + server.StandardError.ReadToEnd()); }
        ServiceUrl = "http://127.0.0.1:" + port.Groups[1].Value;
    }

    /// <summary>A client for the stand-in that lists at most two keys a page, so listings are paged.</summary>
    public IAmazonS3 Client() {
        // Path-style addressing puts the bucket in the URL path, since a bucket name cannot be
        // prefixed to the IP address 127.0.0.1.
        return new PagedClient(new AmazonS3Config { ServiceURL = ServiceUrl, ForcePathStyle = true });
    }

    class PagedClient : AmazonS3Client {
        public PagedClient(AmazonS3Config config) : base("S3RVER", "S3RVER", config) { }
        public override ListObjectsResponse ListObjects(ListObjectsRequest request) {
            // Only the synchronous ListObjects is overridden, so only calls through it are paged
            // at two keys.
            request.MaxKeys = 2;
            return base.ListObjects(request);
        }
    }

    static string SourceFile([CallerFilePath] string path = null) { return path; }

    public void Dispose() {
        // Process members such as HasExited can throw InvalidOperationException; disposal ignores
        // that so the directory is still deleted.
        try { if (!server.HasExited) { server.Kill(); server.WaitForExit(5000); } } catch (InvalidOperationException) { }
        try { Directory.Delete(dataDir, true); } catch (IOException) { }
    }
}

[CollectionDefinition("s3rver")]
public class S3rverCollection : ICollectionFixture<S3rverFixture> { }
