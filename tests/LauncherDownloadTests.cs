/*
 * Runs LauncherDownload.Fetch against a local RangeServer and checks the Range headers it recorded
 * in Asked and the bytes left on disk. Each test swaps the server's Reply hook to shape the
 * responses. The cases are resuming a saved prefix, restarting when the saved file cannot be a
 * prefix, rejecting mismatched replies after one request, retrying server errors, and a stalled
 * body.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class LauncherDownloadTests
{
    /// <summary>
    /// Gives every call a 60-second limit unless told otherwise, and a progress sink whose reports
    /// nobody reads.
    /// </summary>
    private static Task Fetch(RangeServer server, string path, long size, double seconds = 60)
    {
        return LauncherDownload.Fetch(server.Url, path, size, TimeSpan.FromSeconds(seconds), new Progress<long>());
    }

    [Fact]
    public async Task ResumesFromTheSavedPrefixInFourMiBRanges()
    {
        using (RangeServer server = new RangeServer(9000000))
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, server.Data.Take(1000).ToArray());
            await Fetch(server, path, server.Data.Length);
            // Chunks are 4 MiB, 4194304 bytes: from the saved 1000 the first ends at 1000 +
            // 4194304 - 1 = 4195303, the second at 8389607, and the last is cut to the final byte
            // 8999999.
            Assert.Equal(new[] { "bytes=1000-4195303", "bytes=4195304-8389607", "bytes=8389608-8999999" }, server.Asked);
            Assert.Equal(server.Data, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public async Task StartsAgainWhenTheSavedPartCannotBeKept()
    {
        using (RangeServer server = new RangeServer(1000))
        {
            string path = Path.GetTempFileName();
            // 1001 saved bytes exceed the 1000-byte size, so they cannot be a prefix and the first
            // request starts at byte 0.
            File.WriteAllBytes(path, new byte[1001]);
            await Fetch(server, path, 1000);
            Assert.Equal("bytes=0-999", server.Asked[0]);
            Assert.Equal(server.Data, File.ReadAllBytes(path));

            // A 200 reply ignores the range and carries the whole file.
            File.WriteAllBytes(path, new byte[500]);
            server.Reply = (response, start, end) => server.Answer(response, null, 0, 999);
            await Fetch(server, path, 1000);
            Assert.Equal(server.Data, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public async Task BadRepliesEndAtOnceAfterOneRequest()
    {
        // Each reply disagrees with the 0-499 range requested for a 500-byte download, either in
        // the Content-Range start or in the body length.
        Action<RangeServer, HttpListenerResponse>[] replies =
        {
            (server, response) => server.Answer(response, "bytes 1-500/500", 0, 499),
            (server, response) => server.Answer(response, "bytes 0-499/500", 0, 498),
            (server, response) => server.Answer(response, "bytes 0-499/500", 0, 500, true),
        };
        foreach (Action<RangeServer, HttpListenerResponse> reply in replies)
        {
            using (RangeServer server = new RangeServer(1000))
            {
                server.Reply = (response, start, end) => reply(server, response);
                await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(server, Path.GetTempFileName(), 500));
                // Exactly one request shows that such replies are not retried the way server
                // errors are.
                Assert.Single(server.Asked);
            }
        }
    }

    [Fact]
    public async Task RetriesTwoFailuresInARowButNotThree()
    {
        using (RangeServer server = new RangeServer(1000))
        {
            Action<HttpListenerResponse, long, long> serve = server.Reply;
            int failing = 2;
            server.Reply = (response, start, end) =>
            {
                // The postfix decrement gives the first requests a 500 while the count lasts, so
                // with 2 the third attempt is served.
                if (failing-- > 0)
                    response.StatusCode = 500;
                else
                    serve(response, start, end);
            };
            string path = Path.GetTempFileName();
            await Fetch(server, path, 1000);
            Assert.Equal(server.Data, File.ReadAllBytes(path));

            // Three 500s in a row use up the retries, and the WebException reaches the caller.
            failing = 3;
            await Assert.ThrowsAsync<WebException>(() => Fetch(server, Path.GetTempFileName(), 1000));
        }
    }

    [Fact]
    public async Task AStalledServerEndsAtTheTimeLimit()
    {
        using (RangeServer server = new RangeServer(1000))
        {
            server.Reply = (response, start, end) =>
            {
                // The handler sends ten bytes of the promised range and then blocks its thread
                // forever, so only the one-second limit can end the read.
                server.Answer(response, "bytes 0-999/1000", 0, 9, true);
                Thread.Sleep(Timeout.Infinite);
            };
            Stopwatch clock = Stopwatch.StartNew();
            await Assert.ThrowsAsync<WebException>(() => Fetch(server, Path.GetTempFileName(), 1000, 1));
            // The upper bound shows that the time limit ended the wait, not some much longer
            // stall.
            Assert.InRange(clock.Elapsed.TotalSeconds, 1, 10);
        }
    }
}
