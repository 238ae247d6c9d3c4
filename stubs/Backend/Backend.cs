// The VPN backend's replacement: a small ASP.NET Core app that does the backend's work for the
// TelviRio app on this machine, with the endpoints and shapes the app reads. Accounts, devices
// and sessions live in memory; locations, plans and the feed come from data.json. Sign-in and
// billing are plain stand-ins: every account starts on the free plan, a paid location answers
// 402 to it, and the checkout page takes no payment. Only a test's own call (SetPlan, Suspend)
// changes a plan or suspends an account.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend;

public sealed class Account
{
    public required string Email, Password;
    public string Plan = "free";
    public bool Suspended;
    public long Down, Up;
}

public sealed record Device(string Id, string Token, string Email, string Name, string Pubkey, string Server, int Index);
public sealed record Link(string Id, string Secret, DateTime Expires)
{
    public string? Email;
}
public sealed record Checkout(string Id, string Email, string Plan);

public sealed class BackendServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly BrowserProxy _proxy;
    readonly JsonObject _data;
    readonly string _serverKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    internal readonly ConcurrentDictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    internal readonly ConcurrentDictionary<string, string> Sessions = new();      // account token -> email
    internal readonly ConcurrentDictionary<string, Device> Devices = new();       // device id -> device
    internal readonly ConcurrentDictionary<string, Link> Links = new();
    internal readonly ConcurrentDictionary<string, Checkout> Checkouts = new();
    internal readonly ConcurrentDictionary<string, string> Newsletter = new();
    int _nextDevice;

    public string Url { get; private set; } = "";
    public string ApiBase => Url + "/v1/vpn";
    public TimeSpan LinkLifetime { get; set; } = TimeSpan.FromMinutes(10);

    BackendServer(WebApplication app, BrowserProxy proxy, JsonObject data)
    { _app = app; _proxy = proxy; _data = data; }

    /// <summary>Starts the backend on <paramref name="url"/> (port 0 picks one) and its browser proxy
    /// on <paramref name="proxyPort"/>, with the proxy's certificate from <paramref name="certPath"/>.</summary>
    public static async Task<BackendServer> StartAsync(string url, int proxyPort, string certPath, string proxyHost = "localhost")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
        var proxy = new BrowserProxy(certPath, proxyHost, proxyPort);
        var server = new BackendServer(app, proxy, data);
        proxy.Owner = server;
        Routes.Map(app, server);
        await app.StartAsync();
        server.Url = app.Urls.First().Replace("[::]", "127.0.0.1").Replace("localhost", "127.0.0.1");
        proxy.Start();
        return server;
    }

    /// <summary>Ends when the host is asked to stop (SIGTERM, Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() { _proxy.Dispose(); await _app.StopAsync(); await _app.DisposeAsync(); }

    // ---- test-only calls: nothing on the HTTP side reaches these ----
    public void SetPlan(string email, string plan) => Accounts[email].Plan = plan;
    public void Suspend(string email, bool suspended) => Accounts[email].Suspended = suspended;

    // ---- shared state ----
    public Account AddAccount(string email, string password) =>
        Accounts.GetOrAdd(email, e => new Account { Email = e, Password = password });

    /// <summary>The account with this email and password, or null.</summary>
    internal Account? Authenticate(string email, string password) =>
        Accounts.TryGetValue(email, out var a) && a.Password == password ? a : null;

    internal JsonArray Servers => (JsonArray)_data["servers"]!.DeepClone();
    internal JsonNode? Server(string id) => _data["servers"]!.AsArray().FirstOrDefault(s => (string?)s!["id"] == id);
    internal JsonObject Plans => new() { ["ok"] = true, ["currency"] = _data["currency"]!.DeepClone(), ["plans"] = _data["plans"]!.DeepClone() };
    internal JsonObject Feed()
    {
        var f = _data["feed"]!.DeepClone().AsObject();
        f["newsletter"] = new JsonObject { ["endpoint"] = Url + "/newsletter" };
        return f;
    }

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    internal string SignIn(string email)
    {
        var token = NewToken();
        Sessions[token] = email;
        return token;
    }

    internal Device Register(string email, string name, string pubkey, string server)
    {
        var d = new Device("dev-" + NewToken()[..10], NewToken(), email, name, pubkey, server, Interlocked.Increment(ref _nextDevice) + 1);
        Devices[d.Id] = d;
        return d;
    }

    internal JsonObject Tunnel(Device d)
    {
        var s = Server(d.Server)!;
        return new JsonObject
        {
            ["address"] = $"10.66.{d.Index / 250}.{d.Index % 250 + 2}/32,fd66::{d.Index:x}/128",
            ["dns"] = s["dns"]?.DeepClone() ?? new JsonArray(),
            ["server_key"] = _serverKey,
            ["endpoint"] = (string?)s["endpoint"] ?? "",
            ["allowed_ips"] = new JsonArray("0.0.0.0/0", "::/0"),
            ["keepalive"] = 25,
            ["mtu"] = 1420,
        };
    }

    // ---- browser proxy sessions: credentials per session, bytes counted per account ----
    internal readonly ConcurrentDictionary<string, (string Pass, string Email, string Server)> ProxySessions = new();
    internal int ProxyPort => _proxy.Port;
    internal string ProxyHost => _proxy.Host;

    internal void Count(string email, long down, long up)
    {
        if (!Accounts.TryGetValue(email, out var a)) return;
        Interlocked.Add(ref a.Down, down);
        Interlocked.Add(ref a.Up, up);
    }
}
