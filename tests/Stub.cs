using System.Text.Json;
using System.Text.Json.Nodes;
using Backend;

namespace TelviRio.Tests;

/// <summary>The backend's replacement, started once in this process, and what the tests share around it.</summary>
internal static class Stub
{
    private static readonly Lazy<Task<BackendServer>> Server = new(() => BackendServer.StartAsync("http://127.0.0.1:0", 0,
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".certs", "proxy.pfx"))));
    internal static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false });
    private static int _n;

    internal static Task<BackendServer> Get() => Server.Value;

    /// <summary>A controller as a new user's app has it, pointed at the stub.</summary>
    internal static async Task<Controller> Fresh()
    {
        var s = await Get();
        if (Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, recursive: true);
        var c = new Controller();
        await c.SetServer(s.ApiBase);
        return c;
    }

    /// <summary>A fresh controller signed in to a new account of its own.</summary>
    internal static async Task<(Controller c, string email)> SignedIn()
    {
        var s = await Get();
        var email = $"user{Interlocked.Increment(ref _n)}-{Environment.TickCount64}@example.org";
        s.AddAccount(email, "secret");
        var c = await Fresh();
        await c.Login(email, "secret");
        Assert.True(c.SignedIn);
        return (c, email);
    }

    /// <summary>Runs a test's steps on one UI thread, as the window runs the controller, so
    /// the controller's poll loops take turns with the steps instead of running beside them.</summary>
    internal static void OnUi(Func<Task> steps)
    {
        Exception? failure = null;
        var t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            var run = steps();
            while (!run.IsCompleted) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
            failure = run.Exception?.InnerException;
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (failure != null) throw failure;
    }

    internal static JsonObject Snap(Controller c) => JsonSerializer.SerializeToNode(c.Snapshot())!.AsObject();

    internal static async Task Until(Func<bool> ok, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            await Task.Delay(100);
        }
    }
}
