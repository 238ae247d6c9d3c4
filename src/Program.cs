using System.ServiceProcess;
using System.Windows.Forms;

namespace TelviRio;

/// <summary>
/// One executable, three roles: the desktop app; `--service`, the tunnel
/// service the Service Control Manager runs; and `--install SID` /
/// `--uninstall`, the elevated installer.
/// </summary>
internal static class Program
{
    internal const string Version = "1.0.0";

    [STAThread]
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "--service":
                ServiceBase.Run(new TunnelService());
                return 0;
            case "--install":
            case "--uninstall":
                return Installer.Run(args);
        }

        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A crash must not leave Windows' proxy setting pointing at a proxy that died with us.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        var controller = new Controller();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => controller.EmergencyRestore();
        Application.Run(new MainForm(controller));
        return 0;
    }
}
