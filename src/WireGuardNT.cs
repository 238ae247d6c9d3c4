using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TelviRio;

/// <summary>An exception whose text carries the Windows error behind it.</summary>
internal sealed class Win32Error(string message, int code)
    : Exception($"{message}: {new Win32Exception(code).Message} (error {code})")
{
    internal int Code { get; } = code;
}

/// <summary>
/// wireguard.dll, WireGuard's driver library, loaded from the app's own
/// folder. The configuration goes down as the flat blob the library
/// documents: the interface, then each peer followed by its allowed IPs.
/// </summary>
internal static unsafe class WireGuardNT
{
    internal sealed record Allowed(IPAddress Addr, int Len);

    private static nint _lib;
    private static Action<string>? _log;

    private static delegate* unmanaged<char*, char*, Guid*, nint> _create;
    private static delegate* unmanaged<char*, nint> _open;
    private static delegate* unmanaged<nint, void> _close;
    private static delegate* unmanaged<nint, ulong*, void> _luid;
    private static delegate* unmanaged<uint> _driverVersion;
    private static delegate* unmanaged<nint, byte*, uint, int> _setConfig;
    private static delegate* unmanaged<nint, byte*, uint*, int> _getConfig;
    private static delegate* unmanaged<nint, int, int> _setState;
    private static delegate* unmanaged<delegate* unmanaged<int, ulong, char*, void>, void> _setLogger;

    // WIREGUARD_INTERFACE is 80 bytes, WIREGUARD_PEER 136, WIREGUARD_ALLOWED_IP 24.
    private const int InterfaceSize = 80, PeerSize = 136, AllowedSize = 24;

    internal static void Load(Action<string> log)
    {
        _log = log;
        if (_lib != 0) return;
        var lib = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "wireguard.dll"));
        nint F(string name) => NativeLibrary.GetExport(lib, name);
        _create = (delegate* unmanaged<char*, char*, Guid*, nint>)F("WireGuardCreateAdapter");
        _open = (delegate* unmanaged<char*, nint>)F("WireGuardOpenAdapter");
        _close = (delegate* unmanaged<nint, void>)F("WireGuardCloseAdapter");
        _luid = (delegate* unmanaged<nint, ulong*, void>)F("WireGuardGetAdapterLUID");
        _driverVersion = (delegate* unmanaged<uint>)F("WireGuardGetRunningDriverVersion");
        _setConfig = (delegate* unmanaged<nint, byte*, uint, int>)F("WireGuardSetConfiguration");
        _getConfig = (delegate* unmanaged<nint, byte*, uint*, int>)F("WireGuardGetConfiguration");
        _setState = (delegate* unmanaged<nint, int, int>)F("WireGuardSetAdapterState");
        _setLogger = (delegate* unmanaged<delegate* unmanaged<int, ulong, char*, void>, void>)F("WireGuardSetLogger");
        _setLogger(&Logger);
        _lib = lib;
    }

    [UnmanagedCallersOnly]
    private static void Logger(int level, ulong timestamp, char* message) =>
        _log?.Invoke("wireguard: " + new string(message));

    private static void Need() { if (_lib == 0) throw new InvalidOperationException("wireguard.dll isn't loaded."); }

    /// <summary>"major.minor" of the running driver; "" when none is loaded.</summary>
    internal static string DriverVersion()
    {
        Need();
        var v = _driverVersion();
        return v == 0 ? "" : $"{v >> 16}.{v & 0xFFFF}";
    }

    internal static nint Open(string name)
    {
        Need();
        fixed (char* n = name) return _open(n);
    }

    internal static void Close(nint adapter) { Need(); _close(adapter); }

    internal static nint Create(string name, Guid guid)
    {
        Need();
        nint a;
        fixed (char* n = name, t = "TelviRio") a = _create(n, t, &guid);
        if (a == 0) throw new Win32Error("Couldn't create the tunnel adapter", Marshal.GetLastSystemError());
        return a;
    }

    internal static ulong Luid(nint adapter)
    {
        ulong luid;
        _luid(adapter, &luid);
        return luid;
    }

    internal static void SetUp(nint adapter, bool up)
    {
        if (_setState(adapter, up ? 1 : 0) == 0)
            throw new Win32Error("Couldn't set the adapter " + (up ? "up" : "down"), Marshal.GetLastSystemError());
    }

    /// <summary>The interface's private key and its one peer, replacing whatever was set before.</summary>
    internal static void Configure(nint adapter, byte[] key, byte[] peerKey, IPEndPoint endpoint, int keepalive, List<Allowed> allowed)
    {
        var blob = new byte[InterfaceSize + PeerSize + AllowedSize * allowed.Count];
        var d = blob.AsSpan();
        // Interface: flags (HAS_PRIVATE_KEY | REPLACE_PEERS), listen port, private key, public key, peer count.
        BitConverter.TryWriteBytes(d, 2u | 8u);
        key.CopyTo(d[6..]);
        BitConverter.TryWriteBytes(d[72..], 1u);
        // Peer: flags (HAS_PUBLIC_KEY | HAS_PERSISTENT_KEEPALIVE | HAS_ENDPOINT | REPLACE_ALLOWED_IPS),
        // public key at 8, keepalive at 72, endpoint at 76, allowed IP count at 128.
        var p = d[InterfaceSize..];
        BitConverter.TryWriteBytes(p, 1u | 4u | 8u | 32u);
        peerKey.CopyTo(p[8..]);
        BitConverter.TryWriteBytes(p[72..], (ushort)keepalive);
        IpHelper.WriteSockaddr(p[76..], endpoint.Address, endpoint.Port);
        BitConverter.TryWriteBytes(p[128..], (uint)allowed.Count);
        for (int i = 0; i < allowed.Count; i++)
        {
            // Allowed IP: address (16 bytes), family at 16, prefix length at 18.
            var a = p[(PeerSize + i * AllowedSize)..];
            allowed[i].Addr.GetAddressBytes().CopyTo(a);
            BitConverter.TryWriteBytes(a[16..], (ushort)(allowed[i].Addr.AddressFamily == AddressFamily.InterNetworkV6 ? 23 : 2));
            a[18] = (byte)allowed[i].Len;
        }
        try
        {
            fixed (byte* b = blob)
                if (_setConfig(adapter, b, (uint)blob.Length) == 0)
                    throw new Win32Error("Couldn't configure the tunnel", Marshal.GetLastSystemError());
        }
        finally { Array.Clear(blob); }
    }

    /// <summary>The first peer's byte counters and last handshake (FILETIME, 0 for none).</summary>
    internal static (long rx, long tx, long handshake) Stats(nint adapter)
    {
        uint size = 4096;
        var buf = new byte[size];
        fixed (byte* b = buf)
        {
            if (_getConfig(adapter, b, &size) == 0) return (0, 0, 0);
            if (BitConverter.ToUInt32(buf, 72) == 0) return (0, 0, 0);
            // Peer: TxBytes at 104, RxBytes at 112, LastHandshake at 120.
            return (BitConverter.ToInt64(buf, InterfaceSize + 112), BitConverter.ToInt64(buf, InterfaceSize + 104),
                    BitConverter.ToInt64(buf, InterfaceSize + 120));
        }
    }
}
