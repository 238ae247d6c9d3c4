namespace TelviRio;

using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

// Who owns the process on the other end of an accepted loopback socket.
// The local proxy forwards as the credential owner and has no authentication
// of its own, so the only thing standing between another local user and the
// tunnel is being refused here.
internal static class PeerOwner
{
    // MIB_TCPROW_OWNER_PID — state, then local addr/port, then remote
    // addr/port, then the owning pid. Addresses and ports in network order.
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size,
        bool sort, int family, int tableClass, uint reserved);
    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION, 0x1000, is enough to open a token and works for more
    /// processes than full query access.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint proc, uint access, out nint token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    // AF_INET=2, TCP_TABLE_OWNER_PID_ALL=5,
    // PROCESS_QUERY_LIMITED_INFORMATION=0x1000, TOKEN_QUERY=8.
    internal static int PidOfPeer(TcpClient client)
    {
        // A non-IP endpoint can't be looked up, so 0 is returned, which the caller treats as a
        // refusal.
        if (client.Client.RemoteEndPoint is not IPEndPoint ep) return 0;
        int size = 0;
        // The first call only reports the needed buffer size.
        GetExtendedTcpTable(0, ref size, false, 2, 5, 0);
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            // A nonzero result, such as the table growing between the calls, gives 0 and so a
            // refusal.
            if (GetExtendedTcpTable(buf, ref size, false, 2, 5, 0) != 0)
                return 0;
            int count = Marshal.ReadInt32(buf);
            for (int i = 0; i < count; i++)
            {
                // Each row is 24 bytes after the 4-byte count: state, local addr, local port,
                // remote addr, remote port, then pid at 20.
                nint row = buf + 4 + i * 24;
                uint local = (uint)Marshal.ReadInt32(row, 4);
                // Only the low 16 bits of the port DWORD hold the port, in network order. For
                // example, bytes 1F 90 give 8080.
                ushort lport = (ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row, 8));
                // The client's remote endpoint is the peer's local one, so matching the row's
                // local side finds the peer's process.
                if (lport == ep.Port &&
                    local == BitConverter.ToUInt32(ep.Address.MapToIPv4().GetAddressBytes(), 0))
                    return Marshal.ReadInt32(row, 20);
            }
            return 0;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    internal static bool IsSameUser(TcpClient client)
    {
        try
        {
            int pid = PidOfPeer(client);
            if (pid <= 0) return false;
            // The process is its own peer when it connects to itself, and the check matches that
            // without opening a token.
            if (pid == Environment.ProcessId) return true;
            nint proc = OpenProcess(0x1000, false, pid);
            if (proc == 0) return false; // can't establish both are us: decline
            try
            {
                if (!OpenProcessToken(proc, 8, out nint token)) return false;
                try
                {
                    using var peer = new WindowsIdentity(token);
                    using var self = WindowsIdentity.GetCurrent();
                    // The peer is accepted only if its token SID equals this process's user SID,
                    // and a missing SID never matches.
                    return peer.User != null &&
                        peer.User.Equals(self.User);
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(proc); }
        }
        catch { return false; }
    }
}
