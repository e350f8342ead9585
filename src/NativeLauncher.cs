/*
 * Writes a connection file from the gateway into a new folder under the temp directory, then
 * starts a native client on it. Kind "rdp" starts the Windows Remote Desktop client, and kind
 * "spice" starts a SPICE viewer found on the machine. Open reads the "native" object of the launch
 * element, rejects it unless it has content and one of those two kinds, and cleans the file name
 * before writing. RemoteViewer finds the SPICE executable. Cleanup deletes the folder on a
 * background task, at once on failure and sixty seconds after a client starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DorroBex;

/// <summary>Native clients. RDP uses the Microsoft client; SPICE uses the SPICE client. Files live in a private per-session folder that is removed after a delay.</summary>
public static class NativeLauncher
{
    public static void Open(Window owner, JsonElement launch)
    {
        var n = Json.Obj(launch, "native");
        var kind = Json.Str(n, "kind", "");
        var content = Json.Str(n, "content", "");
        var name = Json.Str(n, "fileName", kind == "rdp" ? "desktop.rdp" : "desktop.vv");
        // && binds tighter than ||, so this rejects empty content or any kind other than "rdp" and
        // "spice".
        if (content.Length == 0 || kind != "rdp" && kind != "spice")
        {
            MessageBox.Show(owner, "The gateway did not return a connection file.", AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Keeps only letters, digits, space, dot, hyphen and underscore, so separators and colons
        // cannot lead outside dir. For example "..\x:y.rdp" becomes "..xy.rdp", which the next
        // line then replaces with "desktop.rdp" because it starts with a dot.
        name = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_').ToArray()).Trim();
        if (name.Length == 0 || name.StartsWith(".")) name = "desktop" + (kind == "rdp" ? ".rdp" : ".vv");

        // The folder is named after the first 12 hex characters of a new GUID ("N" has no
        // hyphens), and CreateDirectory also creates the Agent parent.
        var dir = Path.Combine(Path.GetTempPath(), AppInfo.Agent, Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name);
        File.WriteAllText(file, content);
        try
        {
            if (kind == "rdp")
            {
                // Prefers the copy in the system folder and otherwise leaves the bare name to the
                // process search path. The file path is quoted because the temp path may contain
                // spaces.
                var mstsc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
                Process.Start(new ProcessStartInfo(File.Exists(mstsc) ? mstsc : "mstsc.exe", "\"" + file + "\"") { UseShellExecute = false });
            }
            else
            {
                var viewer = RemoteViewer();
                if (viewer != null) Process.Start(new ProcessStartInfo(viewer, "\"" + file + "\"") { UseShellExecute = false });
                else
                {
                    // No client will read the file, so the folder goes at once.
                    Cleanup(dir, 0);
                    MessageBox.Show(owner, "The SPICE viewer (remote-viewer) is not installed. Ask your IT department for \"virt-viewer for Windows\", or open the desktop in the session window.", AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Cleanup(dir, 0);
            MessageBox.Show(owner, "The client could not be started: " + ex.Message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The client reads its file when it starts; remove the session folder a minute later.
        Cleanup(dir, 60);
    }

    /// <summary>
    /// Tries the App Paths registration under the machine hive, then the user hive, and accepts its
    /// default value, quotes trimmed, only if that file exists. After that it scans both Program
    /// Files folders. It returns null if nothing is found.
    /// </summary>
    private static string? RemoteViewer()
    {
        foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using var k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\remote-viewer.exe");
                var p = k?.GetValue("") as string;
                if (!string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return p.Trim('"');
            }
            catch { }
        }
        foreach (var programs in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrEmpty(programs) || !Directory.Exists(programs)) continue;
            // Matching folders are tried in descending name order, so a name ending "11.0" comes
            // before one ending "10.0".
            foreach (var d in Directory.GetDirectories(programs, "VirtViewer*").OrderByDescending(x => x))
            {
                var p = Path.Combine(d, "bin", "remote-viewer.exe");
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }

    /// <summary>Delete the session folder after the given delay.</summary>
    private static void Cleanup(string dir, int afterSec)
    {
        // The task is not awaited. A failed delete, such as a file still held open, is swallowed
        // and leaves the folder behind.
        _ = Task.Run(async () =>
        {
            if (afterSec > 0) await Task.Delay(TimeSpan.FromSeconds(afterSec));
            try { Directory.Delete(dir, true); } catch { }
        });
    }
}
