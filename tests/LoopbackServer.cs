/*
 * Gives the HTTP tests a local server and a throwaway temporary folder. The server's replies come
 * from a handler, and the requests it received can be inspected. It picks a free port, starts
 * listening, and then serves requests one at a time on a background loop until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CalnoLor.Native.Tests;

/// <summary>
/// An HttpListener on 127.0.0.1 with a free port that answers each request through the test's
/// handler and records what it received.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    public sealed class Request
    {
        public Request(string method, string pathAndQuery, string body) { Method = method; PathAndQuery = pathAndQuery; Body = body; }
        public string Method { get; }
        public string PathAndQuery { get; }
        public string Body { get; }
    }

    private readonly HttpListener _listener = new HttpListener();
    private readonly Func<Request, (int Status, string Body)> _handler;
    /// <summary>
    /// Appended under a lock on the list itself, which readers can also take.
    /// </summary>
    public List<Request> Requests { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer(Func<Request, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Binding port 0 lets the system choose a free port. The probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop runs in the background, and the constructor returns as soon as the listener has
        // started.
        Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync fails once the listener is stopped, and that failure ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            string body;
            // The whole request body is read as UTF-8 before the handler sees it.
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var request = new Request(ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, body);
            lock (Requests) Requests.Add(request);
            // The handler runs on the loop itself, so requests are answered one after another.
            var (status, responseBody) = _handler(request);
            var bytes = Encoding.UTF8.GetBytes(responseBody);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            // The length comes from the UTF-8 byte count, not the string length, so non-ASCII
            // bodies are sent whole.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        // Stopping the listener makes the pending GetContextAsync throw, and the loop then
        // returns.
        _listener.Stop();
        _listener.Close();
    }
}

/// <summary>A database file in the temporary folder, deleted with the test.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each folder unique across tests.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calnolor-tests-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Delete errors are swallowed, so a file still held open does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
