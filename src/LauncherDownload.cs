/*
 * Downloads a file of known size into a partial file on disk through ranged HTTP requests of up to
 * 4 MiB, resuming from whatever bytes the file already holds. Fetch calls ReadRange until the file
 * reaches the size, and retries failed chunks after a growing delay. ReadRange checks each
 * response's status and headers, then streams the body through Read. One Stopwatch and time limit
 * are passed down to every request and read, so each wait is capped both by a 25 second stall
 * limit and by the time left overall.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

internal static class LauncherDownload
{
    /// <summary>
    /// Longest single wait for a response or a read before the request is aborted; SetDeadline
    /// shortens it when less overall time remains.
    /// </summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(25);
    private const int RangeBytes = 4 * 1024 * 1024;

    internal static async Task Fetch(string url, string partialPath, long size,
        TimeSpan timeLimit, IProgress<long> progress)
    {
        Stopwatch clock = Stopwatch.StartNew();
        int failures = 0;

        using (FileStream file = new FileStream(partialPath, FileMode.OpenOrCreate,
            FileAccess.Write, FileShare.Read, 65536, true))
        {
            // A partial file longer than the expected size cannot be a prefix of it, so it is
            // discarded rather than trimmed; a file of exactly the size skips the loop.
            if (file.Length > size)
                file.SetLength(0);
            file.Position = file.Length;
            progress.Report(file.Position);

            while (file.Position < size)
            {
                if (clock.Elapsed >= timeLimit)
                    throw Timeout();

                try
                {
                    await ReadRange(url, file, size, clock, timeLimit, progress);
                    // Each successful chunk resets the count, so only three failures in a row end
                    // the download.
                    failures = 0;
                }
                catch (WebException)
                {
                    // InvalidDataException is not caught here and ends the download at once,
                    // without a retry.
                    if (++failures == 3 || clock.Elapsed >= timeLimit)
                        throw;
                }

                // The delay grows with consecutive failures: 1 second after the first failure, 2
                // seconds after the second.
                if (failures > 0)
                    await Task.Delay(TimeSpan.FromSeconds(failures));
            }
        }
    }

    private static WebException Timeout()
    {
        return new WebException("The download stalled. Open the launcher again to resume.", WebExceptionStatus.Timeout);
    }

    private static void SetDeadline(CancellationTokenSource deadline, Stopwatch clock, TimeSpan timeLimit)
    {
        TimeSpan remaining = timeLimit - clock.Elapsed;
        if (remaining <= TimeSpan.Zero)
            throw Timeout();
        deadline.CancelAfter(remaining < StallLimit ? remaining : StallLimit);
    }

    private static async Task ReadRange(string url, FileStream file, long size,
        Stopwatch clock, TimeSpan timeLimit, IProgress<long> progress)
    {
        long start = file.Position;
        // Inclusive end byte: starting at 0 with a size of 10 MiB, end is 4194303, and the last
        // chunk is cut short at size - 1.
        long end = Math.Min(start + RangeBytes, size) - 1;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "Hazy Windows Launcher";
        request.KeepAlive = false;
        request.AddRange(start, end);

        using (CancellationTokenSource deadline = new CancellationTokenSource())
        using (deadline.Token.Register(request.Abort))
        {
            SetDeadline(deadline, clock, timeLimit);
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            {
                long remaining = end - start + 1;
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    string expected = string.Format(CultureInfo.InvariantCulture,
                        "bytes {0}-{1}/{2}", start, end, size);
                    // The header must match exactly, as in bytes 0-4194303/10485760, so a shifted
                    // range or a changed total is rejected before anything is written at the wrong
                    // offset.
                    if (!string.Equals(response.Headers[HttpResponseHeader.ContentRange], expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The server returned an unexpected download range.");
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A 200 response means the range was ignored and the whole body follows, so
                    // the file is rewritten from the start.
                    remaining = size;
                }
                else
                {
                    throw new InvalidDataException("The server returned an unexpected download response.");
                }
                if (response.ContentLength >= 0 && response.ContentLength != remaining)
                    throw new InvalidDataException("The server reported a different download size.");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    file.SetLength(0);
                    file.Position = 0;
                    progress.Report(0);
                }

                using (Stream input = response.GetResponseStream())
                {
                    byte[] buffer = new byte[65536];
                    while (remaining > 0)
                    {
                        int count = await Read(input, buffer,
                            (int)Math.Min(remaining, buffer.Length), deadline, clock, timeLimit);
                        if (count == 0)
                            throw new WebException("The download ended early.", WebExceptionStatus.ReceiveFailure);
                        await file.WriteAsync(buffer, 0, count);
                        remaining -= count;
                        progress.Report(file.Position);
                    }

                    // With no Content-Length, one extra read must reach end of stream to show the
                    // body was not longer than expected.
                    if (response.ContentLength == -1 &&
                        await Read(input, buffer, 1, deadline, clock, timeLimit) != 0)
                    {
                        throw new InvalidDataException("The server sent more bytes than expected.");
                    }
                }
            }
        }
    }

    private static async Task<int> Read(Stream input, byte[] buffer, int count,
        CancellationTokenSource deadline, Stopwatch clock, TimeSpan timeLimit)
    {
        try
        {
            // The deadline is rearmed before every read, so the stall limit applies to each read
            // rather than to the whole chunk.
            SetDeadline(deadline, clock, timeLimit);
            return await input.ReadAsync(buffer, 0, count, deadline.Token);
        }
        catch (OperationCanceledException)
        {
            throw Timeout();
        }
        catch (ObjectDisposedException e)
        {
            // A disposed stream after the deadline fired is reported as a stall; any other
            // disposal counts as an interrupted connection.
            if (deadline.IsCancellationRequested)
                throw Timeout();
            throw new WebException("The download connection was interrupted.", e, WebExceptionStatus.ReceiveFailure, null);
        }
        catch (IOException e)
        {
            // Wrapping the error as a WebException lets Fetch retry the chunk.
            throw new WebException("The download connection was interrupted.", e, WebExceptionStatus.ReceiveFailure, null);
        }
    }
}
