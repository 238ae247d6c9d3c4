// The backend replacement's HTTP side: the API under /v1/vpn, the site's feed and newsletter,
// and the pages that the app opens in a browser (sign-in and sign-up links, the account portal,
// checkout).
using System.Net;
using System.Text.Json.Nodes;

namespace Backend;

static class Routes
{
    static IResult Json(JsonObject j, int code = 200) => Results.Text(j.ToJsonString(), "application/json", statusCode: code);
    static IResult Err(int code, string msg, string reason = "", string errCode = "") =>
        Json(new JsonObject { ["ok"] = false, ["error"] = msg, ["reason"] = reason, ["code"] = errCode }, code);
    static IResult Ok(JsonObject? j = null) { j ??= new JsonObject(); j["ok"] = true; return Json(j); }
    static IResult Page(string title, string body) => Results.Content(
        $"<!doctype html><html><head><meta charset=utf-8><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body style='font-family:sans-serif;max-width:36em;margin:3em auto'><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>", "text/html");
    static string Form(string action, string button, string extra = "") =>
        $"<form method=post action='{action}'>{extra}<p><input name=email type=email placeholder=email required></p>" +
        $"<p><input name=password type=password placeholder=password required></p><p><button>{button}</button></p></form>";

    static async Task<JsonObject> Body(HttpContext c)
    {
        try { return JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? new(); }
        catch { return new(); }
    }

    static string Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";

    public static void Map(WebApplication app, BackendServer s)
    {
        var api = app.MapGroup("/v1/vpn");

        // An account call: the signed-in account, or the refusal the app acts on.
        IResult? Account(HttpContext c, out Account a)
        {
            a = null!;
            if (!s.Sessions.TryGetValue(Bearer(c), out var email) || !s.Accounts.TryGetValue(email, out a!))
                return Err(401, "Your session ended — sign in again.");
            return Suspended(a);
        }
        IResult? Suspended(Account a) => a.Suspended ? Err(403, "This account is suspended.", "suspended", "key_suspended") : null;
        // A paid location refuses a free account.
        IResult? Allowed(Account a, string server)
        {
            var loc = s.Server(server);
            if (loc == null) return Err(404, "That location doesn't exist.");
            if (!(bool)loc["free"]! && a.Plan == "free") return Err(402, "That location needs a paid plan — subscribe to use it.", "payment_required");
            return null;
        }
        IResult? DeviceOf(HttpContext c, out Device d)
        {
            d = s.Devices.Values.FirstOrDefault(x => x.Token == Bearer(c))!;
            return d == null ? Err(401, "This device isn't registered any more.") : null;
        }

        api.MapGet("/servers", () => Ok(new JsonObject { ["servers"] = s.Servers }));
        api.MapGet("/plans", () => Json(s.Plans));

        api.MapPost("/login", async (HttpContext c) =>
        {
            var b = await Body(c);
            string email = (string?)b["email"] ?? "", password = (string?)b["password"] ?? "";
            if (s.Authenticate(email, password) is not { } a)
                return Err(401, "That email and password don't match an account.");
            return Ok(new JsonObject { ["token"] = s.SignIn(a.Email), ["account"] = new JsonObject { ["email"] = a.Email } });
        });

        api.MapPost("/link/start", () =>
        {
            var l = new Link(BackendServer.NewToken()[..16], BackendServer.NewToken(), DateTime.UtcNow + s.LinkLifetime);
            s.Links[l.Id] = l;
            return Ok(new JsonObject
            {
                ["id"] = l.Id, ["secret"] = l.Secret,
                ["signin_url"] = $"{s.Url}/v1/link/{l.Id}", ["signup_url"] = $"{s.Url}/v1/link/{l.Id}?signup=1",
            });
        });

        api.MapPost("/link/poll", async (HttpContext c) =>
        {
            var b = await Body(c);
            if (!s.Links.TryGetValue((string?)b["id"] ?? "", out var l)) return Err(404, "That sign-in link isn't known — start again.");
            if (l.Secret != (string?)b["secret"]) return Err(403, "That sign-in link belongs to another app.");
            if (DateTime.UtcNow > l.Expires) return Err(410, "That sign-in link expired — start again.");
            if (l.Email == null) return Ok(new JsonObject { ["status"] = "pending" });
            s.Links.TryRemove(l.Id, out _);
            return Ok(new JsonObject { ["status"] = "ready", ["token"] = s.SignIn(l.Email), ["account"] = new JsonObject { ["email"] = l.Email } });
        });

        api.MapGet("/account", (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            var devices = new JsonArray(s.Devices.Values.Where(d => d.Email == a.Email)
                .Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["server"] = d.Server }).ToArray());
            return Ok(new JsonObject { ["email"] = a.Email, ["plan"] = a.Plan, ["devices"] = devices });
        });

        api.MapPost("/logout", (HttpContext c) => { s.Sessions.TryRemove(Bearer(c), out _); return Ok(); });

        api.MapPost("/devices/revoke", async (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            var id = (string?)(await Body(c))["device_id"] ?? "";
            if (!s.Devices.TryGetValue(id, out var d) || d.Email != a.Email) return Err(404, "That device isn't on your account.");
            s.Devices.TryRemove(id, out _);
            return Ok();
        });

        api.MapPost("/subscribe", async (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            var plan = (string?)(await Body(c))["plan"] ?? "";
            if (!s.Plans["plans"]!.AsArray().Any(p => (string?)p!["id"] == plan)) return Err(404, "That plan doesn't exist.");
            var co = new Checkout(BackendServer.NewToken()[..16], a.Email, plan);
            s.Checkouts[co.Id] = co;
            return Ok(new JsonObject { ["checkout_url"] = $"{s.Url}/v1/checkout/{co.Id}" });
        });

        api.MapGet("/usage", (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            return Ok(new JsonObject { ["days"] = new JsonArray(new JsonObject
                { ["day"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["down"] = a.Down, ["up"] = a.Up }) });
        });

        api.MapGet("/browser", (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            return Ok(new JsonObject
            {
                ["down"] = a.Down, ["up"] = a.Up, ["exit_ip"] = "127.0.0.1",
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                ["active"] = s.ProxySessions.Values.Any(p => p.Email == a.Email),
            });
        });

        api.MapPost("/browser", async (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            var b = await Body(c);
            foreach (var old in s.ProxySessions.Where(p => p.Value.Email == a.Email)) s.ProxySessions.TryRemove(old.Key, out _);
            if (b["off"] != null) return Ok();
            var server = (string?)b["server"] ?? "";
            if (Allowed(a, server) is { } refused) return refused;
            string user = "u" + BackendServer.NewToken()[..8], pass = BackendServer.NewToken();
            s.ProxySessions[user] = (pass, a.Email, server);
            return Ok(new JsonObject { ["proxy"] = new JsonObject
                { ["host"] = s.ProxyHost, ["port"] = s.ProxyPort, ["username"] = user, ["password"] = pass } });
        });

        api.MapPost("/register", async (HttpContext c) =>
        {
            if (Account(c, out var a) is { } no) return no;
            var b = await Body(c);
            var server = (string?)b["server"] ?? "";
            if (Allowed(a, server) is { } refused) return refused;
            var pub = (string?)b["pubkey"] ?? "";
            if (!(Convert.TryFromBase64String(pub, new byte[32], out var n) && n == 32)) return Err(400, "That isn't a WireGuard public key.");
            var d = s.Register(a.Email, (string?)b["name"] ?? "PC", pub, server);
            return Ok(new JsonObject { ["device_id"] = d.Id, ["token"] = d.Token, ["tunnel"] = s.Tunnel(d) });
        });

        api.MapPost("/connect", (HttpContext c) =>
        {
            if (DeviceOf(c, out var d) is { } no) return no;
            var a = s.Accounts[d.Email];
            if ((Suspended(a) ?? Allowed(a, d.Server)) is { } refused) return refused;
            return Ok(new JsonObject { ["tunnel"] = s.Tunnel(d) });
        });

        api.MapPost("/disconnect", (HttpContext c) => DeviceOf(c, out _) ?? Ok());

        api.MapGet("/status", (HttpContext c) =>
        {
            if (DeviceOf(c, out var d) is { } no) return no;
            return Ok(new JsonObject { ["device_id"] = d.Id, ["server"] = d.Server, ["sessions"] = 1 });
        });

        // ---- the site ----
        app.MapGet("/feed/extension.json", () => Json(s.Feed()));
        app.MapPost("/newsletter", async (HttpContext c) =>
        {
            var email = (await c.Request.ReadFormAsync())["email"].ToString().Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return Json(new JsonObject { ["ok"] = false, ["msg"] = "That email address doesn't look right." });
            s.Newsletter[email] = DateTime.UtcNow.ToString("o");
            return Ok(new JsonObject { ["msg"] = "You're on the list." });
        });

        // ---- pages ----
        app.MapGet("/v1/link/{id}", (string id, string? signup) => s.Links.ContainsKey(id)
            ? Page(signup == "1" ? "Create your TelviRio account" : "Sign in to TelviRio",
                   Form($"/v1/link/{id}", signup == "1" ? "Create account" : "Sign in", signup == "1" ? "<input type=hidden name=signup value=1>" : ""))
            : Page("Link not found", "<p>That sign-in link isn't known. Start again from the app.</p>"));

        app.MapPost("/v1/link/{id}", async (string id, HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            if (!s.Links.TryGetValue(id, out var l) || DateTime.UtcNow > l.Expires)
                return Page("Link expired", "<p>That sign-in link expired. Start again from the app.</p>");
            string email = f["email"].ToString().Trim(), password = f["password"].ToString();
            if (f["signup"] == "1")
            {
                if (email == "" || password == "" || s.Accounts.ContainsKey(email))
                    return Page("Couldn't create the account", "<p>That email is taken or a field is empty.</p>");
                s.AddAccount(email, password);
            }
            else if (s.Authenticate(email, password) == null)
                return Page("Sign in to TelviRio", "<p>That email and password don't match.</p>" + Form($"/v1/link/{id}", "Sign in"));
            l.Email = email;
            return Page("You're signed in", "<p>Return to the TelviRio app; it finishes signing in by itself.</p>");
        });

        app.MapGet("/v1/signin", () => Page("Your TelviRio account", Form("/v1/signin", "Sign in")));
        app.MapPost("/v1/signin", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            if (s.Authenticate(f["email"].ToString().Trim(), f["password"].ToString()) is not { } a)
                return Page("Your TelviRio account", "<p>That email and password don't match.</p>" + Form("/v1/signin", "Sign in"));
            var devices = string.Concat(s.Devices.Values.Where(d => d.Email == a.Email)
                .Select(d => $"<li>{WebUtility.HtmlEncode(d.Name)} ({d.Id}, {d.Server})</li>"));
            return Page("Your TelviRio account", $"<p>{WebUtility.HtmlEncode(a.Email)}: plan <b>{a.Plan}</b>.</p><ul>{devices}</ul>");
        });

        app.MapGet("/v1/checkout/{id}", (string id) => s.Checkouts.TryGetValue(id, out var co)
            ? Page("Checkout", $"<p>Plan <b>{WebUtility.HtmlEncode(co.Plan)}</b> for {WebUtility.HtmlEncode(co.Email)}.</p>" +
                               "<p>This stand-in takes no payment, so the account stays on the free plan.</p>")
            : Page("Checkout not found", "<p>That checkout isn't known.</p>"));
    }
}
