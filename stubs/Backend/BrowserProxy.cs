// The backend replacement's HTTPS proxy, handed out for free locations: TLS, Basic credentials
// per browser session, CONNECT and absolute-form HTTP relayed to the target, and the bytes
// counted for the session's account. TLS is BouncyCastle's, so that it serves the same under
// Wine, whose Schannel refuses .NET's server handshake, as on Linux.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace Backend;

sealed class BrowserProxy : IDisposable
{
    readonly BcTlsCrypto _crypto = new(new SecureRandom());
    readonly Certificate _chain;
    readonly AsymmetricKeyParameter _key;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _cts = new();
    internal BackendServer Owner = null!;
    internal string Host { get; }
    internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The certificate and key from a PKCS#12 file with an empty password.</summary>
    internal BrowserProxy(string pfx, string host, int port)
    {
        var store = new Pkcs12StoreBuilder().Build();
        using (var f = File.OpenRead(pfx)) store.Load(f, []);
        var alias = store.Aliases.First(store.IsKeyEntry);
        _key = store.GetKey(alias).Key;
        _chain = new Certificate(store.GetCertificateChain(alias).Select(c => (TlsCertificate)new BcTlsCertificate(_crypto, c.Certificate.GetEncoded())).ToArray());
        Host = host;
        _listener = new(IPAddress.Loopback, port);
    }

    sealed class Server(BrowserProxy p) : DefaultTlsServer(p._crypto)
    {
        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.TLSv12.Only();
        protected override TlsCredentialedSigner GetRsaSignerCredentials() =>
            new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), p._crypto, p._key, p._chain,
                m_context.SecurityParameters.ClientSigAlgs?.FirstOrDefault(a => a.Signature == SignatureAlgorithm.rsa)
                ?? new SignatureAndHashAlgorithm(HashAlgorithm.sha256, SignatureAlgorithm.rsa));
    }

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
            var protocol = new TlsServerProtocol(client.GetStream());
            await Task.Run(() => protocol.Accept(new Server(this)));
            var tls = protocol.Stream;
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

    // Blocking copies on their own threads: BouncyCastle's stream has no async calls of its own,
    // and Stream's fallback would hold a write back until the pending read ends.
    static Task Pump(Stream from, Stream to, Action<int> counted) => Task.Run(() =>
    {
        var buf = new byte[16384];
        int n;
        while ((n = from.Read(buf)) > 0) { to.Write(buf, 0, n); counted(n); }
    });

    static async Task<(string? head, byte[] rest)> ReadHead(Stream s)
    {
        var buf = new byte[65536];
        int n = 0;
        while (n < buf.Length)
        {
            var r = await Task.Run(() => s.Read(buf, n, buf.Length - n));
            if (r <= 0) return (null, []);
            n += r;
            int e = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8);
            if (e >= 0) return (Encoding.ASCII.GetString(buf, 0, e), buf[(e + 4)..n]);
        }
        return (null, []);
    }

    public void Dispose() { _cts.Cancel(); _listener.Stop(); }
}
