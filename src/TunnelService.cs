using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelviRio;

/// <summary>
/// The tunnel service. Creates the tunnel adapter through wireguard.dll,
/// applies address/routes/DNS via iphlpapi, and is driven over a named pipe
/// whose ACL limits callers to SYSTEM, local administrators, Network
/// Configuration Operators and the recorded owner.
///
/// The keys arrive with each "up" request. The private key appears in no log.
/// </summary>
sealed class TunnelService : ServiceBase
{
    private const string AdapterName = "TelviRio";

    // Fixed, so reconnecting reuses the same adapter instead of minting a
    // new one each time.
    private static readonly Guid AdapterGuid = new("5b0c6a4e-2f1d-4c8e-9a37-7e41c0d2b915");
    private static readonly SecurityIdentifier NetConfigOps =
        new(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, null);
    private static readonly SecurityIdentifier Admins =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    internal static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelviRio");

    private nint _adapter;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private string _endpoint = "";
    private string _lastError = "";

    public TunnelService()
    {
        ServiceName = Installer.ServiceName;
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    // --- startup / shutdown ------------------------------------------------------

    /// <summary>
    /// Makes sure we own and control %ProgramData%\TelviRio: not a symlink or
    /// junction (which would redirect our log writes somewhere else), and an
    /// ACL of SYSTEM/Administrators full control and Users read-only, with no
    /// inherited ACEs.
    /// </summary>
    internal static void SecureDataDir()
    {
        // A reparse point is removed rather than followed, so the directory created next is a real
        // folder under DataDir.
        if (Directory.Exists(DataDir) && (File.GetAttributes(DataDir) & FileAttributes.ReparsePoint) != 0)
            Directory.Delete(DataDir);
        var dir = Directory.CreateDirectory(DataDir);

        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var owner = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(owner);
        const InheritanceFlags children = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, children, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            owner, FileSystemRights.FullControl, children, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute, children, PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(security);

        // Files already in the folder (such as owner.sid) are brought under
        // the folder's rules as well: its owner, and no rules but those they inherit from it.
        foreach (var f in dir.GetFiles())
        {
            var fileSecurity = new FileSecurity();
            fileSecurity.SetOwner(owner);
            fileSecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            f.SetAccessControl(fileSecurity);
        }
    }

    protected override void OnStart(string[] args)
    {
        try { SecureDataDir(); }
        catch (Exception e) { EventLog.WriteEntry("Couldn't secure the data folder: " + e.Message); }
        // Owner() may return null when no owner.sid exists or its content isn't a SID. In that
        // case "none recorded" is logged.
        Log("service " + Program.Version + " starting; owner " + (Owner()?.Value ?? "none recorded"));
        LeakGuard.Remove(Log);   // clear a firewall left up by a crash
        try
        {
            WireGuardNT.Load(Log);
            Log("wireguard.dll loaded; driver " + (WireGuardNT.DriverVersion() is var v && v != "" ? v : "not loaded yet"));
        }
        catch (Exception e)
        {
            Log("wireguard.dll failed to load: " + e.Message);
            _lastError = "The tunnel driver couldn't be loaded: " + e.Message;
        }
        // A leftover adapter from a crash is closed so "up" starts clean.
        try
        {
            // Open returns zero when no adapter with this name exists, and any exception is
            // ignored so startup continues.
            var leftover = WireGuardNT.Open(AdapterName);
            if (leftover != IntPtr.Zero)
            {
                WireGuardNT.Close(leftover);
                Log("closed a leftover adapter");
            }
        }
        catch { }

        // This is a background thread, so a blocked wait for a connection can't keep the process
        // alive after stop.
        new Thread(Serve) { IsBackground = true, Name = "pipe" }.Start();
    }

    protected override void OnStop()
    {
        // Cancelling first ends the pipe loop before the tunnel is torn down.
        _stop.Cancel();
        lock (_lock) Down("service stop");
        Log("service stopped");
    }

    protected override void OnShutdown()
    {
        _stop.Cancel();
        lock (_lock) Down("shutdown");
    }

    // --- pipe server -------------------------------------------------------------

    /// <summary>
    /// Who may drive the installed tunnel. The pipe's ACL can't say "only the
    /// person who installed this", so the installing user's SID is recorded in
    /// a file and the caller is checked against that, plus local
    /// administrators and Network Configuration Operators.
    /// </summary>
    internal static string OwnerFile => Path.Combine(DataDir, "owner.sid");
    static readonly object LogLock = new();

    internal static SecurityIdentifier? Owner()
    {
        try
        {
            var raw = File.Exists(OwnerFile) ? File.ReadAllText(OwnerFile).Trim() : "";
            // Content that doesn't look like a SID string, including an empty or missing file,
            // yields null. The service then accepts no owner, only SYSTEM, administrators and
            // operators.
            return Regex.IsMatch(raw, @"^S-1-[0-9-]{3,80}$") ? new SecurityIdentifier(raw) : null;
        }
        catch { return null; }
    }

    private static PipeSecurity Security()
    {
        var ps = new PipeSecurity();
        // Deny network callers outright, then allow SYSTEM, local admins and
        // Network Configuration Operators.
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        ps.AddAccessRule(new PipeAccessRule(
            Admins, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Operators and the owner get ReadWrite rather than FullControl, so they can talk on the
        // pipe but cannot change its ACL.
        ps.AddAccessRule(new PipeAccessRule(
            NetConfigOps, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The installing user, if one is recorded.
        var owner = Owner();
        if (owner != null)
            ps.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return ps;
    }

    /// <summary>
    /// The callers we accept: SYSTEM, the installing user, members of the
    /// local administrators and of Network Configuration Operators.
    /// </summary>
    internal static bool Authorized(WindowsIdentity? id)
    {
        // An anonymous or unresolved caller never passes.
        if (id == null || id.User == null) return false;
        if (id.User.IsWellKnown(WellKnownSidType.LocalSystemSid)) return true;
        var owner = Owner();
        if (owner != null && id.User.Equals(owner)) return true;
        if (id.Groups != null)
            foreach (var g in id.Groups)
                if (g.Equals(Admins) || g.Equals(NetConfigOps)) return true;
        return false;
    }

    private void Serve()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = NamedPipeServerStreamAcl.Create(
                    TunnelClient.PipeName, PipeDirection.InOut, 4,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, Security());
                // Cancelling _stop makes this throw OperationCanceledException, which is the only
                // way the loop exits early.
                server.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                var conn = server;
                // Ownership of the connected stream passes to the worker, and clearing the local
                // keeps the finally block from disposing a pipe that is still in use.
                server = null;
                ThreadPool.QueueUserWorkItem(_ => Handle(conn));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                Log("pipe: " + e.Message);
                // The pause stops a pipe that fails repeatedly, for example one whose name is held
                // by another process, from spinning the loop and flooding the log.
                Thread.Sleep(500);
            }
            finally
            {
                server?.Dispose();
            }
        }
    }

    private void Handle(NamedPipeServerStream s)
    {
        using (s)
        try
        {
            using var writer = new StreamWriter(s, leaveOpen: true) { AutoFlush = true };
            WindowsIdentity? caller = null;
            // The caller's identity is taken by briefly impersonating the pipe client. If that
            // fails, caller stays null and Authorized refuses the request.
            try { s.RunAsClient(() => caller = WindowsIdentity.GetCurrent()); } catch (Exception e) { Log("caller identity: " + e.Message); }
            if (!Authorized(caller))
            {
                Log("refused a request from " + (caller?.Name ?? "unknown"));
                writer.WriteLine(JsonSerializer.Serialize(new PipeReply
                    { Ok = false, State = "denied", Version = Program.Version,
                      Error = "Not allowed: only the user who installed TelviRio, " +
                              "administrators and Network Configuration Operators may drive the tunnel." },
                    TunnelClient.Json));
                return;
            }

            // A client that connects but never sends a line gives up its worker after 10 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var line = PipeLine.ReadAsync(s, timeout.Token).GetAwaiter().GetResult();
            if (line == null) return;
            var req = JsonSerializer.Deserialize<PipeRequest>(line, TunnelClient.Json);
            PipeReply reply;
            // Up to 4 pipe instances can be served at once, so this lock makes up, down and state
            // run one at a time against _adapter and the firewall.
            lock (_lock) { reply = Dispatch(req); }
            writer.WriteLine(JsonSerializer.Serialize(reply, TunnelClient.Json));
        }
        catch (Exception e)
        {
            Log("request: " + e.Message);
        }
    }

    // --- tunnel control ----------------------------------------------------------

    private PipeReply Dispatch(PipeRequest? req)
    {
        switch (req?.Op)
        {
            case "up":
                try
                {
                    Up(req.Conf!);
                    return State();
                }
                catch (Exception e)
                {
                    // Up itself takes down a half-configured adapter; a refused configuration
                    // leaves a running tunnel as it was.
                    _lastError = e.Message;
                    Log("up failed: " + e.Message);
                    return new PipeReply
                    {
                        Ok = false, State = "error", Error = e.Message,
                        Version = Program.Version
                    };
                }
            case "down":
                Down("requested");
                return State();
            case "state":
            case "hello":
                return State();
            default:
                return new PipeReply { Ok = false, Error = "Unknown request.", Version = Program.Version };
        }
    }

    private PipeReply State()
    {
        var r = new PipeReply
        {
            Ok = true, Version = Program.Version, Driver = SafeDriverVersion(),
            State = _adapter != IntPtr.Zero ? "up" : "down",
            Endpoint = _endpoint, LeakGuard = LeakGuard.Active,
        };
        if (_adapter != IntPtr.Zero)
        {
            var (rx, tx, hs) = WireGuardNT.Stats(_adapter);
            r.Rx = rx; r.Tx = tx; r.Handshake = hs;
        }
        else if (_lastError != "") r.Error = _lastError;
        return r;
    }

    private static string SafeDriverVersion()
    {
        try { return WireGuardNT.DriverVersion(); } catch { return ""; }
    }

    private void Up(TunnelConf c)
    {
        if (c == null) throw new InvalidOperationException("No tunnel configuration was sent.");
        _lastError = "";
        // Keys, endpoint, addresses and limits are all validated before Down("replace"), so a
        // malformed request leaves a running tunnel as it was.
        var key = Key(c.PrivateKey, "private key");
        var peerKey = Key(c.PeerKey, "server key");
        var endpoint = ResolveEndpoint(c.Endpoint);

        var addrs = (c.Addresses ?? Array.Empty<string>()).Select(a => IpHelper.ParseCidr(a, false)).ToList();
        if (addrs.Count == 0) throw new InvalidOperationException("The server gave this device no tunnel address.");
        var allowed = (c.AllowedIps ?? Array.Empty<string>()).Select(a => IpHelper.ParseCidr(a, true)).ToList();
        if (allowed.Count == 0)
            allowed = new List<(IPAddress, int)> { IpHelper.ParseCidr("0.0.0.0/0", true), IpHelper.ParseCidr("::/0", true) };
        var dns = (c.Dns ?? Array.Empty<string>()).Select(d =>
            IPAddress.TryParse(d?.Trim(), out var ip) ? ip : null).Where(ip => ip != null).ToList()!;
        // These caps bound the work done under the service lock and the size of the driver
        // configuration. For example, 65 allowed prefixes or 5 DNS servers reject the whole
        // request before any adapter is touched.
        if (allowed.Count > 64 || addrs.Count > 8 || dns.Count > 4)
            throw new InvalidOperationException("The tunnel configuration is too large.");

        WireGuardNT.Load(Log);
        // The adapter name and GUID are fixed, so any current adapter has to be closed before
        // Create can make a fresh one.
        Down("replace");      // start from a clean adapter

        Log($"up → {endpoint} addr={string.Join(",", addrs.Select(a => a.Addr + "/" + a.Len))} " +
            $"allowed={string.Join(",", allowed.Select(a => a.Addr + "/" + a.Len))} dns={string.Join(",", dns)} mtu={c.Mtu}");
        _adapter = WireGuardNT.Create(AdapterName, AdapterGuid);
        try
        {
            var luid = WireGuardNT.Luid(_adapter);
            WireGuardNT.Configure(_adapter, key, peerKey, endpoint, c.Keepalive,
                allowed.Select(a => new WireGuardNT.Allowed(a.Addr, a.Len)).ToList());
            foreach (var a in addrs) IpHelper.AddAddress(luid, a.Addr, a.Len);
            foreach (var (addr, len) in allowed)
            {
                if (len == 0 && addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    IpHelper.AddRoute(luid, IPAddress.Parse("0.0.0.0"), 1);
                    IpHelper.AddRoute(luid, IPAddress.Parse("128.0.0.0"), 1);
                }
                else if (len == 0)
                {
                    // The same split applies for IPv6: ::/1 and 8000::/1 together cover all of
                    // ::/0 and outrank the existing IPv6 default route.
                    IpHelper.AddRoute(luid, IPAddress.Parse("::"), 1);
                    IpHelper.AddRoute(luid, IPAddress.Parse("8000::"), 1);
                }
                else IpHelper.AddRoute(luid, addr, len);
            }
            IpHelper.SetDnsAndMetric(luid, dns!, c.Mtu, Log);
            // Bring the adapter up before the leak guard cuts other traffic off.
            WireGuardNT.SetUp(_adapter, true);
            _endpoint = endpoint.ToString();
            Log("tunnel up");
            // This is true when any allowed prefix has length 0, in either family.
            var fullTunnel = allowed.Any(a => a.Len == 0);
            var hasV6Address = addrs.Any(a => a.Addr.AddressFamily == AddressFamily.InterNetworkV6);
            // A failed leak guard is logged but doesn't fail the up, so the tunnel stays connected
            // without the guard.
            try { LeakGuard.Apply(dns!, fullTunnel, hasV6Address, Log); }
            catch (Exception e) { Log("leak guard failed: " + e.Message); }
        }
        // A failed up may have left a half-configured adapter or routes, and Down removes them
        // before the error is reported.
        catch { Down("failed up"); throw; }
        finally { Array.Clear(key); }
    }

    private void Down(string why)
    {
        // With no adapter there is nothing to close. The firewall is touched only if a guard is
        // active, so a plain "down" or a stop while already down doesn't churn firewall rules.
        if (_adapter == IntPtr.Zero)
        {
            // No adapter to tear down; only touch the firewall when a guard
            // is actually active.
            if (LeakGuard.Active) LeakGuard.Remove(Log);
            return;
        }
        // Guard removal and setting the adapter down are best-effort, so Close and the reset of
        // _adapter always run even if either throws.
        try { LeakGuard.Remove(Log); } catch { }    // adapter going away also drops its routes
        try { WireGuardNT.SetUp(_adapter, false); } catch { }
        WireGuardNT.Close(_adapter);
        _adapter = IntPtr.Zero;
        _endpoint = "";
        Log("tunnel down (" + why + ")");
    }

    // --- helpers -------------------------------------------------------------------

    private static byte[] Key(string? b64, string what)
    {
        try
        {
            var bytes = Convert.FromBase64String(b64 ?? "");
            // A WireGuard key is exactly 32 bytes. Any other length, bad base64 or null becomes
            // the same user-facing error, which never includes the key text.
            if (bytes.Length != 32) throw new InvalidOperationException();
            return bytes;
        }
        catch { throw new InvalidOperationException("The " + what + " isn't a WireGuard key."); }
    }

    /// <summary>Parses host:port, resolving a hostname if it isn't a literal.</summary>
    private static IPEndPoint ResolveEndpoint(string? s)
    {
        s = (s ?? "").Trim();
        var colon = s.LastIndexOf(':');
        // The last colon is used so IPv6 literals keep their inner colons. For example,
        // "[2001:db8::1]:51820" gives host "2001:db8::1" and port 51820. colon > 0 rejects an
        // empty host, and the port must be 1–65535.
        if (!(colon > 0 && int.TryParse(s[(colon + 1)..], out int port) && port is >= 1 and <= 65535))
            throw new InvalidOperationException("The server address is missing its port: " + s);
        var host = s[..colon].Trim('[', ']');
        if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
        var addrs = Dns.GetHostAddresses(host);
        // IPv4 is preferred when a name resolves to both families. Otherwise the first address of
        // any family is used.
        var pick = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
        return new IPEndPoint(pick ?? throw new InvalidOperationException("The server name didn't resolve: " + host), port);
    }

    /// <summary>
    /// Appends to service.log, rotates it past 1 MB, and never throws — a
    /// broken log shouldn't take the tunnel down. Lines carry no key material.
    /// </summary>
    internal static void Log(string s)
    {
        try
        {
            lock (LogLock)
            {
                // The folder is recreated here so logging works even if it was removed while the
                // service runs.
                Directory.CreateDirectory(DataDir);
                var path = Path.Combine(DataDir, "service.log");
                // Past 1,000,000 bytes the current log replaces service.log.1. Only one older file
                // is kept, so disk use stays around 2 MB.
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine);
            }
        }
        catch { }
    }
}
