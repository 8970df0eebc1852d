/*
 * Listens on a system-chosen loopback port for a browser redirect to /callback and returns its
 * code, state and error query values. Any other request gets a 404, and the receiver keeps waiting
 * for the next connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace AlriMex.Launcher.Core;

public sealed class LoopbackReceiver : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; Port reports it once the constructor has started the
    /// listener.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public LoopbackReceiver() { listener.Start(); }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public async Task<Callback?> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The caller's token and the timeout feed one source, so either one ends a pending accept
        // or read with an OperationCanceledException.
        cts.CancelAfter(timeout);
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(cts.Token);
            client.ReceiveTimeout = 5000;
            var stream = client.GetStream();
            var buffer = new byte[8192];
            var length = 0;
            // Reads until the blank line that ends the headers, until the peer closes, or until
            // 8192 bytes have arrived; only the request line is used after that.
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), cts.Token);
                if (read == 0) break;
                length += read;
                if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
            }
            // For example, GET /callback?code=abc&state=xyz HTTP/1.1 gives head[1] as
            // /callback?code=abc&state=xyz, whose query yields code abc and state xyz; absent keys
            // come back null.
            var head = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0].Split(' ');
            if (head.Length < 2 || head[0] != "GET" || !head[1].StartsWith("/callback?", StringComparison.Ordinal))
            {
                await Respond(stream, "404 Not Found", "");
                continue;
            }
            var query = HttpUtility.ParseQueryString(head[1]["/callback?".Length..]);
            await Respond(stream, "200 OK",
                "<!doctype html><meta charset=\"utf-8\"><title>AlriMex</title>"
                + "<body style=\"font:18px system-ui;background:#0a0a0a;color:#f2f2f0;display:grid;place-items:center;height:100vh;margin:0\">"
                + "<div style=\"text-align:center\"><h1 style=\"color:#c6ff00\">Done</h1><p>Go back to the AlriMex launcher.</p></div>");
            return new Callback(query["code"], query["state"], query["error"]);
        }
    }

    private static async Task Respond(NetworkStream stream, string status, string body)
    {
        var payload = Encoding.UTF8.GetBytes(body);
        // Content-Length counts the UTF-8 bytes of the body, which can be more than its character
        // count.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {payload.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(payload);
    }

    public void Dispose() => listener.Stop();

    public sealed record Callback(string? Code, string? State, string? Error);
}
