using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FaceReady.Tests;

/// A loopback listener of the tests' own in the accounts server's place: it keeps each request's
/// path and body, and answers every one with the same status and body.
sealed class Accounts : IDisposable
{
    readonly HttpListener _http = new();
    public readonly List<(string Path, string Body)> Requests = [];
    public readonly string Url = "http://127.0.0.1:" + FreePort();

    public Accounts(int status, string body)
    {
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await _http.GetContextAsync();
                    var request = (ctx.Request.Url!.AbsolutePath, new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    lock (Requests) Requests.Add(request);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
            }
            catch { /* closed */ }
        });
    }

    /// A loopback port that nothing listens on.
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _http.Close();
}
