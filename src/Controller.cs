/*
 * Runs sign-in, location choice and connecting for the UI, and rebuilds the whole visible state
 * from private fields in Snapshot whenever Changed fires. Start asks the tunnel service over the
 * pipe first, then loads the feed, server list, plans and account, and may connect automatically.
 * ConnectAsync sends servers flagged "free" to the proxy path (ConnectProxy, which points Windows'
 * proxy setting at a LocalProxy) and all others to ConnectWireGuard, which drives the tunnel
 * service. Each path starts a two-second polling loop that updates byte counters, rates and
 * history until StopPolling cancels it or the loop finds the link gone. Secrets and preferences
 * are loaded once and written back through Store whenever a token, key, device record or proxy
 * backup changes, so RecoverProxy can undo a leftover proxy setting on the next run.
 */
using System.Text.Json.Nodes;

namespace TelviRio;

/// <summary>
/// Everything the app does, as one object the UI observes. Owns the server
/// connection, the account, connecting and disconnecting, and the local
/// browser proxy. Every method is called on the UI thread; every change ends
/// in <see cref="Changed"/>, which tells the UI to re-render from
/// <see cref="Snapshot"/>.
/// </summary>
sealed class Controller
{
    /// <summary>
    /// Account token, email, device token, id and enrolled server, and the key pair; every change
    /// is written back with Store.SaveSecrets, either directly or through ClearDevice.
    /// </summary>
    readonly Secrets _sec = Store.LoadSecrets();
    readonly Prefs _prefs = Store.LoadPrefs();
    /// <summary>
    /// Not readonly because SetServer replaces it with an instance built for the newly chosen base
    /// address.
    /// </summary>
    Api _api;

    public event Action? Changed;
    /// <summary>
    /// Carries a message and a kind; the kinds used here are "ok", "err" and empty.
    /// </summary>
    public event Action<string, string>? Toast;

    // Server selection.
    bool _serverBusy;
    /// <summary>
    /// Set only by SetServer; the kind is "ok" or "err".
    /// </summary>
    string? _serverMsg, _serverMsgKind;

    // Account.
    JsonObject? _account;
    JsonObject? _status;
    JsonObject? _plansRaw;
    JsonObject? _proxyStats, _feed;
    JsonObject? _usage;
    JsonObject? _suspended;
    bool _busy;                  // a server call is in flight
    bool _waitingPortal;         // sign-in page open in the browser
    bool _slow;
    /// <summary>
    /// True only when the service answered, both version strings parse, and the app's version is
    /// higher than the service's.
    /// </summary>
    bool _serviceOutdatedUi;
    bool _loginBusy;
    string? _error, _notice, _loginMsg;

    // Connection.
    string _conn = "off";        // off | connecting | on
    string _mode = "";           // wg | proxy
    string _exitIp = "";
    JsonArray _servers = new();
    /// <summary>
    /// Timestamps are Unix milliseconds; _rx and _tx are cumulative byte counts from the service or
    /// from proxy stats; _feedAt is the time of the last successful feed load and drives
    /// RefreshFeed's one-minute throttle.
    /// </summary>
    long _rx, _tx, _connectedAt, _connectingSince, _feedAt;
    double _rxRate, _txRate;
    /// <summary>
    /// Each list holds at most 60 samples, and AddRates keeps the two the same length.
    /// </summary>
    readonly List<double> _rxHist = new(), _txHist = new();

    /// <summary>
    /// Last reply from the tunnel service; null means it didn't answer, which Snapshot reports as
    /// not running.
    /// </summary>
    PipeReply? _service;
    LocalProxy? _proxy;
    /// <summary>
    /// _poll cancels the current measurement loop; _link cancels a pending browser sign-in wait.
    /// </summary>
    CancellationTokenSource? _poll, _link;
    Api.Link? _currentLink;
    System.Windows.Forms.Timer? _feedTimer;

    public Controller()
    {
        _api = new Api(_prefs.Api);
        // A feed cached by an earlier run is shown until a fresh one arrives; text that doesn't
        // parse, or isn't a JSON object, leaves _feed null.
        var cached = Store.LoadFeed();
        if (cached != null)
            try { _feed = JsonNode.Parse(cached) as JsonObject; } catch { }
    }

    public bool SignedIn => !string.IsNullOrEmpty(_sec.AccountToken);
    public string Conn => _conn;
    public Prefs Prefs => _prefs;

    /// <summary>
    /// Builds a new object on each call, so the UI never holds a reference to live fields; it also
    /// queries the installer and the Windows startup setting every time. Currency falls back to
    /// "USD" when plans lack one or haven't loaded.
    /// </summary>
    public object Snapshot() => new
    {
        view = "state",
        version = Program.Version,
        signedIn = SignedIn,
        email = _sec.Email ?? "",
        conn = _conn,
        mode = _mode,
        busy = _busy,
        waitingPortal = _waitingPortal,
        loginBusy = _loginBusy,
        loginMsg = _loginMsg,
        slow = _slow,
        error = _error,
        notice = _notice,
        servers = _servers,
        serverId = CurrentServerId(),
        account = _account,
        suspended = _suspended,
        status = _status,
        proxyStats = _proxyStats,
        days = _usage?["days"],
        plans = _plansRaw?["plans"],
        currency = Api.S(_plansRaw, "currency") is var cu && cu != "" ? cu : "USD",
        feed = _feed,
        site = _api.Site,
        api = new
        {
            configured = _api.Configured,
            full = _api.Base, host = _api.ApiHost,
            custom = !string.IsNullOrWhiteSpace(_prefs.Api),
            canReset = Api.DefaultBase != "",
            busy = _serverBusy, msg = _serverMsg, msgKind = _serverMsgKind,
        },
        device = _sec.DeviceId ?? "",
        exitIp = _exitIp,
        rx = _rx, tx = _tx, rxRate = _rxRate, txRate = _txRate,
        rxHist = _rxHist, txHist = _txHist,
        connectedAt = _connectedAt,
        settings = new { autoConnect = _prefs.AutoConnect, startWithWindows = Store.StartsWithWindows(),
                         theme = _prefs.Theme },
        service = new
        {
            installed = Installer.ServiceExists(),
            running = _service != null,
            version = _service?.Version ?? "",
            driver = _service?.Driver ?? "",
            outdated = _serviceOutdatedUi,
        },
    };

    void Fire() => Changed?.Invoke();
    void Say(string msg, string kind = "") => Toast?.Invoke(msg, kind);
    /// <summary>
    /// Resolves the location to use. Example: saved "x" with list [{id a, up false}, {id b, up
    /// true, free false}] gives "b", since "x" isn't listed and "a" isn't up. With an empty list
    /// (not loaded yet) the saved id comes back unchanged, so the choice isn't lost before servers
    /// load.
    /// </summary>
    string CurrentServerId()
    {
        var want = _prefs.ServerId;
        if (!string.IsNullOrEmpty(want) && _servers.Any(s => Api.S(s, "id") == want)) return want!;
        return _servers.FirstOrDefault(s => Api.B(s, "up") && !Api.B(s, "free"))
               is { } first ? Api.S(first, "id") : want ?? "";
    }
    /// <summary>
    /// Null when the id isn't listed, which includes every id while the list is empty.
    /// </summary>
    JsonNode? Server(string id) => _servers.FirstOrDefault(s => Api.S(s, "id") == id);
    static bool IsFree(JsonNode s) => Api.B(s, "free");

    // ---------------------- startup ----------------------------------
    public async Task Start()
    {
        // A browser proxy left behind by a crash is repaired before anything else.
        RecoverProxy();

        // The tunnel service's state first — if it's connected, the UI should
        // say so, and keep saying so across a restart of this app.
        _service = await TunnelClient.Call(new PipeRequest { Op = "hello" }, 3000);
        // Sets the outdated flag shown in the service panel; no install is attempted here, only in
        // EnsureService.
        CheckServiceVersion();
        if (_service?.State == "up")
        {
            _mode = "wg";
            // A handshake value above zero means the tunnel is already carrying traffic; otherwise
            // it stays "connecting" until PollTunnel sees one.
            _conn = _service.Handshake > 0 ? "on" : "connecting";
            _connectedAt = _service.Handshake > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0;
            // Restarts the 12-second slow warning from this launch rather than from when the
            // tunnel was brought up.
            _connectingSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _exitIp = HostOf(_service.Endpoint);
            StartPolling();
        }
        Fire();

        // The timer (30 minutes) is created even without a configured server so Shutdown can
        // always stop it; it only starts after the check below.
        _feedTimer = new System.Windows.Forms.Timer { Interval = 30 * 60_000 };
        if (!_api.Configured) return;

        // Forced, so the throttle is bypassed; not awaited, so it runs alongside the server list.
        _ = RefreshFeed(true);
        _feedTimer.Tick += async (_, _) => await RefreshFeed(true);
        _feedTimer.Start();
        // Awaited because the account load and auto-connect below resolve the location from
        // _servers.
        await RefreshServers();
        _ = RefreshPlans();

        if (SignedIn)
        {
            await RefreshAccount();
            _ = RefreshUsage();
        }

        // Only when still off, so a tunnel that hello found running is left alone.
        if (SignedIn && _prefs.AutoConnect && _conn == "off")
            await ConnectAsync();
    }

    /// <summary>
    /// A saved backup means an earlier run changed Windows' proxy and never restored it. The backup
    /// is applied only if the setting still points at the recorded loopback port; if something else
    /// has changed it since, that value is kept. Either way the backup and port are cleared and
    /// saved, and the server is told the browser proxy is off without waiting.
    /// </summary>
    void RecoverProxy()
    {
        if (_prefs.ProxyBackup == null) return;
        if (SystemProxy.PointsAtLoopback(out var current) && current == $"127.0.0.1:{_prefs.ProxyPort}")
            SystemProxy.Restore(_prefs.ProxyBackup);
        _prefs.ProxyBackup = null;
        _prefs.ProxyPort = 0;
        Store.SavePrefs(_prefs);
        if (SignedIn) _ = _api.BrowserOff(_sec.AccountToken!);
    }

    void CheckServiceVersion()
    {
        // Example: service "1.2.0" and app "1.3.0" give true; a missing service or an unparseable
        // version gives false, so neither can trigger an update prompt.
        _serviceOutdatedUi = _service != null
            && Version.TryParse(_service.Version, out var have)
            && Version.TryParse(Program.Version, out var want) && want > have;
    }

    public async Task RefreshServers()
    {
        try
        {
            // Only the very first load shows the quick list; later refreshes replace the full list
            // in one step.
            if (_servers.Count == 0)
            {                       // fast partial list first, so the picker isn't empty
                _servers = await _api.ServersFast();
                Fire();
            }
            _servers = await _api.Servers();
            Fire();
        }
        catch (Exception e)
        {
            // A failed refresh shows an error only when nothing is listed; otherwise the previous
            // list stays quietly. Api errors are shown as they are, others get a prefix.
            if (_servers.Count == 0) { _error = e is Api.ApiException ? e.Message : "Couldn't load the locations: " + e.Message; Fire(); }
        }
    }

    public async Task RefreshPlans()
    {
        // Any failure keeps the previous plans.
        try { _plansRaw = await _api.Plans(); Fire(); } catch { }
    }

    public async Task RefreshUsage()
    {
        if (!SignedIn) return;
        try { _usage = await _api.Usage(_sec.AccountToken!); Fire(); } catch { }
    }

    public async Task RefreshFeed(bool force)
    {
        // Without force, calls within 60 seconds of the last success are skipped; _feedAt moves
        // only on success, so failures are never throttled.
        if (!force && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _feedAt < 60_000) return;
        try
        {
            // A feed replaces the old one only when its "ok" flag is true; it is also cached on
            // disk for the next start.
            if (await _api.Feed() is { } f && Api.B(f, "ok"))
            { _feed = f; _feedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
              Store.SaveFeed(f.ToJsonString()); Fire(); }
        }
        catch { }
    }

    public async Task RefreshAccount()
    {
        if (!SignedIn) return;
        try
        {
            // The suspended filter is tested before the 401/403 one, so a suspended reply is
            // handled as a suspension whatever its code.
            _account = await _api.Account(_sec.AccountToken!);
            _suspended = null;
            Fire();
        }
        catch (Api.ApiException e) when (e.Suspended)
        {
            // The suspension body is kept for the UI and any connection is dropped; the account
            // object is left as it was.
            _suspended = e.Body;
            if (_conn != "off") await DisconnectAsync();
            Fire();
        }
        catch (Api.ApiException e) when (e.Code is 401 or 403)
        {
            // A rejected token signs out locally only; no server call is made with the dead token.
            await SignOutLocal("Your session ended — sign in again.");
        }
        catch { }                // offline: keep the last good values
    }

    // ---------------------- sign-in ----------------------------------

    public async Task SignIn(bool signup)
    {
        // A new sign-in cancels any earlier wait; the local cts keeps this loop tied to its own
        // token after _link is replaced again.
        _link?.Cancel();
        var cts = _link = new CancellationTokenSource();
        _busy = true; _error = null; _loginMsg = null; Fire();
        try
        {
            // "Windows PC " is 11 characters, so the cut is the full label capped at 32. Example:
            // a 30-character machine name gives 41 characters, trimmed to 32.
            var link = _currentLink = await _api.LinkStart(
                ("Windows PC " + Environment.MachineName)[..Math.Min(32, 11 + Environment.MachineName.Length)]);
            // A rejected address becomes an ApiException and lands in the last catch, which clears
            // the busy and waiting flags.
            if (!MainForm.OpenWeb(signup ? link.SignupUrl : link.SigninUrl))
                throw new Api.ApiException(0,
                    "The server sent a sign-in address that isn't a web page — not opened.");
            _busy = false; _waitingPortal = true; Fire();

            // Polls every 2.5 seconds for up to 590 seconds, roughly 236 polls.
            var deadline = DateTime.UtcNow.AddSeconds(590);
            while (DateTime.UtcNow < deadline)
            {
                // Cancelling throws TaskCanceledException here; its catch changes no state, so
                // whoever cancelled resets the flags.
                await Task.Delay(2500, cts.Token);
                (string token, string email)? done;
                // 403, 404 and 410 end the wait with the server's message; any other Api error
                // counts as transient and the loop goes on.
                try { done = await _api.LinkPoll(link); }
                catch (Api.ApiException e) when (e.Code is 403 or 404 or 410)
                { _waitingPortal = false; _error = e.Message; Fire(); return; }
                catch (Api.ApiException) { continue; }     // transient
                // A null result means the browser step isn't finished yet.
                if (done is { } d) { await SignedInAs(d.token, d.email); return; }
            }
            _waitingPortal = false;
            _notice = "That sign-in expired — try again.";
            Fire();
        }
        catch (TaskCanceledException) { }
        catch (Api.ApiException e)
        { _busy = false; _waitingPortal = false; _error = e.Message; Fire(); }
    }

    public async Task Login(string email, string password)
    {
        // The email is trimmed; the password is passed exactly as typed.
        email = (email ?? "").Trim();
        if (email == "" || string.IsNullOrEmpty(password))
        { _loginMsg = "Enter your email and password."; Fire(); return; }
        _loginBusy = true; _loginMsg = null; _error = null; Fire();
        try
        {
            // Api errors land in the login message; finally clears the busy flag and re-renders on
            // success or failure.
            var (token, eml) = await _api.Login(email, password);
            await SignedInAs(token, eml);
        }
        catch (Api.ApiException e) { _loginMsg = e.Message; }
        finally { _loginBusy = false; Fire(); }
    }

    async Task SignedInAs(string token, string email)
    {
        // Token and email are saved before anything else, so the session survives even if the
        // refreshes below fail.
        _sec.AccountToken = token; _sec.Email = email;
        Store.SaveSecrets(_sec);
        _waitingPortal = false;
        _loginMsg = null;
        Fire();
        Say($"Signed in as {email}.", "ok");
        // The account load is awaited since it may find a suspension or a rejected token; usage,
        // plans and servers load in the background.
        await RefreshAccount();
        _ = RefreshUsage();
        _ = RefreshPlans();
        _ = RefreshServers();
    }

    /// <summary>
    /// Does nothing until a sign-in has been started in this run.
    /// </summary>
    public void ReopenSignIn(bool signup)
    { if (_currentLink != null) MainForm.OpenWeb(signup ? _currentLink.SignupUrl : _currentLink.SigninUrl); }
    /// <summary>
    /// Needed because SignIn's cancellation catch leaves the waiting and busy flags as they were.
    /// </summary>
    public void CancelSignIn() { _link?.Cancel(); _link = null; _waitingPortal = false; _busy = false; Fire(); }
    public void ManageAccount() => MainForm.OpenWeb(_api.Portal + "/signin?app=vpn-extension");

    /// <summary>
    /// Order matters: the local connection goes first, then the device record and the account
    /// session on the server, and only then the local credentials.
    /// </summary>
    public async Task SignOut()
    {
        if (_conn != "off") await DisconnectAsync();
        if (!string.IsNullOrEmpty(_sec.DeviceToken)) await _api.Disconnect(_sec.DeviceToken);
        if (SignedIn) await _api.Logout(_sec.AccountToken!);
        await SignOutLocal(null);
    }

    /// <summary>
    /// Drops the session locally without calling the server, for sessions the server has already
    /// ended. The key pair is kept, unlike in SetServer. Returns a completed task so callers can
    /// await it.
    /// </summary>
    Task SignOutLocal(string? notice)
    {
        // These null values reach disk through the SaveSecrets call inside ClearDevice.
        _sec.AccountToken = _sec.Email = null;
        ClearDevice();
        _account = _status = _usage = _proxyStats = null;
        _notice = notice;
        Fire();
        return Task.CompletedTask;
    }

    void ClearDevice()
    {
        // The key pair is left alone, so a later enrolment can reuse it.
        _sec.DeviceToken = _sec.DeviceId = _sec.EnrolledServer = null;
        Store.SaveSecrets(_sec);
    }

    // ---------------------- servers ----------------------------------

    public async Task ChooseServer(string id, bool connect)
    {
        // Unknown ids are ignored. isCurrent needs both the resolved id and the saved preference
        // to match: choosing fallback "b" while the saved id points at a missing server still
        // reconnects.
        if (Server(id) == null) return;
        bool wasUp = _conn != "off";
        bool isCurrent = id == CurrentServerId() && _prefs.ServerId == id;
        // Saved before reconnecting so ConnectAsync resolves the new choice.
        _prefs.ServerId = id;
        Store.SavePrefs(_prefs);
        Fire();
        if (isCurrent && wasUp) return;
        if (wasUp) await DisconnectAsync();
        // A live connection always moves to the new location; an idle one connects only when
        // asked.
        if (wasUp || connect) await ConnectAsync();
    }

    // ---------------------- connect ----------------------------------

    /// <summary>
    /// The tunnel service, installed and up to date or about to be made so by
    /// one elevation prompt. False (with <see cref="_error"/> set) if the user
    /// refuses the prompt or Windows stops the service from being installed.
    /// </summary>
    async Task<bool> EnsureService()
    {
        // Asks first; if there is no answer but the service exists and starts, it asks again with
        // a longer 5-second timeout. The elevated installer runs only when the service is still
        // missing or outdated, and it gets the current user's SID.
        _service = await TunnelClient.Call(new PipeRequest { Op = "hello" }, 3000);
        if (_service == null && Installer.ServiceExists() && Installer.TryStartService())
            _service = await TunnelClient.Call(new PipeRequest { Op = "hello" }, 5000);
        CheckServiceVersion();
        if (_service != null && !_serviceOutdatedUi) return true;

        _notice = _service == null
            ? "Windows will ask once for permission to install the TelviRio tunnel service."
            : "Windows will ask for permission to update the TelviRio tunnel service.";
        Fire();
        int code = await Installer.RunElevated("--install " + System.Security.Principal.WindowsIdentity
                                                    .GetCurrent().User?.Value);
        _notice = null;
        // Exit code 1223 gets the permission message, any other non-zero code the install-failed
        // message; both keep the user on the off state set by the caller.
        if (code == 1223) { _error = "TelviRio needs that permission once, to create its network adapter. Click Connect to try again."; return false; }
        if (code != 0)
        { _error = $"The tunnel service couldn't be installed (code {code}). Details are in {Path.Combine(TunnelService.DataDir, "service.log")}.";
          return false; }

        // Up to 20 tries of a 2-second call plus a half-second wait, so at most about 50 seconds
        // before giving up.
        for (int i = 0; i < 20; i++)
        {
            if ((_service = await TunnelClient.Call(new PipeRequest { Op = "hello" }, 2000)) != null) break;
            await Task.Delay(500);
        }
        if (_service == null) { _error = "The tunnel service was installed but isn't answering. Restart the PC, then try again."; return false; }
        CheckServiceVersion();
        return true;
    }

    /// <summary>
    /// "connecting" counts as not off, so toggling mid-connect disconnects.
    /// </summary>
    public async Task Toggle()
    {
        if (_conn == "off") await ConnectAsync();
        else await DisconnectAsync();
    }

    public async Task ConnectAsync()
    {
        // Returns silently while busy or signed out, so repeated clicks can't start a second
        // attempt.
        if (_busy || !SignedIn) return;
        var server = Server(CurrentServerId());
        // An unknown or missing server falls through to the tunnel path with whatever id
        // CurrentServerId returns.
        if (server != null && IsFree(server)) { await ConnectProxy(Api.S(server, "id")); return; }
        await ConnectWireGuard();
    }

    async Task ConnectWireGuard()
    {
        // "connecting" is shown before EnsureService, so the UI shows progress during an install
        // prompt; an early return still goes through finally.
        _busy = true; _error = null; _conn = "connecting"; _mode = "wg"; _slow = false; Fire();
        try
        {
            if (!await EnsureService()) { _conn = "off"; _mode = ""; return; }
            // The key pair is made once and reused across reconnects; the public key is derived
            // when only the private key was saved.
            if (string.IsNullOrEmpty(_sec.PrivateKey))
            {
                var (priv, pub) = Curve25519.NewKeyPair();
                _sec.PrivateKey = priv; _sec.PublicKey = pub;
                Store.SaveSecrets(_sec);
            }
            _sec.PublicKey ??= Curve25519.PublicKeyOf(_sec.PrivateKey!);

            var server = CurrentServerId();
            // A tunnel is bound to the server it was pushed for — re-enrol when
            // the chosen server changes, rather than leaving the record stale.
            if (!string.IsNullOrEmpty(_sec.DeviceToken) && !string.IsNullOrEmpty(server)
                && _sec.EnrolledServer != server)
            { await _api.Disconnect(_sec.DeviceToken!); ClearDevice(); }

            JsonObject tunnel;
            // With no device token the public key is registered; otherwise the stored device
            // fetches its tunnel. A 401 means the device record is no longer valid, so it is
            // dropped and a fresh key pair is enrolled.
            if (string.IsNullOrEmpty(_sec.DeviceToken)) tunnel = await Enrol(server);
            else
            {
                try { tunnel = await _api.Connect(_sec.DeviceToken!); }
                catch (Api.ApiException e) when (e.Code == 401)
                {
                    ClearDevice();
                    var (priv, pub) = Curve25519.NewKeyPair();
                    _sec.PrivateKey = priv; _sec.PublicKey = pub; Store.SaveSecrets(_sec);
                    tunnel = await Enrol(server);
                }
            }

            // The private key joins the server's reply only here, and the result goes to the
            // service over the pipe.
            var conf = Api.ToConf(tunnel, _sec.PrivateKey!);
            // 45 seconds allowed for bringing the tunnel up; a null reply means the service didn't
            // answer.
            var reply = await TunnelClient.Call(new PipeRequest { Op = "up", Conf = conf }, 45_000);
            if (reply == null) throw new Api.ApiException(0,
                "The tunnel service stopped answering. Try again; if it keeps happening, restart the PC.");
            if (!reply.Ok) throw new Api.ApiException(0, reply.Error);

            // _conn stays "connecting"; PollTunnel switches it to "on" at the first handshake, and
            // _connectingSince times the slow warning.
            _service = reply;
            _exitIp = HostOf(reply.Endpoint);
            ResetMeters();
            _connectingSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            StartPolling();
            _ = RefreshAccount();
        }
        catch (Exception e)
        {
            // Any failure asks the service to take the tunnel down in case it came partly up; the
            // reply is ignored.
            await TunnelClient.Call(new PipeRequest { Op = "down" }, 5000);
            _conn = "off"; _mode = ""; _error = e is Api.ApiException a ? a.Message : "Couldn't connect: " + e.Message;
        }
        finally { _busy = false; Fire(); }
    }

    async Task ConnectProxy(string server)
    {
        _busy = true; _error = null; _conn = "connecting"; _mode = "proxy"; _slow = false; Fire();
        try
        {
            // Credentials come per location; a LocalProxy built from the returned host, port, user
            // and password replaces any earlier one.
            var cred = await _api.BrowserConnect(_sec.AccountToken!, server);
            _proxy?.Dispose();
            _proxy = new LocalProxy(cred.Host, cred.Port, cred.User, cred.Pass);
            _proxy.Start();

            // Windows' setting is backed up only when no backup exists and it isn't already a
            // loopback address, so a reconnect never overwrites the user's real setting with this
            // app's own.
            if (_prefs.ProxyBackup == null && !SystemProxy.PointsAtLoopback(out _))
                _prefs.ProxyBackup = SystemProxy.Read();
            // With nothing to back up an empty Saved is stored, so TearDownProxy and RecoverProxy
            // still know a change was made.
            _prefs.ProxyBackup ??= new SystemProxy.Saved();
            _prefs.ProxyPort = _proxy.Port;
            // Backup and port reach disk before Windows' setting changes, so a crash right after
            // can be repaired by RecoverProxy on the next start.
            Store.SavePrefs(_prefs);
            if (!SystemProxy.Point(_proxy.Port, cred.Host))
                throw new Api.ApiException(0, "Windows didn't accept the proxy setting.");

            ResetMeters();
            // Proxy mode has no handshake to wait for, so it goes straight to "on"; the exit
            // address arrives later from the stats.
            _conn = "on"; _connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); _exitIp = "";
            StartPolling();
            Say($"Connected — browsers and apps that use Windows' proxy setting now go through {ServerLabel()}.", "ok");
            _ = RefreshAccount();
        }
        catch (Exception e)
        {
            // Local state is undone first, then the server is told the browser proxy is off.
            TearDownProxy();
            if (SignedIn) await _api.BrowserOff(_sec.AccountToken!);
            _conn = "off"; _mode = "";
            _error = e is Api.ApiException a ? a.Message : "Couldn't connect: " + e.Message;
        }
        finally { _busy = false; Fire(); }
    }

    void TearDownProxy()
    {
        // Restores only when a backup exists, then clears it; a second call finds neither backup
        // nor proxy and changes nothing.
        if (_prefs.ProxyBackup is { } backup) { SystemProxy.Restore(backup); _prefs.ProxyBackup = null; _prefs.ProxyPort = 0; Store.SavePrefs(_prefs); }
        _proxy?.Dispose(); _proxy = null;
    }

    async Task<JsonObject> Enrol(string server)
    {
        // The device name is capped at 32 characters.
        var name = Environment.MachineName.Length > 32 ? Environment.MachineName[..32] : Environment.MachineName;
        var (id, deviceToken, tunnel) = await _api.Register(_sec.PublicKey!, name, server, _sec.AccountToken!, Store.DeviceUid());
        // The enrolled server is stored so ConnectWireGuard can tell when the chosen location
        // changes and re-enrol.
        _sec.DeviceId = id; _sec.DeviceToken = deviceToken; _sec.EnrolledServer = server;
        Store.SaveSecrets(_sec);
        return tunnel;
    }

    public async Task DisconnectAsync()
    {
        // Polling stops first, so the loop can't report the tunnel it is closing as an unexpected
        // drop.
        StopPolling();
        _busy = true; Fire();
        // The mode picks the teardown; any mode other than "proxy", including empty, sends "down"
        // to the service and ignores the reply.
        if (_mode == "proxy")
        {
            TearDownProxy();
            if (SignedIn) await _api.BrowserOff(_sec.AccountToken!);
        }
        else await TunnelClient.Call(new PipeRequest { Op = "down" }, 10_000);
        _conn = "off"; _mode = ""; _busy = false; _slow = false; _exitIp = "";
        ResetMeters();
        Fire();
    }

    /// <summary>
    /// Also clears _connectedAt, so the connected timer restarts on the next connection.
    /// </summary>
    void ResetMeters() { _rxRate = _txRate = 0; _rxHist.Clear(); _txHist.Clear(); _connectedAt = 0; _rx = _tx = 0; }

    static string HostOf(string ep)
    {
        if (string.IsNullOrEmpty(ep)) return "";
        int i = ep.LastIndexOf(':');
        return (i > 0 ? ep[..i] : ep).Trim('[', ']');
    }

    // ---------------------- measurement ------------------------------

    void StartPolling()
    {
        // Only one loop runs at a time; the loop is chosen from _mode at this moment, so callers
        // set the mode first.
        StopPolling();
        var cts = _poll = new CancellationTokenSource();
        _ = _mode == "proxy" ? PollProxy(cts.Token) : PollTunnel(cts.Token);
    }

    void StopPolling() { _poll?.Cancel(); _poll = null; }

    void AddRates(double rx, double tx)
    {
        _rxRate = rx; _txRate = tx;
        _rxHist.Add(rx); _txHist.Add(tx);
        // With two-second polling, 60 samples cover about two minutes.
        if (_rxHist.Count > 60) { _rxHist.RemoveAt(0); _txHist.RemoveAt(0); }
    }

    async Task PollTunnel(CancellationToken ct)
    {
        // -1 marks no earlier sample, so the first pass only records a baseline.
        long lastRx = -1, lastTx = -1, lastAt = 0;
        int tick = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await TunnelClient.Call(new PipeRequest { Op = "state" }, 5000);
                // A cancel during the call means a disconnect is underway; its reply is discarded.
                if (ct.IsCancellationRequested) return;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // A null reply or any state other than "up" ends the session here, with the
                // service's own error when it gave one.
                if (r == null || r.State != "up")
                {
                    // The service stopped under us — the tunnel is gone, and so
                    // is the kill-switch along with it. Say so plainly.
                    _conn = "off"; _mode = ""; ResetMeters();
                    _error = r == null ? "The tunnel service stopped — you're no longer connected."
                           : r.Error != "" ? r.Error : "The tunnel was closed.";
                    _service = r; Fire();
                    return;
                }

                _service = r; _rx = r.Rx; _tx = r.Tx;
                if (r.Endpoint != "") _exitIp = HostOf(r.Endpoint);
                if (lastRx >= 0 && now > lastAt)
                {
                    double dt = (now - lastAt) / 1000.0;
                    // Bytes per second over the real elapsed time. Example: Rx 10,000 then 30,000
                    // after 2,000 ms gives 10,000 B/s. A counter that goes backwards clamps to 0
                    // rather than a negative rate.
                    AddRates(Math.Max(0, r.Rx - lastRx) / dt, Math.Max(0, r.Tx - lastTx) / dt);
                }
                lastRx = r.Rx; lastTx = r.Tx; lastAt = now;

                // The first handshake while not "on" switches to "on" and toasts once; a tunnel
                // still without a handshake 12 seconds after connecting began is flagged slow.
                if (r.Handshake > 0 && _conn != "on")
                {
                    _conn = "on"; _slow = false; _connectedAt = now;
                    Say($"Connected — your traffic now goes through {ServerLabel()}.", "ok");
                }
                else if (r.Handshake == 0 && _conn == "connecting" && now - _connectingSince > 12_000)
                    _slow = true;

                // The diagnostics feed — sessions, bandwidth — every ~10 s.
                // Its absence never breaks the connection.
                if (tick % 5 == 0 && !string.IsNullOrEmpty(_sec.DeviceToken))
                    try { _status = await _api.Status(_sec.DeviceToken!); } catch { }
                // tick starts at 0, so the status feed is also fetched on the very first poll.
                tick++;
                Fire();
                // A cancel during the delay throws TaskCanceledException, which ends the loop
                // through the outer catch.
                await Task.Delay(2000, ct);
            }
        }
        catch (TaskCanceledException) { }
    }

    async Task PollProxy(CancellationToken ct)
    {
        // lastAt of 0 marks no earlier sample; elapsed time comes from the server's "at" value,
        // not the local clock.
        double lastDown = -1, lastUp = -1, lastAt = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var s = await _api.BrowserStats(_sec.AccountToken!);
                    if (ct.IsCancellationRequested) return;
                    _proxyStats = s;
                    double down = Api.D(s, "down"), up = Api.D(s, "up"), at = Api.D(s, "at");
                    _rx = (long)down; _tx = (long)up;
                    if (Api.S(s, "exit_ip") is var ip && ip != "") _exitIp = ip;
                    if (lastAt > 0)
                    {
                        // The elapsed time is at least 0.5 in the units of "at", so a repeated
                        // timestamp never divides by zero.
                        double dt = Math.Max(0.5, at - lastAt);
                        AddRates(Math.Max(0, down - lastDown) / dt, Math.Max(0, up - lastUp) / dt);
                    }
                    lastDown = down; lastUp = up; lastAt = at;
                }
                catch (Api.ApiException e) when (e.Code is 401 or 402 or 403)
                {
                    // 401, 402 and 403 end proxy mode with the server's message; DisconnectAsync
                    // has already cancelled this loop's token, so it returns.
                    await DisconnectAsync();
                    _error = e.Message;
                    Fire();
                    return;
                }
                catch (Api.ApiException) { }   // transient; keep the last numbers

                // If Windows' setting no longer points at us, the browser proxy
                // is dead — stop rather than showing "Connected" against a
                // server that nothing is using.
                if (_proxy != null && !(SystemProxy.PointsAtLoopback(out var current) && current == $"127.0.0.1:{_proxy.Port}"))
                {
                    // Checked on every poll. The backup is dropped before disconnecting so
                    // TearDownProxy doesn't write the old setting over whatever the other program
                    // set.
                    _prefs.ProxyBackup = null; Store.SavePrefs(_prefs);
                    await DisconnectAsync();
                    _notice = "Windows' proxy setting was changed by something else, so Proxy mode stopped.";
                    Fire();
                    return;
                }
                Fire();
                await Task.Delay(2000, ct);
            }
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Falls back to "the VPN" when the location isn't listed.
    /// </summary>
    public string ServerLabel() => Server(CurrentServerId()) is { } s ? Api.S(s, "name") : "the VPN";

    // ---------------------- account page actions ---------------------

    public async Task RevokeDevice(string id)
    {
        try
        {
            await _api.RevokeDevice(_sec.AccountToken!, id);
            // Only removing this PC affects local state: a tunnel is dropped and the device record
            // cleared so the next connect enrols again; proxy mode isn't tied to the device and
            // keeps running.
            if (id == _sec.DeviceId)
            {
                if (_conn != "off" && _mode == "wg") await DisconnectAsync();
                ClearDevice();
            }
            Say("Device removed.", "ok");
            // The account reload refreshes the device list.
            await RefreshAccount();
        }
        catch (Api.ApiException e) { _error = e.Message; Fire(); }
    }

    public async Task Checkout(string plan)
    {
        try
        {
            var url = await _api.Subscribe(_sec.AccountToken!, plan);
            // OpenWeb refusing the returned address, including an empty one, shows the error
            // instead.
            if (MainForm.OpenWeb(url)) Say("The checkout opened in your browser. Your plan starts as soon as the payment confirms.");
            else { _error = "The server didn't return a checkout link."; Fire(); }
        }
        catch (Api.ApiException e) { _error = e.Message; Fire(); }
    }

    public async Task Newsletter(string email)
    {
        // The signup endpoint comes from the feed; with none, the toast says it's closed.
        var ep = Api.S(_feed?["newsletter"], "endpoint");
        if (ep == "") { Say("The newsletter isn't open right now.", "err"); return; }
        try
        {
            var (ok, msg) = await _api.Newsletter(ep, (email ?? "").Trim());
            // Toast is raised directly because the server's reply sets both the text and its kind.
            Toast?.Invoke(msg, ok ? "ok" : "err");
        }
        catch { Say("Couldn't reach the newsletter — check your connection.", "err"); }
    }

    // ---------------------- preferences ------------------------------

    public void SetPref(string key, string value)
    {
        // Unknown keys change nothing but still save and re-render. Any theme other than "light"
        // or "dark" becomes "auto". The startup choice lives in Windows via Store, not in the
        // prefs.
        switch (key)
        {
            case "autoConnect": _prefs.AutoConnect = value == "true"; break;
            case "theme": _prefs.Theme = value is "light" or "dark" ? value : "auto"; break;
            case "startWithWindows":
                try { Store.SetStartWithWindows(value == "true"); }
                catch (Exception e) { _error = "Couldn't change the startup setting: " + e.Message; }
                break;
        }
        Store.SavePrefs(_prefs);
        Fire();
    }

    /// <summary>
    /// Clears the error and notice banners only; login and server-address messages stay.
    /// </summary>
    public void DismissMessages() { _error = _notice = null; Fire(); }

    // ---------------------- server address ----------------------------

    /// <summary>Points the app at another TelviRio server.</summary>
    public async Task SetServer(string input)
    {
        // Early returns below still pass through finally, which clears the busy flag and
        // re-renders.
        _serverBusy = true; _serverMsg = null; Fire();
        try
        {
            string? chosen = null;
            string lastErr = "";
            // Empty input means back to the built-in default, which is refused when there is none.
            if (string.IsNullOrWhiteSpace(input))
            {
                if (Api.DefaultBase == "")
                { _serverMsg = "Enter your VPN server's web address."; _serverMsgKind = "err"; return; }
                chosen = "";                              // back to the built-in default
            }
            else
            {
                var cands = Api.Candidates(input);
                if (cands.Count == 0)
                { _serverMsg = "That isn't a web address. Try something like example.com or " +
                              "https://vpn.example.com (plain http works only on your own network)."; _serverMsgKind = "err"; return; }
                // The first candidate whose Servers call succeeds wins; lastErr keeps only the
                // last failure.
                foreach (var cand in cands)          // https first, http only as a fallback
                {
                    try { var probe = new Api(cand); await probe.Servers(); chosen = cand; break; }
                    catch (Api.ApiException e) { lastErr = cand + " — " + e.Message; }
                }
                if (chosen == null)
                { _serverMsg = "No TelviRio server answered there. " + lastErr; _serverMsgKind = "err"; return; }
            }

            // Comparing with the current base makes re-entering the address in use a no-op.
            string full = chosen == "" ? Api.DefaultBase : chosen;
            if (full == _api.Base && _api.Configured)
            { _serverMsg = "Already using " + _api.ApiHost + "."; _serverMsgKind = "ok"; return; }

            // Switching servers ends everything tied to the old one: the connection, the device
            // record, the session, the key pair and every cached list.
            if (_conn != "off") await DisconnectAsync();
            if (SignedIn)
            {
                if (!string.IsNullOrEmpty(_sec.DeviceToken)) await _api.Disconnect(_sec.DeviceToken!);
                await _api.Logout(_sec.AccountToken!);
            }
            // Unlike SignOutLocal, the key pair is dropped too, so a new one is generated for the
            // new server.
            _sec.AccountToken = _sec.Email = null;
            _sec.PrivateKey = _sec.PublicKey = null;
            ClearDevice();
            _account = _status = _usage = _proxyStats = null;
            _plansRaw = null; _feed = null; _feedAt = 0;
            _servers = new JsonArray();

            // The empty string for the default is stored as such; the server id is reset so
            // CurrentServerId falls back to the new list.
            _prefs.Api = chosen;
            _prefs.ServerId = null;
            Store.SavePrefs(_prefs);
            // The cached feed is emptied so the old server's feed isn't shown on the next start.
            Store.SaveFeed("");
            _api = new Api(chosen);
            _error = _notice = null;
            _serverMsg = "Connected to " + _api.ApiHost + ". Sign in with your account on that server.";
            _serverMsgKind = "ok";
            Fire();
            await RefreshServers();
            _ = RefreshPlans();
            _ = RefreshFeed(true);
        }
        finally { _serverBusy = false; Fire(); }
    }

    // ---------------------- troubleshooting --------------------------

    public void OpenLog()
    {
        // The log sits in the tunnel service's data folder and appears only after the service has
        // written it.
        var log = Path.Combine(TunnelService.DataDir, "service.log");
        if (File.Exists(log)) MainForm.Open(log);
        else Say("There's no service log yet — it appears after the first VPN connection.");
    }

    public async Task RemoveApp()
    {
        // Disconnects first so no tunnel or proxy setting outlives the app; the app exits only
        // when the uninstaller returns 0.
        if (_conn != "off") await DisconnectAsync();
        if (await Installer.RunElevated("--uninstall") == 0)
            System.Windows.Forms.Application.Exit();
    }

    // ---------------------- shutdown ---------------------------------

    public async Task Shutdown()
    {
        // Polling and the feed timer stop first, so no loop or tick runs during teardown; _conn
        // isn't reset because the app is exiting.
        StopPolling();
        _feedTimer?.Stop();
        if (_conn != "off")
        {
            if (_mode == "proxy")
            {
                TearDownProxy();
                if (SignedIn) await _api.BrowserOff(_sec.AccountToken!);
            }
            else await TunnelClient.Call(new PipeRequest { Op = "down" }, 8000);
        }
        // A pending browser sign-in wait is cancelled last.
        _link?.Cancel();
    }

    /// <summary>Repairs the browser proxy if the app were to die without a clean exit.</summary>
    public void EmergencyRestore()
    {
        // Synchronous and makes no server call, unlike Shutdown; outside proxy mode it does
        // nothing.
        if (_mode == "proxy") TearDownProxy();
    }
}
