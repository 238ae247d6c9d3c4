/*
 * Wraps a JSON HTTP backend for a VPN client. One shared HttpClient sends every request, and each
 * instance, bound to a base URL, routes calls through Call. Call turns transport errors,
 * non-success status codes and an "ok": false body into ApiException, which carries the parsed
 * body. Static helpers turn typed server addresses into candidate base URLs, and small JSON
 * readers return defaults when a key is missing or has the wrong type. Account tokens and device
 * tokens are passed per call as bearer strings: Register returns the device token that Connect,
 * Disconnect and Status use, and ToConf builds a TunnelConf from a returned tunnel object plus a
 * local private key.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelviRio;

// ============================  NETWORKING / API  ==================================================
sealed class Api
{
    internal static readonly string DefaultBase = "https://api.vpn-backend.example/v1/vpn";

    /// <summary>
    /// One client is shared by every instance and call. Cookies and the system proxy are off, so
    /// each request carries only its explicit bearer header and goes direct. A 30-second timeout
    /// surfaces as TaskCanceledException, which Call maps to a message.
    /// </summary>
    static readonly HttpClient Http = new HttpClient(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        UseCookies = false,
        UseProxy = false,
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    static Api()
    {
        // The static constructor runs once before first use, so these default headers also reach
        // Feed and Newsletter, which bypass Call.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"TelviRio-Windows/{Program.Version} (Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}; Win64; x64)");
        Http.DefaultRequestHeaders.Accept.Add(new("application/json"));
    }

    // MARK: instance

    readonly string _base;
    /// <summary>
    /// Blank input falls back to DefaultBase, so Configured is true for any instance built here.
    /// Trailing slashes are trimmed so that paths starting with "/" join without doubling.
    /// </summary>
    internal Api(string baseUrl) => _base = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBase : baseUrl.TrimEnd('/');
    internal bool Configured => !string.IsNullOrEmpty(_base);
    internal string Base => _base;

    internal static string? Normalize(string input)
    {
        string s = (input ?? "").Trim().TrimEnd('/');
        if (s == "") return null;
        if (!s.Contains("://"))
        {
            string host = s.Split('/')[0].Split(':')[0];
            if (host == "localhost" || IPAddress.TryParse(host, out _)) s = "http://" + s;
            else if (s.Contains('/')) s = "https://" + s;
            else
            {
                string sub = host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) || host.Count(ch => ch == '.') == 0 ? "" : "api.";
                s = "https://" + sub + s;
            }
        }
        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri? u) || u.Scheme != "https" && u.Scheme != "http" || u.Host == "" || u.Host.Contains(' '))
            return null;
        bool privateHost = u.IsLoopback || IPAddress.TryParse(u.Host, out IPAddress? ip) && IsPrivate(ip);
        if (u.Scheme == "http" && !privateHost) return null;
        string path = u.AbsolutePath.TrimEnd('/');
        // Keeps scheme, host and port, and drops query and fragment. A path the user typed is kept
        // as is, and "/v1/vpn" is used only when there is none.
        return u.GetLeftPart(UriPartial.Authority) + (path == "" ? "/v1/vpn" : path);
    }

    internal static List<string> Candidates(string input)
    {
        var list = new List<string>();
        string s = (input ?? "").Trim().TrimEnd('/');
        string? strict = Normalize(s);
        if (strict != null) list.Add(strict);
        // Bare domain: also offer the plain https variant so a site home page resolves too.
        if (!s.Contains("://") && !s.Contains('/') && !s.StartsWith("api.", StringComparison.OrdinalIgnoreCase) && s.Contains('.'))
        {
            string? alt = Normalize("https://" + s);
            if (alt != null && !list.Contains(alt)) list.Add(alt);
        }
        return list;
    }

    internal static bool IsPrivateIp(IPAddress ip) => IsPrivate(ip);

    // ---- private address check ----
    static bool IsPrivate(IPAddress ip)
    {
        // Only 4-byte addresses are checked: 10/8, 172.16/12 and 192.168/16. IPv6 always returns
        // false, and 127.x is not matched here; Normalize covers loopback separately through
        // IsLoopback.
        byte[] b = ip.GetAddressBytes();
        if (b.Length == 4)
        {
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168);
        }
        return false;
    }

    // ============================  request  =====================================================

    internal sealed class ApiException : Exception
    {
        internal int Code { get; }
        internal string Reason { get; }
        internal JsonObject Body { get; }
        /// <summary>
        /// Body is kept so that a 403 can be told apart as a suspension through its "code" field.
        /// </summary>
        internal bool Suspended => Code == 403 && S(Body, "code") == "key_suspended";
        internal ApiException(int code, string msg, string reason = "", JsonObject? body = null) : base(msg)
        { Code = code; Reason = reason; Body = body ?? new JsonObject(); }
    }

    /// <summary>
    /// Builds the URL as _base plus path, attaches an optional bearer and JSON body, then throws
    /// ApiException with code 0 when the server can't be reached.
    /// </summary>
    async Task<JsonObject> Call(string path, HttpMethod? method = null, JsonObject? body = null, string? bearer = null)
    {
        if (!Configured) throw new ApiException(0, "Add your VPN server's address first (Settings ▸ Server).");
        using var req = new HttpRequestMessage(method ?? HttpMethod.Get, _base + path);
        if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage res;
        try { res = await Http.SendAsync(req); }
        catch (TaskCanceledException) { throw new ApiException(0, "The VPN service didn't answer in time — check your connection."); }
        catch (HttpRequestException) { throw new ApiException(0, "Couldn't reach the VPN service — check your connection."); }
        using (res)
        {
            int code = (int)res.StatusCode;
            string raw = await res.Content.ReadAsStringAsync();
            JsonObject j;
            // A body that isn't a JSON object, such as an empty body, an HTML page or an array,
            // becomes an empty object, so the status code alone decides success.
            try { j = JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); } catch { j = new JsonObject(); }
            // A boolean "ok" field overrides success, so a 200 with "ok": false still throws. A
            // failing status throws whatever "ok" says.
            bool ok = j["ok"] is JsonValue v && v.TryGetValue(out bool b) ? b : res.IsSuccessStatusCode;
            if (!res.IsSuccessStatusCode || !ok)
            {
                // The message comes from "error", then "msg", then a generic text. For example, a
                // 502 with an HTML body gives "Request failed (502).".
                string detail = S(j, "error");
                if (detail == "") detail = S(j, "msg");
                if (detail == "") detail = $"Request failed ({code}).";
                throw new ApiException(code, detail, S(j, "reason"), j);
            }
            return j;
        }
    }

    // ============================  JSON helpers  ================================================
    internal static string S(JsonNode? j, string k)
    { if (j?[k] is JsonValue v && v.TryGetValue(out string? s)) return s; return (j?[k] as JsonValue)?.ToString() ?? ""; }
    /// <summary>
    /// B is true only for a real JSON boolean true, so a string "true" or a missing key gives
    /// false. S, just above, returns a non-string value as its JSON text and a missing key as "".
    /// </summary>
    internal static bool B(JsonNode? j, string k) => j?[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    /// <summary>
    /// Reads JSON numbers directly and also numeric strings, parsed with invariant culture. For
    /// example, "4433" gives 4433, and a missing or unparsable value gives def.
    /// </summary>
    internal static double D(JsonNode? j, string k, double def = 0)
    {
        if (j?[k] is not JsonValue v) return def;
        if (v.TryGetValue(out double d)) return d;
        return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : def;
    }
    /// <summary>
    /// The cast truncates toward zero, so 2.9 becomes 2.
    /// </summary>
    internal static long L(JsonNode? j, string k) => (long)D(j, k);
    internal static string[] Arr(JsonNode? j, string k) =>
        j?[k] is JsonArray a ? a.Select(x => x?.ToString() ?? "").Where(x => x != "").ToArray() : Array.Empty<string>();

    // ============================  public catalog  ==============================================

    internal async Task<JsonArray> Servers() =>
        (await Call("/servers?client=browser"))["servers"] as JsonArray ?? new JsonArray();

    /// <summary>
    /// Same as Servers, but without the client=browser query.
    /// </summary>
    internal async Task<JsonArray> ServersFast() =>
        (await Call("/servers"))["servers"] as JsonArray ?? new JsonArray();
    internal async Task<JsonObject> Plans() => await Call("/plans");

    internal string Site => Configured ? Regex.Replace(_base.Replace("https://api.", "https://www."), @"/v1/vpn.*$", "") : "";
    internal string Portal => Configured ? Regex.Replace(_base.Replace("https://api.", "https://accounts."), @"/v1/vpn.*$", "/v1") : "";
    internal string ApiHost => Configured ? new Uri(_base).Host : "";

    /// <summary>
    /// Bypasses Call, so HTTP failures throw HttpRequestException, not ApiException. A JSON body
    /// that isn't an object yields null.
    /// </summary>
    internal async Task<JsonObject?> Feed()
    {
        if (!Configured) return null;
        using var res = await Http.GetAsync(Site + "/feed/extension.json");
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject;
    }

    internal async Task<(bool ok, string msg)> Newsletter(string endpoint, string email)
    {
        var u = new Uri(endpoint);
        string legal = new Uri(Site).Host.Replace("www.", "");
        if (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback) || (u.Host != legal && !u.Host.EndsWith("." + legal, StringComparison.OrdinalIgnoreCase)))
            return (false, "The newsletter address isn't on this service's site.");
        using var res = await Http.PostAsync(u, new FormUrlEncodedContent(new Dictionary<string, string>
        { ["email"] = email, ["page"] = "windows-app", ["website"] = "" }));
        JsonNode? j = null;
        try { j = JsonNode.Parse(await res.Content.ReadAsStringAsync()); } catch { }
        bool ok = B(j, "ok");
        string m = S(j, "msg");
        return (ok, m != "" ? m : (ok ? "You're on the list." : "That didn't work — try again later."));
    }

    // ============================  auth  ========================================================

    internal async Task<(string token, string email)> Login(string email, string password)
    {
        var j = await Call("/login", HttpMethod.Post, new JsonObject { ["email"] = email, ["password"] = password });
        string token = S(j, "token");
        // A success response without a token is treated as a 401, using the server's msg or a
        // default text.
        if (token == "") throw new ApiException(401, S(j, "msg") is var m && m != "" ? m : "Confirm your email address first, then sign in.");
        string em = S(j["account"], "email");
        // Falls back to the email the user typed when the account object has none.
        return (token, em != "" ? em : email);
    }

    // ============================  connect proxy / browser connect  ======================================

    internal sealed record ProxyCred(string Host, int Port, string User, string Pass);

    internal async Task<ProxyCred> BrowserConnect(string acct, string server)
    {
        // An empty server name is sent as "local".
        var j = await Call("/browser", HttpMethod.Post,
            new JsonObject { ["server"] = string.IsNullOrEmpty(server) ? "local" : server }, acct);
        var px = j["proxy"];
        if (px == null || S(px, "host") == "") throw new ApiException(0, "The server didn't return a proxy.");
        // The port defaults to 4433 when missing or unreadable.
        return new ProxyCred(S(px, "host"), (int)D(px, "port", 4433), S(px, "username"), S(px, "password"));
    }

    internal async Task BrowserOff(string acct)
    {
        // Best effort: every failure is swallowed, as it also is in Logout and Disconnect.
        try { await Call("/browser", HttpMethod.Post, new JsonObject { ["off"] = 1 }, acct); } catch { }
    }

    /// <summary>
    /// Both are GET requests authorised with the account token.
    /// </summary>
    internal Task<JsonObject> BrowserStats(string acct) => Call("/browser", null, null, acct);
    internal Task<JsonObject> Usage(string acct) => Call("/usage", null, null, acct);

    // ============================  browser link (device flow)  ==================================

    internal sealed record Link(string Id, string Secret, string SigninUrl, string SignupUrl);

    internal async Task<Link> LinkStart(string label)
    {
        // The returned id and secret are what LinkPoll sends back later.
        var j = await Call("/link/start", HttpMethod.Post, new JsonObject { ["label"] = label });
        return new Link(S(j, "id"), S(j, "secret"), S(j, "signin_url"), S(j, "signup_url"));
    }

    internal async Task<(string token, string email)?> LinkPoll(Link l)
    {
        var j = await Call("/link/poll", HttpMethod.Post, new JsonObject { ["id"] = l.Id, ["secret"] = l.Secret });
        // Returns null until the status is "ready", so the caller keeps polling. Transport and
        // server errors still throw from Call.
        if (S(j, "status") != "ready") return null;
        return (S(j, "token"), S(j["account"], "email"));
    }

    // ============================  account / subscription  ======================================

    internal Task<JsonObject> Account(string acct) => Call("/account", null, null, acct);

    internal async Task Logout(string acct) { try { await Call("/logout", HttpMethod.Post, bearer: acct); } catch { } }
    internal Task RevokeDevice(string acct, string id)
        => Call("/devices/revoke", HttpMethod.Post, new JsonObject { ["device_id"] = id }, acct);

    internal async Task<string> Subscribe(string acct, string plan)
    {
        var j = await Call("/subscribe", HttpMethod.Post, new JsonObject { ["plan"] = plan }, acct);
        // Returns "" when the response has no checkout_url.
        return S(j, "checkout_url");
    }

    // ============================  VPN  =========================================================

    internal async Task<(string deviceId, string token, JsonObject? tunnel)> Register(string pub, string name, string server, string acct, string uid)
    {
        // device_uid and server are included only when non-empty.
        var b = new JsonObject { ["name"] = name, ["platform"] = "windows", ["protocol"] = "wireguard", ["pubkey"] = pub };
        if (!string.IsNullOrEmpty(uid)) b["device_uid"] = uid;
        if (!string.IsNullOrEmpty(server)) b["server"] = server;
        var j = await Call("/register", HttpMethod.Post, b, acct);
        // The device token returned here is the bearer for Connect, Disconnect and Status. tunnel
        // may be null.
        return (S(j, "device_id"), S(j, "token"), j["tunnel"] as JsonObject);
    }

    internal async Task<JsonObject?> Connect(string dev)
    {
        // Authorised with the device token, not the account token.
        var j = await Call("/connect", HttpMethod.Post, bearer: dev);
        return j["tunnel"] as JsonObject;
    }

    internal async Task Disconnect(string dev) { try { await Call("/disconnect", HttpMethod.Post, bearer: dev); } catch { } }

    internal Task<JsonObject> Status(string dev) => Call("/status", null, null, dev);

    internal static TunnelConf ToConf(JsonObject? t, string priv)
    {
        if (t == null) throw new ApiException(0, "The server returned no tunnel.");
        // When no allowed_ips arrive, traffic for both address families is routed through the
        // tunnel. Address is split on commas and trimmed, keepalive defaults to 25 and mtu to
        // 1420, and fractional values are truncated.
        string[] ips = Arr(t, "allowed_ips");
        var c = new TunnelConf
        {
            PrivateKey = priv,
            Addresses = S(t, "address").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Dns = Arr(t, "dns"),
            PeerKey = S(t, "server_key"),
            Endpoint = S(t, "endpoint"),
            AllowedIps = ips.Length > 0 ? ips : new[] { "0.0.0.0/0", "::/0" },
            Keepalive = (int)D(t, "keepalive", 25),
            Mtu = (int)D(t, "mtu", 1420),
        };
        // A missing server_key throws even though the other fields were filled.
        if (c.PeerKey == "") throw new ApiException(0, "The server didn't send its key — the location may be misconfigured.");
        return c;
    }
}
