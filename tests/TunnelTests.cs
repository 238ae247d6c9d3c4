/*
 * Tests the tunnel service and the pieces under it through the real controller and a stub backend.
 * Parts of the system are replaced by stubs that write what they were asked to do under a fixed
 * ProgramData folder, a rules file and an iphlpapi log, which the tests read back. The long tunnel
 * test runs one ordered story on the UI thread: install, refusal on a free plan, connect, rejected
 * configurations, re-enrolment, disconnect and removal. The other tests cover the proxy relay at
 * the raw socket level and the pure helpers for leak-guard ranges, CIDR parsing and sockaddr
 * layout.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using static TelviRio.Tests.Stub;

namespace TelviRio.Tests;

/// <summary>The WireGuard tunnel through the installed service, the browser proxy relay, and the rules under them.</summary>
public class TunnelTests
{
    private const string Stubs = @"C:\ProgramData\stubs\";
    /// <summary>
    /// A missing rules file reads as no rules, which is the state after every rule is removed.
    /// </summary>
    private static string[] Rules() => File.Exists(Stubs + "firewall.rules") ? File.ReadAllLines(Stubs + "firewall.rules") : [];

    [Fact]
    public void TunnelInstallsTheServiceConnectsReenrolsAndIsRemoved() => OnUi(async () =>
    {
            var s = await Get();
            var (c, email) = await SignedIn();
            Assert.False(Installer.ServiceExists());
            // An owner.sid left writable from before is brought under the secured folder's rules.
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The owner file is created with an Everyone Modify rule before the service is
            // installed, so the test can check that installing takes that write access away.
            Directory.CreateDirectory(TunnelService.DataDir);
            File.WriteAllText(TunnelService.OwnerFile, "");
            var loose = new FileSecurity();
            loose.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.Modify, AccessControlType.Allow));
            new FileInfo(TunnelService.OwnerFile).SetAccessControl(loose);
            // A free account: the elevation path installs the service, then the server says no.
            await c.ChooseServer("loop-plus", true);
            Assert.True(Installer.ServiceExists());
            // Checks the owner file's access rules, inherited ones included, for any rule that
            // still gives Everyone WriteData.
            Assert.DoesNotContain(new FileInfo(TunnelService.OwnerFile).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>(), r => r.IdentityReference.Equals(everyone) && (r.FileSystemRights & FileSystemRights.WriteData) != 0);
            // The free account's refusal leaves the connection off while the service stays
            // installed.
            Assert.Equal("off", c.Conn);
            Assert.Equal("That location needs a paid plan — subscribe to use it.", (string?)Snap(c)["error"]);
            try
            {
                s.SetPlan(email, "monthly");
                await c.Toggle();
                await Until(() => c.Conn == "on");
                var snap = Snap(c);
                Assert.Equal("127.0.0.1", (string?)snap["exitIp"]);
                Assert.True((bool)snap["service"]!["running"]!);
                // The tunnel gives an IPv6 address, so IPv6 stays open and DNS is guarded in both families.
                Assert.Equal(4, Rules().Count(r => r.Contains("TelviRio leak guard (DNS/")));
                var log = File.ReadAllText(Stubs + "iphlpapi.log");
                Assert.Contains("route 128.0.0.0/1", log);
                Assert.Contains("dns 10.66.0.1", log);
                var first = Store.LoadSecrets().DeviceId;
                // Waits until the snapshot has a status object before the refusal checks below.
                await Until(() => Snap(c)["status"] is JsonObject);

                // Refusals leave the running tunnel as it was.
                var conf = Api.ToConf(s.Tunnel(s.Devices[first!]), Store.LoadSecrets().PrivateKey!);
                foreach (var (bad, error) in new (Action<TunnelConf>, string)[]
                {
                    (t => t.PrivateKey = "short", "The private key isn't a WireGuard key."),
                    (t => t.Endpoint = "127.0.0.1", "The server address is missing its port: 127.0.0.1"),
                    (t => t.AllowedIps = Enumerable.Range(0, 65).Select(i => $"10.{i}.0.0/16").ToArray(), "The tunnel configuration is too large."),
                })
                {
                    var copy = Api.ToConf(s.Tunnel(s.Devices[first!]), conf.PrivateKey);
                    bad(copy);
                    var reply = await TunnelClient.Call(new PipeRequest { Op = "up", Conf = copy });
                    Assert.Equal((false, error), (reply!.Ok, reply.Error));
                    var state = await TunnelClient.Call(new PipeRequest { Op = "state" });
                    // After each refusal the service still reports the tunnel up on its original
                    // endpoint.
                    Assert.Equal(("up", "127.0.0.1:51820"), (state!.State, state.Endpoint));
                }
                Assert.Equal("Unknown request.", (await TunnelClient.Call(new PipeRequest { Op = "sideways" }))!.Error);

                // Another location re-enrols; a device removed on the server is enrolled anew.
                await c.ChooseServer("loop-plus-2", false);
                // Waits for both the connection and the stored enrolment to name the new location,
                // since the old tunnel can report on before the re-enrolment is saved.
                await Until(() => c.Conn == "on" && Store.LoadSecrets().EnrolledServer == "loop-plus-2");
                var second = Store.LoadSecrets().DeviceId;
                Assert.NotEqual(first, second);
                await c.DisconnectAsync();
                // Deleting the device on the stub makes the next connect find its enrolment gone;
                // the test then expects both a new device id and a new key pair.
                s.Devices.TryRemove(second!, out _);
                var oldKey = Store.LoadSecrets().PublicKey;
                await c.Toggle();
                await Until(() => c.Conn == "on");
                Assert.NotEqual(second, Store.LoadSecrets().DeviceId);
                Assert.NotEqual(oldKey, Store.LoadSecrets().PublicKey);

                await c.DisconnectAsync();
                Assert.Equal("down", (await TunnelClient.Call(new PipeRequest { Op = "state" }))!.State);
                // Disconnecting must remove every leak-guard rule, not only the DNS ones.
                Assert.DoesNotContain(Rules(), r => r.Contains("TelviRio leak guard"));

                var toasts = new List<string>();
                c.Toast += (m, _) => toasts.Add(m);
                c.OpenLog();
                // No toast is raised when opening the log.
                Assert.Empty(toasts);
            }
            finally { await c.RemoveApp(); }
            // RemoveApp in the finally block takes away both the service and the store folder,
            // even after a failed assertion.
            Assert.False(Installer.ServiceExists());
            Assert.False(Directory.Exists(Store.Dir));
    });

    /// <summary>A raw exchange with a proxy: the request, then everything it sends back.</summary>
    private static async Task<string> Exchange(int port, string request, string? then = null)
    {
        // Talks to the proxy over a raw TCP socket, so the test sees exactly the bytes it returns.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var st = tcp.GetStream();
        await st.WriteAsync(Encoding.ASCII.GetBytes(request));
        var buf = new byte[65536];
        var got = new StringBuilder();
        int n;
        // The whole exchange shares one 15-second limit.
        using var cts = new CancellationTokenSource(15000);
        if (then != null)
        {
            n = await st.ReadAsync(buf, cts.Token);
            got.Append(Encoding.ASCII.GetString(buf, 0, n));
            // With a follow-up, the first read is the reply to the opening request; anything but
            // 200 is returned at once. Passing an empty follow-up therefore returns just that
            // refusal.
            if (!got.ToString().StartsWith("HTTP/1.1 200")) return got.ToString();
            await st.WriteAsync(Encoding.ASCII.GetBytes(then));
        }
        while ((n = await st.ReadAsync(buf, cts.Token)) > 0) got.Append(Encoding.UTF8.GetString(buf, 0, n));
        return got.ToString();
    }

    [Fact]
    public void BrowserProxyRelaysConnectAndPlainHttpAndCountsTheBytes() => OnUi(async () =>
    {
            var s = await Get();
            var (c, email) = await SignedIn();
            await c.ChooseServer("loop-free", true);
            try
            {
                // The local proxy listens on the port kept in the settings.
                int port = Store.LoadPrefs().ProxyPort;
                var target = new Uri(s.Url).Authority;
                // A plain request through the proxy uses the absolute URL form and names the
                // target in Host.
                var plain = await Exchange(port, $"GET {s.ApiBase}/plans HTTP/1.1\r\nHost: {target}\r\nProxy-Authorization: Basic bm86bm8=\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200", plain);
                Assert.Contains("monthly", plain);
                var tunnelled = await Exchange(port, $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n\r\n",
                    $"GET /v1/vpn/servers HTTP/1.1\r\nHost: {target}\r\nConnection: close\r\n\r\n");
                Assert.Contains("loop-plus-2", tunnelled);
                // The stub counts the bytes it sends to the account, and these exceed the plain
                // reply by more than 100 because the tunnelled reply is counted too.
                Assert.True(s.Accounts[email].Down > plain.Length + 100);
                // The controller's received count catches up with the stub's count after a delay,
                // hence the wait.
                await Until(() => (long)Snap(c)["rx"]! >= s.Accounts[email].Down);
            }
            finally { await c.DisconnectAsync(); }

            // An upstream's refusal reaches the client as it was sent.
            using var stale = new LocalProxy("localhost", (await Get()).ProxyPort, "nobody", "nothing");
            stale.Start();
            Assert.StartsWith("HTTP/1.1 407 Proxy Authentication Required", await Exchange(stale.Port, "CONNECT example.org:443 HTTP/1.1\r\n\r\n", ""));
    });

    [Fact]
    public void LeakGuardRangesLeaveHolesAndNothingAtTheEnds()
    {
        Assert.Equal("0.0.0.0-10.66.0.0,10.66.0.2-126.255.255.255,128.0.0.0-255.255.255.255",
            LeakGuard.RangesV4Except([IPAddress.Parse("10.66.0.1"), IPAddress.Parse("fd00::1")]));
        Assert.Equal("0.0.0.0-126.255.255.255", LeakGuard.RangesV4Except([IPAddress.Parse("255.255.255.255"), IPAddress.Parse("128.0.0.0")])
            .Replace(",128.0.0.1-255.255.255.254", ""));
        // The IPv6 ranges start at ::2 and skip fe80:: through febf:: and everything from ff00::.
        // They leave a hole at fd00::1 and ignore the IPv4 address.
        Assert.Equal("::2-fd00::,fd00::2-fe7f:ffff:ffff:ffff:ffff:ffff:ffff:ffff,fec0::-feff:ffff:ffff:ffff:ffff:ffff:ffff:ffff",
            LeakGuard.RangesV6Except([IPAddress.Parse("fd00::1"), IPAddress.Parse("10.66.0.1")]));
    }

    [Fact]
    public void LeakGuardAppliesTheRuleSetAndTakesItDownWhenARuleFails()
    {
        var log = new List<string>();
        Directory.CreateDirectory(Stubs);
        try
        {
            // Five rules, one of them an IPv6 block with protocol any.
            Assert.True(LeakGuard.Apply([IPAddress.Parse("10.66.0.1")], true, false, log.Add));
            Assert.Equal(5, Rules().Length);
            Assert.Single(Rules(), r => r.StartsWith("name=TelviRio leak guard (IPv6) ") && r.Contains("protocol=any"));
            Assert.True(LeakGuard.Active);
            // Applying again with the third argument true replaces the set: the IPv6 block is gone
            // and all four remaining rules are DNS rules on port 53.
            Assert.True(LeakGuard.Apply([IPAddress.Parse("10.66.0.1")], true, true, log.Add));
            Assert.Equal(4, Rules().Length);
            Assert.All(Rules(), r => Assert.Contains("remoteport=53", r));
            // Two of the four carry the IPv4 ranges computed as in the test above.
            Assert.Equal(2, Rules().Count(r => r.Contains("remoteip=0.0.0.0-10.66.0.0,")));
            // An empty address list with both flags false returns false and leaves no rules.
            Assert.False(LeakGuard.Apply([], false, false, log.Add));
            Assert.Empty(Rules());

            // netsh can't keep the rules: nothing is left half applied.
            File.Delete(Stubs + "firewall.rules");
            // A folder where the rules file should be makes every rule write fail.
            Directory.CreateDirectory(Stubs + "firewall.rules");
            Assert.False(LeakGuard.Apply([], true, false, log.Add));
            Assert.False(LeakGuard.Active);
            // The failure is logged with INCOMPLETE and the guard ends inactive rather than partly
            // applied.
            Assert.Contains(log, l => l.Contains("INCOMPLETE"));
        }
        finally { Directory.Delete(Stubs + "firewall.rules", false); LeakGuard.Remove(log.Add); }
    }

    [Fact]
    public void CidrAndSockaddr()
    {
        Assert.Equal((IPAddress.Parse("10.8.0.0"), 24), IpHelper.ParseCidr("10.8.0.1/24", true));
        Assert.Equal((IPAddress.Parse("10.8.0.1"), 24), IpHelper.ParseCidr(" 10.8.0.1/24 ", false));
        // Masking at prefix 9 keeps only the top nine bits, so fd7f::1 becomes fd00::.
        Assert.Equal((IPAddress.Parse("fd00::"), 9), IpHelper.ParseCidr("fd7f::1/9", true));
        // A bare address gets the full prefix length, 128 for IPv6.
        Assert.Equal((IPAddress.Parse("::1"), 128), IpHelper.ParseCidr("::1", true));
        foreach (var bad in new[] { "10.0.0.1/33", "::/129", "10.0.0.1/-1", "10.0.0.0/8/8", "ten/8" })
            Assert.Throws<FormatException>(() => IpHelper.ParseCidr(bad, true));

        var d = new byte[28];
        // The buffer is prefilled so the expected bytes show every byte each call overwrites,
        // padding included.
        d.AsSpan().Fill(0xEE);
        IpHelper.WriteSockaddr(d, IPAddress.Parse("10.1.2.3"), 51820);
        Assert.Equal("02-00-CA-6C-0A-01-02-03" + string.Concat(Enumerable.Repeat("-00", 20)), BitConverter.ToString(d));
        // The scope id after % is written too, so the IPv6 form fills all 28 bytes.
        IpHelper.WriteSockaddr(d, IPAddress.Parse("fe80::1%7"), 443);
        Assert.Equal("17-00-01-BB-00-00-00-00-FE-80-00-00-00-00-00-00-00-00-00-00-00-00-00-01-07-00-00-00", BitConverter.ToString(d));
    }
}
