using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelviRio;

/// <summary>The service's pipe, from the outside: one request line out,
/// one reply line back, nobody reading in between.</summary>
internal static class TunnelClient
{
    internal const string PipeName = "TelviRio-tunnel";
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The pipe is owned by whatever runs as LocalSystem; a same-user
    /// process could impersonate that name, and receiving from one is worse
    /// than not connecting, so the other end has to be the service itself.</summary>
    private const bool SkipServerCheck = false;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machine, string? db, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        IntPtr svc, int level, byte[] buf, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr h);

    /// <summary>PID of our own service process, through the SCM; 0 when it
    /// can't be found.</summary>
    private static uint ServicePid()
    {
        var scm = OpenSCManager(null, null, 0x0001 /*SC_MANAGER_CONNECT*/);
        var svc = IntPtr.Zero;
        try
        {
            // A failed open still reaches the finally block, which closes only the handles that
            // are non-zero.
            if (scm == IntPtr.Zero) return 0;
            svc = OpenService(scm, Installer.ServiceName, 0x0004 /*SERVICE_QUERY_STATUS*/);
            if (svc == IntPtr.Zero) return 0;
            // SERVICE_STATUS_PROCESS is nine 32-bit fields, 36 bytes; dwProcessId is the eighth,
            // at offset 28.
            var b = new byte[36];          // SERVICE_STATUS_PROCESS
            return QueryServiceStatusEx(svc, 0 /*SC_STATUS_PROCESS_INFO*/, b, b.Length, out _)
                   ? BitConverter.ToUInt32(b, 28) /*dwProcessId*/ : 0u;
        }
        finally
        {
            if (svc != IntPtr.Zero) CloseServiceHandle(svc);
            if (scm != IntPtr.Zero) CloseServiceHandle(scm);
        }
    }

    /// <summary>One request, one reply; null when the other end isn't the
    /// service or anything along the way fails.</summary>
    internal static async Task<PipeReply?> Call(PipeRequest req, int timeoutMs = 20000)
    {
        try
        {
            using var cli = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            // One deadline covers connect, write and read; the connect itself also gives up after
            // 1.5 seconds.
            using var cts = new CancellationTokenSource(timeoutMs);
            await cli.ConnectAsync(1500, cts.Token);
            // A stray bind in the interactive session would answer exactly
            // like the real one, so make the service prove it's the service.
            var spid = ServicePid();
            // The server's PID must equal the PID the SCM reports for the service; a zero from
            // ServicePid means no match is possible, so the call gives up rather than talk to an
            // unverified end.
            if (spid == 0 || !GetNamedPipeServerProcessId(cli.SafePipeHandle.DangerousGetHandle(), out var cpid) || cpid != spid)
                return null;
            // leaveOpen keeps the writer's dispose from closing the pipe that the read below still
            // needs.
            using var w = new StreamWriter(cli, leaveOpen: true) { AutoFlush = true };
            await w.WriteLineAsync(JsonSerializer.Serialize(req, Json));
            // The reply is read only after the server check, so nothing from an unverified process
            // is ever parsed.
            var line = await PipeLine.ReadAsync(cli, cts.Token);
            // An empty or missing line counts as no reply; any exception, timeouts included, also
            // ends as null.
            return string.IsNullOrEmpty(line) ? null : JsonSerializer.Deserialize<PipeReply>(line, Json);
        }
        catch { return null; }
    }
}
