/*
 * The safe-mode boot the technician can ask for: bcdedit sets or removes the boot setting, and a
 * marker in the data folder remembers that this program set it, so the service can clear it on
 * its next start.
 */
using System.Diagnostics;

static class SafeBoot
{
    static string Marker => Path.Combine(Settings.Dir, "safeboot.marker");

    /// <summary>Whether a safe-mode boot asked for here has not been cleared yet.</summary>
    public static bool Marked => File.Exists(Marker);

    public static void MarkFlagSet()
    {
        Directory.CreateDirectory(Settings.Dir);
        File.WriteAllText(Marker, DateTime.Now.ToString("o"));
    }

    public static void ClearMarker() => File.Delete(Marker);

    /// <summary>Runs bcdedit with the arguments and waits; throws when it fails.</summary>
    public static void Bcdedit(string args)
    {
        using var p = Process.Start(new ProcessStartInfo(System32("bcdedit.exe"), args)
            { CreateNoWindow = true, UseShellExecute = false })!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception("bcdedit " + args + " failed with exit code " + p.ExitCode);
    }

    public static string System32(string name) => Path.Combine(Environment.SystemDirectory, name);
}
