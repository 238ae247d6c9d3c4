using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace TelviRio;

/// <summary>
/// Closes the DNS leak a full tunnel doesn't close on its own: while a full
/// tunnel is up, outbound traffic to port 53 is blocked by firewall rules for
/// every address except loopback and the resolvers the tunnel handed out.
/// When the session has no IPv6 address, IPv6 is blocked outright as well.
/// Split tunnel leaves DNS to the adapters and gets no rules.
/// </summary>
internal static class LeakGuard
{
    /// <summary>Rule names; `netsh advfirewall firewall delete rule name=`
    /// keys on them.</summary>
    private const string RuleDnsUdp = "TelviRio leak guard (DNS/UDP)";
    private const string RuleDnsTcp = "TelviRio leak guard (DNS/TCP)";
    private const string RuleV6 = "TelviRio leak guard (IPv6)";

    internal static bool Active { get; private set; }

    /// <summary>Every IPv4 address except loopback and the given resolvers,
    /// as ranges for one `remoteip=` clause. The firewall applies every
    /// matching block rule, so the allowed addresses are left out of the
    /// blocked ranges rather than allowed by a rule of their own.</summary>
    internal static string RangesV4Except(IEnumerable<IPAddress> keep)
    {
        var holes = new List<(BigInteger lo, BigInteger hi)>
        {
            (ToInt(IPAddress.Parse("127.0.0.0")), ToInt(IPAddress.Parse("127.255.255.255"))),
        };
        foreach (var d in keep)
        {
            if (d.AddressFamily != AddressFamily.InterNetwork) continue;
            var i = ToInt(d);
            holes.Add((i, i));
        }
        return Complement(holes, BigInteger.Zero, (BigInteger.One << 32) - 1, 4);
    }

    /// <summary>v6 side: every address except the given v6 resolvers, the
    /// unspecified and loopback addresses, link-local space (fe80::/10) and
    /// multicast (ff00::/8).</summary>
    internal static string RangesV6Except(IEnumerable<IPAddress> keep)
    {
        var holes = new List<(BigInteger lo, BigInteger hi)>
        {
            (BigInteger.Zero, BigInteger.One),                                          // ::/127: unspecified + loopback
            (ToInt(IPAddress.Parse("fe80::")), ToInt(IPAddress.Parse("febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff"))),
            (ToInt(IPAddress.Parse("ff00::")), ToInt(IPAddress.Parse("ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff"))),
        };
        foreach (var d in keep)
        {
            if (d.AddressFamily != AddressFamily.InterNetworkV6) continue;
            var i = ToInt(d);
            holes.Add((i, i));
        }
        return Complement(holes, BigInteger.Zero, (BigInteger.One << 128) - 1, 16);
    }

    /// <summary>The complement of the given holes within [min, max], as a
    /// comma-separated list of `start-end` ranges for one `remoteip=` clause.
    /// <paramref name="bytes"/> is IPv4's 4 or IPv6's 16.</summary>
    private static string Complement(List<(BigInteger lo, BigInteger hi)> holes, BigInteger min, BigInteger max, int bytes)
    {
        // Holes must be sorted by start for the single pass; overlaps and duplicates are absorbed
        // because the cursor only moves forward.
        holes.Sort((a, b) => a.lo.CompareTo(b.lo));
        var parts = new List<string>();
        var at = min;
        foreach (var (lo, hi) in holes)
        {
            // Only the gap before a hole's start is emitted; a hole that starts at or below the
            // cursor emits nothing.
            if (lo > at) parts.Add(Fmt(at, bytes) + "-" + Fmt(lo - 1, bytes));
            if (hi + 1 > at) at = hi + 1;
        }
        // If the last hole reaches max, the cursor passes max and no trailing range is added.
        if (at <= max) parts.Add(Fmt(at, bytes) + "-" + Fmt(max, bytes));
        return string.Join(",", parts);
    }

    private static BigInteger ToInt(IPAddress ip) => new BigInteger(ip.GetAddressBytes(), isUnsigned: true, isBigEndian: true);
    private static string Fmt(BigInteger n, int bytes)
    {
        var b = n.ToByteArray(isUnsigned: true, isBigEndian: true);
        var padded = new byte[bytes];
        // ToByteArray drops leading zero bytes, so the value is right-aligned into the full
        // address width; zero still gives one byte.
        Array.Copy(b, 0, padded, bytes - b.Length, b.Length);
        return new IPAddress(padded).ToString();
    }

    /// <summary>Installs the rules for a full tunnel; any left from before are
    /// removed first. DNS in both families goes to the tunnel's resolvers only.
    /// `hasV6Address` is whether the session assigned an IPv6 address — when it
    /// did, other IPv6 traffic is left alone; when it didn't, all IPv6 is blocked.</summary>
    internal static bool Apply(IReadOnlyList<IPAddress> dns, bool fullTunnel, bool hasV6Address, Action<string> log)
    {
        // Stale rules from an earlier run would otherwise keep blocking DNS, even in split tunnel
        // mode.
        Remove(log);     // a rule left over from a previous boot of the service must not survive this one either
        if (!fullTunnel) { log("leak guard: split tunnel, not applied"); return false; }

        bool ok = true;
        var v4blocked = RangesV4Except(dns);
        // This is a blocked range as well; only the listed holes stay reachable.
        var v6blocked = RangesV6Except(dns);
        foreach (var (proto, ruleName) in new[] { ("UDP", RuleDnsUdp), ("TCP", RuleDnsTcp) })
        {
            // Both rules share one name, so a single delete by name removes both families.
            ok &= Add(ruleName, log, "dir=out", "action=block", "protocol=" + proto, "remoteport=53", "remoteip=" + v4blocked);
            ok &= Add(ruleName, log, "dir=out", "action=block", "protocol=" + proto, "remoteport=53", "remoteip=" + v6blocked);
        }
        // With no v6 address, all IPv6 traffic is blocked; otherwise it could leave outside the
        // tunnel.
        if (!hasV6Address)
            ok &= Add(RuleV6, log, "dir=out", "action=block", "protocol=any", "remoteip=" + v6blocked);
        Active = ok;
        log("leak guard: " + (ok ? "active (DNS to tunnel resolvers only" + (hasV6Address ? ")" : ", IPv6 blocked)")
                                 : "INCOMPLETE — see the netsh lines above"));
        // A partial rule set is taken down rather than left half-applied, and Active stays false.
        if (!ok) Remove(log);
        return ok;
    }

    private static bool Add(string name, Action<string> log, params string[] spec)
    {
        var a = new List<string> { "advfirewall", "firewall", "add", "rule", "name=" + name, "enable=yes", "profile=any" };
        a.AddRange(spec);
        var (c, o) = IpHelper.Netsh(a.ToArray());
        // netsh can exit 0 without adding a rule, so the reply must also contain "Ok".
        bool ok = c == 0 && o.Contains("Ok", StringComparison.OrdinalIgnoreCase);
        if (!ok) log($"netsh add rule {name} rc={c} {o}");
        return ok;
    }

    /// <summary>Idempotent — a rule that isn't there is not an error.</summary>
    internal static void Remove(Action<string> log)
    {
        foreach (var n in new[] { RuleDnsUdp, RuleDnsTcp, RuleV6 })
        {
            var (c, o) = IpHelper.Netsh("advfirewall", "firewall", "delete", "rule", "name="+n);
            // The delete runs for each name whether the rule exists or not; a missing rule is not
            // logged.
            if (c != 0 && !o.Contains("No rules match", StringComparison.OrdinalIgnoreCase)) log($"netsh delete rule {n} rc={c} {o}");
        }
        if (Active) log("leak guard: removed");
        Active = false;
    }
}
