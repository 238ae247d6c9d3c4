/*
 * Reads and writes the WinINet per-connection proxy settings for the default connection by
 * building the unmanaged option list by hand. Read copies the flags, server, bypass list and
 * auto-config URL into a Saved snapshot. Write sets all four options together and then asks
 * WinINet to reload them. A caller takes a snapshot with Read before Point, so that Restore can
 * later write the earlier settings back.
 */
namespace TelviRio;

using System.Runtime.InteropServices;

// WinINet system proxy via the per-connection option API. The registry
// values under Internet Settings change nothing for running browsers;
// InternetSetOption with INTERNET_OPTION_PER_CONNECTION_OPTION plus a
// settings-changed refresh is the supported way. Direct (non-WinINet)
// callers are untouched — that is the split-tunnel boundary. Windows/.NET
// only: this app ships for Windows alone.

internal static class SystemProxy
{
    private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;
    /// <summary>
    /// Option ids; each option slot in the buffers below is 16 bytes, the id first and the value at
    /// offset 8.
    /// </summary>
    private const int PER_CONN_FLAGS = 1, PER_CONN_PROXY_SERVER = 2, PER_CONN_PROXY_BYPASS = 3, PER_CONN_AUTOCONFIG_URL = 4;
    private const int PROXY_TYPE_DIRECT = 0x1, PROXY_TYPE_PROXY = 0x2;

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool InternetSetOption(nint h, int option, nint buf, int len);
    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool InternetQueryOption(nint h, int option, nint buf, ref int len);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint h);

    // INTERNET_PER_CONN_OPTION_LIST { DWORD dwSize; LPTSTR pszConnection;
    // DWORD dwOptionCount; DWORD dwOptionError; PER_CONN_OPTION* pOptions; }
    // On x64: option { DWORD dwOption; [4 pad] union value (8 bytes) } = 16 bytes.
    // List is 0x00..0x1F.
    private static nint List(nint opts, int count)
    {
        var p = Marshal.AllocHGlobal(32);
        // Zeroing the whole block leaves dwOptionError and the padding at 0 before the fields are
        // set.
        for (int i = 0; i < 32; i++) Marshal.WriteByte(p, i, 0);
        Marshal.WriteInt32(p, 0x00, 32); // list dwSize
        Marshal.WriteIntPtr(p, 0x08, nint.Zero); // pszConnection
        Marshal.WriteInt32(p, 0x10, count);
        Marshal.WriteIntPtr(p, 0x18, opts);
        return p;
    }

    internal static Saved Read()
    {
        // Four 16-byte slots; for example, the bypass option (slot 2) has its id at 32 and its
        // value at 40.
        var opts = Marshal.AllocHGlobal(64);
        string Str(int i)
        {
            var p = Marshal.ReadIntPtr(opts, i * 16 + 8);
            // An option with no string leaves its pointer zero, which maps to "".
            if (p == nint.Zero) return "";
            var s = Marshal.PtrToStringUni(p) ?? "";
            // The string was allocated by WinINet, so it is freed once it has been copied.
            GlobalFree(p); return s;
        }
        int[] req = [PER_CONN_FLAGS, PER_CONN_PROXY_SERVER, PER_CONN_PROXY_BYPASS, PER_CONN_AUTOCONFIG_URL];
        for (int i = 0; i < 4; i++)
        {
            Marshal.WriteInt32(opts, i * 16, req[i]);
            // The value is cleared first so that a pointer WinINet leaves unset reads as zero.
            Marshal.WriteInt64(opts, i * 16 + 8, 0);
        }
        var l = List(opts, 4);
        try
        {
            int size = 32;
            if (!InternetQueryOption(0, INTERNET_OPTION_PER_CONNECTION_OPTION, l, ref size))
                return new Saved { Flags = PROXY_TYPE_DIRECT };
            return new Saved
            {
                Flags = Marshal.ReadInt32(opts, 8),
                Server = Str(1), Bypass = Str(2), AutoConfigUrl = Str(3),
            };
        }
        finally { Marshal.FreeHGlobal(l); Marshal.FreeHGlobal(opts); }
    }

    private static bool Write(int flags, string server, string bypass, string autoConfig)
    {
        // A null becomes "", so every option gets a real, empty-string pointer.
        var strs = new[] { server, bypass, autoConfig }
            .Select(s => Marshal.StringToHGlobalUni(s ?? "")).ToArray();
        var opts = Marshal.AllocHGlobal(64);
        Marshal.WriteInt32(opts, 0, PER_CONN_FLAGS);
        // The flags are written as 64 bits, which also clears the upper half of the union.
        Marshal.WriteInt64(opts, 8, flags);
        Marshal.WriteInt32(opts, 16, PER_CONN_PROXY_SERVER);
        Marshal.WriteIntPtr(opts, 24, strs[0]);
        Marshal.WriteInt32(opts, 32, PER_CONN_PROXY_BYPASS);
        Marshal.WriteIntPtr(opts, 40, strs[1]);
        Marshal.WriteInt32(opts, 48, PER_CONN_AUTOCONFIG_URL);
        Marshal.WriteIntPtr(opts, 56, strs[2]);
        var l = List(opts, 4);
        try
        {
            bool ok = InternetSetOption(0, INTERNET_OPTION_PER_CONNECTION_OPTION, l, 32);
            // These two calls make WinINet reload the settings; their results are ignored, so the
            // return value reports only the set call.
            InternetSetOption(0, INTERNET_OPTION_SETTINGS_CHANGED, 0, 0);
            InternetSetOption(0, INTERNET_OPTION_REFRESH, 0, 0);
            return ok;
        }
        finally
        {
            Marshal.FreeHGlobal(l); Marshal.FreeHGlobal(opts);
            // The strings are freed in finally, even if the set call throws.
            foreach (var p in strs) Marshal.FreeHGlobal(p);
        }
    }

    // Local names, loopback and the given host bypass the proxy.
    internal static bool Point(int port, string directHost)
        => Write(PROXY_TYPE_DIRECT | PROXY_TYPE_PROXY, $"127.0.0.1:{port}",
            $"<local>;localhost;127.0.0.1;{directHost}", "");

    /// <summary>
    /// A null snapshot restores direct access with all strings empty.
    /// </summary>
    internal static bool Restore(Saved? s)
        => Write(s?.Flags ?? PROXY_TYPE_DIRECT, s?.Server ?? "", s?.Bypass ?? "",
            s?.AutoConfigUrl ?? "");

    internal static bool PointsAtLoopback(out string server)
    {
        var s = Read();
        server = s.Server;
        return (s.Flags & PROXY_TYPE_PROXY) != 0 && s.Server.StartsWith("127.0.0.1:", StringComparison.Ordinal);
    }

    internal sealed class Saved
    {
        // Snapshot + restore keeps a pre-existing proxy intact.
        public int Flags { get; set; } = PROXY_TYPE_DIRECT;
        public string Server { get; set; } = "";
        public string Bypass { get; set; } = "";
        public string AutoConfigUrl { get; set; } = "";
    }
}
