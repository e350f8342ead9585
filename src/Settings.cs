/*
 * Reads and writes the app's registry configuration. Read opens the 64-bit view of a hive, falls
 * back to an older parallel key path when the value is missing, and returns null on any error.
 * Gateway takes policy, then command line, then user, then machine, and trims the value. Every
 * write goes only to the per-user key.
 */
using System;
using Microsoft.Win32;

namespace DorroBex;

/// <summary>Configuration. A centrally managed setting wins, then the startup argument, then the per-user value, then the per-machine one.</summary>
public static class Settings
{
    private const string PolicyKey = @"SOFTWARE\Policies\TRINITY\Workspace";
    private const string MachineKey = @"SOFTWARE\TRINITY\Workspace";
    private const string UserKey = @"Software\TRINITY\Workspace";

    /// <summary>Gateway given as startup argument.</summary>
    public static string? CommandLineGateway;

    private static string? Read(RegistryHive hive, string key, string name)
    {
        try
        {
            using var bk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var k = bk.OpenSubKey(key);
            var v = k?.GetValue(name);
            // A value that exists, even an empty string, is returned and stops the fallback.
            if (v != null) return Convert.ToString(v);
            // Compatibility read only: the new TRINITY keys keep priority over the
            // former MWSMON keys. Existing managed settings are not silently dropped.
            if (key.Contains(@"\TRINITY\"))
            {
                using var k2 = bk.OpenSubKey(key.Replace(@"\TRINITY\", @"\MWSMON\"));
                var v2 = k2?.GetValue(name);
                return v2 == null ? null : Convert.ToString(v2);
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Locked only when the policy flag converts to exactly "1", as a DWORD 1 or the string "1"
    /// does, and the policy URL is not blank.
    /// </summary>
    public static bool GatewayLocked =>
        Read(RegistryHive.LocalMachine, PolicyKey, "LockGateway") == "1"
        && !string.IsNullOrWhiteSpace(Read(RegistryHive.LocalMachine, PolicyKey, "GatewayUrl"));

    /// <summary>
    /// Blank or whitespace-only values are skipped. For example, with no policy URL and a
    /// command-line value of " x ", the result is "x". It returns "" when nothing is set.
    /// </summary>
    public static string Gateway
    {
        get
        {
            var managed = Read(RegistryHive.LocalMachine, PolicyKey, "GatewayUrl");
            if (!string.IsNullOrWhiteSpace(managed)) return managed.Trim();
            if (!string.IsNullOrWhiteSpace(CommandLineGateway)) return CommandLineGateway!.Trim();
            var user = Read(RegistryHive.CurrentUser, UserKey, "GatewayUrl");
            if (!string.IsNullOrWhiteSpace(user)) return user.Trim();
            var machine = Read(RegistryHive.LocalMachine, MachineKey, "GatewayUrl");
            return string.IsNullOrWhiteSpace(machine) ? "" : machine.Trim();
        }
        // The value is stored per user, and a policy or command-line gateway still overrides it
        // when read.
        set => Write("GatewayUrl", value ?? "");
    }

    public static string LastUser
    {
        get => Read(RegistryHive.CurrentUser, UserKey, "LastUser") ?? "";
        set => Write("LastUser", value ?? "");
    }

    public static string Keyboard
    {
        get => Read(RegistryHive.CurrentUser, UserKey, "Keyboard") ?? "";
        set => Write("Keyboard", value ?? "");
    }

    private static void Write(string name, string value)
    {
        try
        {
            // Opens the per-user key, creating it if it is missing. A failure to open or write is
            // ignored.
            using var k = Registry.CurrentUser.CreateSubKey(UserKey);
            k.SetValue(name, value, RegistryValueKind.String);
        }
        catch { /* preferences are optional */ }
    }
}

/// <summary>
/// Shared constants used as the message box caption, the temp folder name and the user-agent
/// suffix.
/// </summary>
public static class AppInfo
{
    public const string Version = "1.2.2";
    public const string Name = "TRINITY Workspace";
    public const string Agent = "TRINITY-Workspace";
    public const string Platform = "Windows";
}
