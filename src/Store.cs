using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TelviRio;

/// <summary>What only this user may read: the account and device tokens and
/// the tunnel key pair. Kept DPAPI-protected for the current user.</summary>
internal sealed class Secrets
{
    public string? AccountToken { get; set; }
    public string? Email { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceToken { get; set; }
    public string? EnrolledServer { get; set; }
    public string? PrivateKey { get; set; }
    public string? PublicKey { get; set; }
}

internal sealed class Prefs
{
    /// <summary>The server's API base; empty or null is the built-in default.</summary>
    public string? Api { get; set; }
    public string? ServerId { get; set; }
    public bool AutoConnect { get; set; }
    public string Theme { get; set; } = "auto";
    /// <summary>Windows' proxy setting from before a proxy session; set while one is active.</summary>
    public SystemProxy.Saved? ProxyBackup { get; set; }
    public int ProxyPort { get; set; }
}

/// <summary>The app's files in %LOCALAPPDATA%\TelviRio, and its startup entry.</summary>
internal static class Store
{
    internal static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelviRio");
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    static string PathOf(string name) => Path.Combine(Dir, name);

    static void Write(string name, byte[] data)
    {
        Directory.CreateDirectory(Dir);
        // Written beside the target and moved over it, so a crash never leaves half a file.
        File.WriteAllBytes(PathOf(name) + ".tmp", data);
        File.Move(PathOf(name) + ".tmp", PathOf(name), overwrite: true);
    }

    internal static Secrets LoadSecrets()
    {
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(PathOf("secrets.bin")), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Secrets>(raw) ?? new Secrets();
        }
        catch { return new Secrets(); }
    }

    internal static void SaveSecrets(Secrets s) =>
        Write("secrets.bin", ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(s), null, DataProtectionScope.CurrentUser));

    internal static Prefs LoadPrefs()
    {
        try { return JsonSerializer.Deserialize<Prefs>(File.ReadAllBytes(PathOf("prefs.json"))) ?? new Prefs(); }
        catch { return new Prefs(); }
    }

    internal static void SavePrefs(Prefs p) => Write("prefs.json", JsonSerializer.SerializeToUtf8Bytes(p, Indented));

    internal static string? LoadFeed()
    {
        try { return File.ReadAllText(PathOf("feed.json")); } catch { return null; }
    }

    /// <summary>An empty string clears the cached feed.</summary>
    internal static void SaveFeed(string json)
    {
        if (json == "") File.Delete(PathOf("feed.json"));
        else Write("feed.json", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>This PC's id for the server, made once and kept.</summary>
    internal static string DeviceUid()
    {
        try { var uid = File.ReadAllText(PathOf("device.uid")).Trim(); if (uid != "") return uid; } catch { }
        var made = Guid.NewGuid().ToString("N");
        Write("device.uid", Encoding.ASCII.GetBytes(made));
        return made;
    }

    internal static bool StartsWithWindows()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("TelviRio") != null;
    }

    internal static void SetStartWithWindows(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) k.SetValue("TelviRio", "\"" + Installer.ExePath + "\"");
        else k.DeleteValue("TelviRio", throwOnMissingValue: false);
    }
}
