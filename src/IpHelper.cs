using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace TelviRio;

/// <summary>The IP stack from outside: an address, a route, and the DNS the
/// link should resolve through — each by its binary interface where it can be.</summary>
internal static class IpHelper
{
    private const int ERROR_OBJECT_ALREADY_EXISTS = 5010;

    /// <summary>An address into a 28-byte socket_address at d[0..), per the
    /// layout the header documents: family, port, then address bytes.</summary>
    internal static void WriteSockaddr(Span<byte> d, IPAddress ip, int port)
    {
        // The full 28 bytes are cleared first so an IPv4 address leaves no stale bytes after its 4
        // address bytes.
        d.Slice(0, 28).Clear();
        bool v6 = ip.AddressFamily == AddressFamily.InterNetworkV6;
        // Family 23 is AF_INET6 on Windows and 2 is AF_INET; the family is little-endian, while
        // the port is in network byte order.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(d, (ushort)(v6 ? 23 : 2));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(d[2..], (ushort)port);
        if (v6)
        {
            // IPv6 layout: four bytes of flow info at 4, the 16 address bytes at 8, and the scope
            // id at 24.
            ip.GetAddressBytes().CopyTo(d[8..]);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(d[24..], (uint)ip.ScopeId);
        }
        else ip.GetAddressBytes().CopyTo(d[4..]);
    }

    /// <summary>Write a region of the unmanaged row; the interface reads
    /// blittable structs at offsets the header lays out, so fields are
    /// copied by hand rather than declared.</summary>
    private static unsafe void WriteAt(IntPtr row, int off, Action<Span<byte>> fill, int len)
    {
        var tmp = new byte[len];
        // Bytes already in the region are copied out first, so a fill that writes only part of it
        // leaves the rest as it was.
        new Span<byte>((byte*)row + off, len).CopyTo(tmp);
        fill(tmp);
        tmp.AsSpan().CopyTo(new Span<byte>((byte*)row + off, len));
    }

    internal static void AddAddress(ulong luid, IPAddress ip, int prefix)
    {
        var row = Marshal.AllocHGlobal(80);
        try
        {
            // Initialize fills the defaults first; only the fields written below are overridden.
            InitializeUnicastIpAddressEntry(row);
            WriteAt(row, 0, d => WriteSockaddr(d, ip, 0), 28);
            Marshal.WriteInt64(row, 32, (long)luid);
            // 60 is the prefix length and 64 is the DAD state; 4 means preferred, so the address
            // is usable at once.
            Marshal.WriteByte(row, 60, (byte)prefix);
            Marshal.WriteInt32(row, 64, 4);
            var rc = CreateUnicastIpAddressEntry(row);
            // An existing entry counts as success, so calling again on a reconnect does no harm.
            if (rc != 0 && rc != ERROR_OBJECT_ALREADY_EXISTS)
                throw new Win32Error($"Couldn't set the tunnel address {ip}/{prefix}", rc);
        }
        finally { Marshal.FreeHGlobal(row); }
    }

    /// <summary>An on-link route: prefix/length on the adapter, no gateway.</summary>
    internal static void AddRoute(ulong luid, IPAddress dest, int prefix)
    {
        // MIB_IPFORWARD_ROW2, offsets as declared in netioapi.h (x64).
        var row = Marshal.AllocHGlobal(104);    // MIB_IPFORWARD_ROW2 on x64
        try
        {
            InitializeIpForwardEntry(row);
            Marshal.WriteInt64(row, 0, (long)luid);
            // DestinationPrefix begins at 12, after the 8-byte LUID and the 4-byte interface
            // index; its length byte follows at 40.
            WriteAt(row, 12, d => WriteSockaddr(d, dest, 0), 28);   // DestinationPrefix.Prefix
            Marshal.WriteByte(row, 40, (byte)prefix);
            // An unspecified next hop of the same family makes the route on-link.
            WriteAt(row, 44, d => WriteSockaddr(d,                  // NextHop, all-zero
                dest.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0), 28);
            Marshal.WriteInt32(row, 84, 0);                         // Metric, auto
            var rc = CreateIpForwardEntry2(row);
            if (rc != 0 && rc != ERROR_OBJECT_ALREADY_EXISTS)
                throw new Win32Error($"Couldn't add the route {dest}/{prefix}", rc);
        }
        finally { Marshal.FreeHGlobal(row); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DnsSettings
    {
        public uint Version;
        public ulong Flags;
        public IntPtr Domain;
        public IntPtr NameServer;
        public IntPtr SearchList;
        public uint RegistrationEnabled, RegisterAdapterName, EnableLLMNR, QueryAdapterName;
        public IntPtr ProfileNameServer;
    }

    internal static string Alias(ulong luid)
    {
        // 257 holds the longest interface alias plus its terminator.
        var sb = new StringBuilder(257);
        var rc = ConvertInterfaceLuidToAlias(ref luid, sb, sb.Capacity);
        return rc == 0 ? sb.ToString() : "";
    }

    /// <summary>Per-adapter IP settings: DNS, a route metric on both families,
    /// and the adapter's MTU. DNS goes through the binary interface where it
    /// exists; the metric, the MTU, and DNS where the call is missing or fails
    /// go through netsh, and are logged when they don't take.</summary>
    internal static void SetDnsAndMetric(ulong luid, IReadOnlyList<IPAddress> dns, int mtu, Action<string> log)
    {
        var alias = Alias(luid);
        // Windows takes DNS per address family.
        var dns4 = dns.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList();
        var dns6 = dns.Where(d => d.AddressFamily == AddressFamily.InterNetworkV6).Select(d => d.ToString()).ToList();
        bool viaApi = false;
        // The GUID is needed only for the API path; if it can't be obtained, DNS goes through
        // netsh.
        if (dns.Count > 0 && ConvertInterfaceLuidToGuid(ref luid, out var guid) == 0)
        {
            // Missing on some systems, which isn't an error — the command
            // below does the same job.
            try { viaApi = SetDns(guid, dns4, v6: false) && (dns6.Count == 0 || SetDns(guid, dns6, v6: true)); }
            catch (EntryPointNotFoundException) { viaApi = false; }
        }
        // Every netsh call below names the adapter by its alias, so without one none of them can
        // run.
        if (alias == "") { log("netsh skipped: no alias for the adapter"); return; }

        var calls = new List<string[]>
        {
            new[] { "interface","ipv4","set","interface", "interface="+alias, "metric=5", "store=active" },
            new[] { "interface","ipv6","set","interface", "interface="+alias, "metric=5", "store=active" },
        };
        // The MTU is set only between 1280, the IPv6 minimum, and 1500; any other value leaves the
        // adapter's MTU as it is.
        if (mtu is >= 1280 and <= 1500)
        {
            calls.Add(new[] { "interface", "ipv4", "set", "subinterface", alias, "mtu="+mtu, "store=active" });
            calls.Add(new[] { "interface", "ipv6", "set", "subinterface", alias, "mtu="+mtu, "store=active" });
        }
        // The first server replaces the list and the rest are appended by index, so for servers A
        // and B the calls are set A and then add B at index 2.
        if (!viaApi && dns.Count > 0)
            foreach (var (fam, servers) in new[] { ("ipv4", dns4), ("ipv6", dns6) })
                for (int i = 0; i < servers.Count; i++)
                    calls.Add(i == 0
                        ? new[] { "interface", fam, "set", "dnsservers", "name="+alias, "source=static", "address="+servers[i], "register=none", "validate=no" }
                        : new[] { "interface", fam, "add", "dnsservers", "name="+alias, "address="+servers[i], "index="+(i+1), "validate=no" });

        foreach (var a in calls)
        {
            // Logged on a failure or on any output beyond a bare acknowledgement.
            var (code, outp) = Netsh(a);
            // A bare "Ok." is three characters and is not logged; anything longer or a non-zero
            // code is.
            if (code != 0 || outp.Length > 3)
                log($"netsh {string.Join(' ', a.Skip(1).Take(3))} rc={code} {outp}");
        }
        log($"dns via {(dns.Count == 0 ? "none sent" : viaApi ? "SetInterfaceDnsSettings" : "netsh")}, metric 5, mtu {mtu}");
    }

    /// <summary>The one place a netsh spawn is written down. ArgumentList, not
    /// an Arguments string, which is how an interface name with a space in it
    /// survives.</summary>
    internal static (int code, string outp) Netsh(params string[] args)
    {
        var si = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(si)!;
        // stdout is read to the end before stderr; heavy stderr output could block the child until
        // stdout closes.
        var outp = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
        // After the 15-second wait, ExitCode throws if netsh is still running.
        p.WaitForExit(15000);
        return (p.ExitCode, outp.Replace("\r\n", " | "));
    }

    [DllImport("iphlpapi.dll")] private static extern void InitializeUnicastIpAddressEntry(IntPtr row);
    [DllImport("iphlpapi.dll")] private static extern int CreateUnicastIpAddressEntry(IntPtr row);
    [DllImport("iphlpapi.dll")] private static extern void InitializeIpForwardEntry(IntPtr row);
    [DllImport("iphlpapi.dll")] private static extern int CreateIpForwardEntry2(IntPtr row);
    [DllImport("iphlpapi.dll")] private static extern int ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern int ConvertInterfaceLuidToAlias(ref ulong luid, StringBuilder alias, IntPtr length);
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SetInterfaceDnsSettings(Guid iface, ref DnsSettings settings);

    private static bool SetDns(Guid guid, List<string> servers, bool v6)
    {
        var ptr = Marshal.StringToHGlobalUni(string.Join(",", servers));
        try
        {
            var s = new DnsSettings
            {
                Version = 1,
                Flags = 2 /*STATIC*/ | (v6 ? 1ul /*IPV6*/ : 0),
                NameServer = ptr,
            };
            return SetInterfaceDnsSettings(guid, ref s) == 0;
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    internal static (IPAddress Addr, int Len) ParseCidr(string s, bool network)
    {
        var p = (s ?? "").Trim().Split('/');
        if (!IPAddress.TryParse(p[0], out var ip)) throw new FormatException("Not an IP address: " + s);
        int max = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        // With no "/n", the prefix is a single host: 32 bits or 128 bits.
        int prefix = p.Length > 1 ? int.Parse(p[1]) : max;
        if (p.Length > 2 || prefix < 0 || prefix > max) throw new FormatException("Bad prefix: " + s);
        if (!network) return (ip, prefix);
        // A host-bits-set network (10.8.0.1/24) is what people type anyway.
        var b = ip.GetAddressBytes();
        for (int i = 0; i < b.Length; i++)
        {
            int take = Math.Clamp(prefix - i * 8, 0, 8);
            b[i] &= (byte)(0xFF << (8 - take));
        }
        return (new IPAddress(b), prefix);
    }
}
