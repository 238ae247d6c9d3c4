/*
 * Tests the desktop app end to end, one role per test: the window showing the controller's state,
 * settings kept across controllers, installing and removing the service, and key derivation.
 * Window tests go through OnUiThread, which builds a MainForm on a fresh Controller on the shared
 * UI-thread runner from Stub and hands the form to a check and then an action. Tests in the
 * assembly run one at a time, since they share the settings store, the installed service and the
 * stub backend.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRio.Tests;

/// <summary>The app's roles as Program joins them: the window, settings, the installer and service, keys.</summary>
public class AppTests
{
    /// <summary>Runs a form on its own UI thread, pumping messages until <paramref name="done"/> holds or time runs out.</summary>
    internal static void OnUiThread(Func<MainForm, bool> done, Action<MainForm>? act = null, int seconds = 30) => Stub.OnUi(async () =>
    {
        // Each call builds its own controller and form, so no window state carries over between
        // tests.
        using var form = new MainForm(new Controller());
        form.Show();
        var sw = Stopwatch.StartNew();
        while (!done(form) && sw.Elapsed.TotalSeconds < seconds) await Task.Delay(20);
        act?.Invoke(form);
    });

    /// <summary>
    /// Depth-first, with each control listed before its children, so First picks the outermost
    /// match.
    /// </summary>
    internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    internal static TextBox StateBox(MainForm f) => All(f).OfType<TextBox>().First(t => t.ReadOnly && t.Multiline);

    [Fact]
    public async Task WindowShowsTheSnapshotAndRefusesABadServerAddress()
    {
        // The server address is saved before the form exists, so the new Controller reads it on
        // start.
        Store.SavePrefs(new Prefs { Api = (await Stub.Get()).ApiBase });
        string state = "", status = "";
        OnUiThread(f => StateBox(f).Text.Contains("Loopback Plus"), f =>
        {
            state = StateBox(f).Text;
            All(f).OfType<TextBox>().First(t => !t.ReadOnly && !t.Multiline).Text = "not a url";
            All(f).OfType<Button>().First(b => b.Text == "Use").PerformClick();
            var sw = Stopwatch.StartNew();
            while (!StateBox(f).Text.Contains("That isn't a web address") && sw.Elapsed.TotalSeconds < 10) Application.DoEvents();
            status = StateBox(f).Text;
        });
        Assert.Contains("\"version\": \"" + Program.Version + "\"", state);
        Assert.Contains("\"view\": \"state\"", state);
        Assert.Contains("That isn't a web address", status);
    }

    [Fact]
    public void ASettingSurvivesANewController()
    {
        new Controller().SetPref("theme", "dark");
        Assert.Equal("dark", new Controller().Prefs.Theme);
        // An unknown theme is not kept; the next controller reads "auto".
        new Controller().SetPref("theme", "no such theme");
        Assert.Equal("auto", new Controller().Prefs.Theme);
    }

    [Fact]
    public async Task InstallerPutsTheServiceInPlaceAndUninstallRemovesIt()
    {
        // The current user's SID goes to the elevated install; exit code 0 means success.
        Assert.Equal(0, await Installer.RunElevated("--install " + WindowsIdentity.GetCurrent().User!.Value));
        try
        {
            Assert.True(Installer.ServiceExists());
            var hello = await TunnelClient.Call(new PipeRequest { Op = "hello" });
            Assert.NotNull(hello);
            Assert.Equal(Program.Version, hello!.Version);
            var state = await TunnelClient.Call(new PipeRequest { Op = "state" });
            Assert.Equal("down", state!.State);
        }
        finally { Assert.Equal(0, await Installer.RunElevated("--uninstall")); }
        Assert.False(Installer.ServiceExists());
        // After uninstall the pipe has no listener, and the call gives up after 3000 and returns
        // null.
        Assert.Null(await TunnelClient.Call(new PipeRequest { Op = "hello" }, 3000));
    }

    [Fact]
    public void KeysMatchRfc7748()
    {
        var priv = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var pub = Convert.FromHexString("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a");
        Assert.Equal(Convert.ToBase64String(pub), Curve25519.PublicKeyOf(Convert.ToBase64String(priv)));
        var (p, q) = Curve25519.NewKeyPair();
        // A fresh private key must derive the public key NewKeyPair returned with it.
        Assert.Equal(q, Curve25519.PublicKeyOf(p));
    }
}
