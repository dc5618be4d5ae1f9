using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// An HTTP server on 127.0.0.1 that answers "Range: bytes=START-END" with those bytes of Data, or
/// as a test sets Reply. Asked holds each request's Range header.
/// </summary>
internal sealed class RangeServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly byte[] Data;
    public readonly string Url;
    public readonly List<string> Asked = new List<string>();
    public Action<HttpListenerResponse, long, long> Reply;

    public RangeServer(int length)
    {
        Data = new byte[length];
        new Random(length).NextBytes(Data);
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        Reply = (response, start, end) => Answer(response, "bytes " + start + "-" + end + "/" + length, start, end);
        new Thread(Listen) { IsBackground = true }.Start();
    }

    /// <summary>Sends Data[start..end] as 206 with contentRange, or as 200 when it is null.</summary>
    public void Answer(HttpListenerResponse response, string contentRange, long start, long end, bool unknownLength = false)
    {
        response.StatusCode = contentRange == null ? 200 : 206;
        if (contentRange != null)
            response.Headers["Content-Range"] = contentRange;
        response.SendChunked = unknownLength;
        if (!unknownLength)
            response.ContentLength64 = end - start + 1;
        response.OutputStream.Write(Data, (int)start, (int)(end - start + 1));
    }

    private void Listen()
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string range = context.Request.Headers["Range"];
                lock (Asked)
                    Asked.Add(range);
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                Reply(context.Response, long.Parse(bounds[0]), long.Parse(bounds[1]));
                context.Response.Close();
            }
        }
        catch (Exception)
        {
            // The listener was closed.
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
