using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;

namespace TelviRio;

/// <summary>
/// The elevated half of the app: `--install SID` puts the tunnel service in
/// place for that user, `--uninstall` takes TelviRio off the PC. The app
/// itself only checks on the service and asks for elevation.
/// </summary>
internal static class Installer
{
    internal const string ServiceName = "TelviRio";

    /// <summary>The app's own executable, beside its libraries.</summary>
    internal static string ExePath => Path.Combine(AppContext.BaseDirectory, "TelviRio.exe");

    internal static bool ServiceExists()
    {
        try { using var sc = new ServiceController(ServiceName); _ = sc.Status; return true; }
        catch { return false; }
    }

    internal static bool TryStartService()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status != ServiceControllerStatus.Running) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Runs this exe again with the given arguments behind the
    /// elevation prompt; its exit code, 1223 when the prompt is refused.</summary>
    internal static async Task<int> RunElevated(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ExePath, args) { UseShellExecute = true, Verb = "runas" })!;
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return 1223; }
        catch (Exception e) { TunnelService.Log("elevation failed: " + e.Message); return 1; }
    }

    /// <summary>The `--install` / `--uninstall` role; the process exit code.</summary>
    internal static int Run(string[] args)
    {
        try
        {
            if (args[0] == "--install")
            {
                // Only a real SID is written; anything else throws before the service is touched.
                var owner = new SecurityIdentifier(args.Length > 1 ? args[1] : "");
                // Secured first, so owner.sid is written into a real folder and takes its rules.
                TunnelService.SecureDataDir();
                File.WriteAllText(TunnelService.OwnerFile, owner.Value);
                RemoveService();
                Sc("create", ServiceName, "binPath=", $"\"{ExePath}\" --service", "type=", "own",
                   "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "TelviRio");
                if (!TryStartService()) throw new InvalidOperationException("the service didn't start");
                TunnelService.Log("installed the service for " + owner.Value);
            }
            else
            {
                RemoveService();
                Store.SetStartWithWindows(false);
                if (Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, recursive: true);
                TunnelService.Log("uninstalled");
            }
            return 0;
        }
        catch (Exception e)
        {
            TunnelService.Log(args[0] + " failed: " + e.Message);
            return 2;
        }
    }

    private static void RemoveService()
    {
        if (!ServiceExists()) return;
        using (var sc = new ServiceController(ServiceName))
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        Sc("delete", ServiceName);
    }

    private static void Sc(params string[] args)
    {
        var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var a in args) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        var outp = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"sc {args[0]} failed ({p.ExitCode}): {outp}");
    }
}
