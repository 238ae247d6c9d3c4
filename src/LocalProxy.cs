namespace TelviRio;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

// Local HTTPS forward proxy on loopback that holds the server's credentials
// and relays another client's CONNECT through. Exists so the proxy password
// never enters any hive the OS keeps beyond the process lifetime — the
// system proxy points at http://127.0.0.1:port and Internet Explorer /
// WinINet read only that. Never listens outside 127.0.0.1, and only accepts
// same-user peers — this is the plaintext hop, so anything else that lands
// here must not inherit the owner's proxy credentials.
internal sealed class LocalProxy(string host, int port, string user, string pass) : IDisposable
{
    /// <summary>
    /// Basic credentials are encoded once here, so the password text is not kept as a field. For
    /// example, "u" and "p" become the Base64 of "u:p", which is "dTpw".
    /// </summary>
    private readonly string _host = host, _auth = Convert.ToBase64String(
        Encoding.UTF8.GetBytes(user + ":" + pass));
    private readonly int _port = port;
    private TcpListener _listener = null!;
    internal int Port { get; private set; }
    private readonly CancellationTokenSource _cts = new();

    internal void Start()
    {
        // Port 0 lets the OS pick a free ephemeral port, and Loopback keeps the listener off every
        // external interface.
        _listener = new TcpListener(IPAddress.Loopback, port: 0);
        _listener.Start(256);
        // The chosen port is read back because it is what the system proxy entry must point at.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient c;
            // Cancellation from Dispose, or a stopped listener, throws here, and that ends the
            // loop; a socket error on one pending connection only skips that connection.
            try { c = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (SocketException) when (!_cts.IsCancellationRequested) { continue; }
            catch { break; }
            // Each connection runs unawaited, so one slow client never blocks accepting the next.
            _ = Handle(c);
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            // Another user's process — a local peer is enough to end up here:
            // the port is loopback and published in the owner's proxy entry.
            // It has no credential of its own, and this local hop is the
            // plaintext one, so refuse rather than let it inherit ours.
            if (!PeerOwner.IsSameUser(client))
            {
                try
                {
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
                        "HTTP/1.1 403 Forbidden\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                }
                catch { }
                return;
            }
            TcpClient? up = null;
            try
            {
                var cs = client.GetStream();
                (string? head, byte[] rest) = await ReadHead(cs);
                // A null head means the client closed early or sent 64 KiB with no header end, so
                // the connection is dropped.
                if (head == null) return;
                var lines = head.Split("\r\n");
                var req = lines[0].Split(' ');
                // A request line needs at least method, target and version. Anything shorter is
                // dropped before any upstream socket is opened.
                if (req.Length < 3) return;
                var (method, target) = (req[0], req[1]);

                up = new TcpClient { NoDelay = true };
                // The upstream is dialled only after the local peer passed the owner check and
                // sent a parseable request.
                await up.ConnectAsync(_host, _port, _cts.Token);
                var ssl = new SslStream(up.GetStream(), false);
                // Certificate validation uses the default policy against _host, so the credentials
                // below only ever travel inside a verified TLS session.
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = _host,
                }, _cts.Token);

                if (method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes(
                        $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\nProxy-Authorization: Basic {_auth}\r\n\r\n"), _cts.Token);
                    (string? resp, byte[] extra) = await ReadHead(ssl);
                    if (resp == null) return;
                    // Forward the upstream's status verbatim; never inject a
                    // success the upstream didn't confirm.
                    await cs.WriteAsync(Encoding.ASCII.GetBytes(resp + "\r\n\r\n"), _cts.Token);
                    // Only a 200 status opens the tunnel. For any other status the client has
                    // already received the upstream's reply and the connection closes.
                    if (!resp.StartsWith("HTTP/1.1 200", StringComparison.Ordinal) &&
                        !resp.StartsWith("HTTP/1.0 200", StringComparison.Ordinal))
                        return;
                    // Bytes the upstream sent after its header are delivered before the relay
                    // starts, or the client would lose them.
                    if (extra.Length > 0) await cs.WriteAsync(extra, _cts.Token);
                    // Bytes the client pipelined after CONNECT are already consumed from the
                    // socket, so they are sent on explicitly.
                    if (rest.Length > 0) await ssl.WriteAsync(rest, _cts.Token);
                }
                else
                {
                    // Plain-HTTP absolute-form request: strip the client's own
                    // proxy credentials, add ours, force connection-close so
                    // one upstream socket carries one exchange.
                    var sb = new StringBuilder(lines[0]).Append("\r\n");
                    foreach (var line in lines.Skip(1))
                    {
                        if (line.Length == 0) continue;
                        // A line with no colon yields the whole line as its name, so it is kept
                        // unless it matches a stripped header.
                        var name = line.Split(':', 2)[0].Trim();
                        if (name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                            continue;
                        sb.Append(line).Append("\r\n");
                    }
                    // Ours is appended last, after any client Proxy-Authorization was dropped, so
                    // exactly one credential reaches the upstream.
                    sb.Append("Proxy-Authorization: Basic ").Append(_auth)
                      .Append("\r\nConnection: close\r\n\r\n");
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()), _cts.Token);
                    // This is any body bytes read past the header, forwarded untouched.
                    if (rest.Length > 0) await ssl.WriteAsync(rest, _cts.Token);
                }

                var ca = cs.CopyToAsync(ssl, _cts.Token);
                var cb = ssl.CopyToAsync(cs, _cts.Token);
                // The first direction to finish ends the relay. Leaving the using block then
                // closes both sockets, which stops the other copy.
                await Task.WhenAny(ca, cb);
            }
            catch { }
            finally { up?.Dispose(); }
        }
    }

    private static async Task<(string? head, byte[] rest)> ReadHead(Stream s)
    {
        // 64 KiB keeps a peer from filling the buffer without finding the boundary.
        var buf = new byte[65536];
        int n = 0;
        while (n < buf.Length)
        {
            var r = await s.ReadAsync(buf.AsMemory(n, buf.Length - n));
            // End of stream before a complete header counts as no request.
            if (r <= 0) return (null, []);
            n += r;
            int e = IndexOf(buf, n, "\r\n\r\n"u8);
            // The head excludes the blank-line terminator, and everything after those 4 bytes is
            // returned as leftover data.
            if (e >= 0) return (Encoding.ASCII.GetString(buf, 0, e), buf[(e + 4)..n]);
        }
        // The buffer is full with no boundary found, so the input is refused rather than grown.
        return (null, []);
    }

    private static int IndexOf(byte[] b, int len, ReadOnlySpan<byte> pat)
        => b.AsSpan(0, len).IndexOf(pat);

    public void Dispose()
    {
        // Cancel first so the accept loop and any in-flight relays stop with the listener.
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
    }
}
