// Starts the VPN backend's replacement: --urls (default http://127.0.0.1:8780), --proxy-port
// (default 8781), --cert (the proxy's PKCS#12 file), and --account email:password, once per
// account to make at start.
using Backend;

string Arg(string name, string def) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? def;
await using var server = await BackendServer.StartAsync(Arg("--urls", "http://127.0.0.1:8780"), int.Parse(Arg("--proxy-port", "8781")),
    Arg("--cert", Path.Combine(AppContext.BaseDirectory, "proxy.pfx")));
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--account" && args[i + 1].Split(':', 2) is [var email, var password])
        server.AddAccount(email, password);
Console.WriteLine($"Backend: type {server.Url} into TelviRio's Server box.");
await server.WaitForShutdownAsync();
