// The backend replacement's HTTPS proxy, handed out for free locations: TLS, Basic credentials
// per browser session, CONNECT and absolute-form HTTP relayed to the target, and the bytes
// counted for the session's account.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Backend;

sealed class BrowserProxy(X509Certificate2 cert, string host, int port) : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, port);
    readonly CancellationTokenSource _cts = new();
    internal BackendServer Owner = null!;
    internal string Host => host;
    internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    internal void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try { _ = Handle(await _listener.AcceptTcpClientAsync(_cts.Token)); }
                catch { break; }
            }
        });
    }

    async Task Handle(TcpClient client)
    {
        using (client)
        try
        {
            var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(cert);
            var (head, rest) = await ReadHead(tls);
            if (head == null) return;
            var lines = head.Split("\r\n");
            var req = lines[0].Split(' ');
            if (req.Length < 3) return;
            var auth = lines.Skip(1).FirstOrDefault(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase));
            var email = Check(auth?.Split(':', 2)[1].Trim());
            if (email == null)
            {
                await tls.WriteAsync("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"TelviRio\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                return;
            }
            string target;
            byte[] first;
            if (req[0] == "CONNECT")
            {
                target = req[1];
                first = rest;
            }
            else
            {
                // Absolute-form: the request goes on in origin-form, without our credentials.
                if (!Uri.TryCreate(req[1], UriKind.Absolute, out var u) || u.Scheme != "http") { await Reply(tls, "400 Bad Request"); return; }
                target = u.Authority.Contains(':') ? u.Authority : u.Authority + ":80";
                var sb = new StringBuilder($"{req[0]} {u.PathAndQuery} {req[2]}\r\n");
                foreach (var l in lines.Skip(1))
                    if (!l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)) sb.Append(l).Append("\r\n");
                first = [.. Encoding.ASCII.GetBytes(sb.Append("\r\n").ToString()), .. rest];
            }
            int colon = target.LastIndexOf(':');
            using var up = new TcpClient();
            try { await up.ConnectAsync(target[..colon].Trim('[', ']'), int.Parse(target[(colon + 1)..])); }
            catch { await Reply(tls, "502 Bad Gateway"); return; }
            var us = up.GetStream();
            if (req[0] == "CONNECT") await Reply(tls, "200 Connection established", close: false);
            await us.WriteAsync(first);
            Owner.Count(email, 0, first.Length);
            var a = Pump(tls, us, n => Owner.Count(email, 0, n));
            var b = Pump(us, tls, n => Owner.Count(email, n, 0));
            await Task.WhenAny(a, b);
        }
        catch { }
    }

    // The session's account for "Basic user:pass", or null.
    string? Check(string? header)
    {
        if (header == null || !header.StartsWith("Basic ")) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])); } catch { return null; }
        var i = pair.IndexOf(':');
        return i > 0 && Owner.ProxySessions.TryGetValue(pair[..i], out var s) && s.Pass == pair[(i + 1)..] ? s.Email : null;
    }

    static Task Reply(Stream s, string status, bool close = true) =>
        s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n" + (close ? "Content-Length: 0\r\nConnection: close\r\n" : "") + "\r\n")).AsTask();

    static async Task Pump(Stream from, Stream to, Action<int> counted)
    {
        var buf = new byte[16384];
        int n;
        while ((n = await from.ReadAsync(buf)) > 0) { await to.WriteAsync(buf.AsMemory(0, n)); counted(n); }
    }

    static async Task<(string? head, byte[] rest)> ReadHead(Stream s)
    {
        var buf = new byte[65536];
        int n = 0;
        while (n < buf.Length)
        {
            var r = await s.ReadAsync(buf.AsMemory(n));
            if (r <= 0) return (null, []);
            n += r;
            int e = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8);
            if (e >= 0) return (Encoding.ASCII.GetString(buf, 0, e), buf[(e + 4)..n]);
        }
        return (null, []);
    }

    public void Dispose() { _cts.Cancel(); _listener.Stop(); }
}
