using System.IO;
using System.Text;

namespace TelviRio;

/// <summary>What the app asks of the service over the pipe: "hello",
/// "state", "up" (with <see cref="Conf"/>) or "down".</summary>
internal sealed class PipeRequest
{
    public string Op { get; set; } = "";
    public TunnelConf? Conf { get; set; }
}

/// <summary>The service's answer to every request, whatever the op.</summary>
internal sealed class PipeReply
{
    public bool Ok { get; set; }
    public string State { get; set; } = "";
    public string Version { get; set; } = "";
    public string Error { get; set; } = "";
    public string Driver { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public bool LeakGuard { get; set; }
    public long Rx { get; set; }
    public long Tx { get; set; }
    public long Handshake { get; set; }
}

/// <summary>One tunnel as the server pushed it, keys in base64.</summary>
internal sealed class TunnelConf
{
    public string PrivateKey { get; set; } = "";
    public string PeerKey { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string[] Addresses { get; set; } = [];
    public string[] Dns { get; set; } = [];
    public string[] AllowedIps { get; set; } = [];
    public int Keepalive { get; set; }
    public int Mtu { get; set; }
}

internal static class PipeLine
{
    /// <summary>One line, read a byte at a time so nothing past its end is
    /// taken from the pipe; null when the stream ends before any byte.</summary>
    internal static async Task<string?> ReadAsync(Stream s, CancellationToken ct)
    {
        var buf = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, ct) == 0)
                return buf.Length == 0 ? null : Encoding.UTF8.GetString(buf.ToArray());
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(buf.ToArray()).TrimEnd('\r');
            buf.WriteByte(one[0]);
        }
    }
}
