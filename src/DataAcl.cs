using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// Locks a data folder so that only System and Admins hold full control, leaves logs and clipboard
/// readable to Users, then checks the result by reading the real ACLs. Lock runs every icacls call
/// through the caller's Runner and sees only exit codes and output. It snapshots the ACLs once,
/// strips Users grants, resets children to inherit, locks the root, grants read access, and calls
/// Offenders to verify.
/// </summary>
static class DataAcl {
    /// <summary>
    /// Lock reads only the exit code, where zero means success, and the output text for its log
    /// messages.
    /// </summary>
    public delegate (int code, string stdout) Runner(string file, string args, int waitMs);
    /// <summary>
    /// Allow rules for these groups count as ordinary-user access in Offenders.
    /// </summary>
    static readonly string[] WorldSids = { "S-1-5-32-545", "S-1-5-11", "S-1-1-0" };
    static readonly string[] UserReadable = { "logs", "clipboard" };
    const string UsersSid = "*S-1-5-32-545", SystemSid = "*S-1-5-18", AdminsSid = "*S-1-5-32-544";
    /// <summary>
    /// CreateFiles and AppendData share their values with WriteData and CreateDirectories, so those
    /// rights count too; a UserReadable entry fails the check only when it has one of these bits.
    /// </summary>
    const FileSystemRights WriteLike =
        FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    public static bool Lock(string dir, Runner run, Action<string> log)
    {
        string Q(string p) => "\"" + p + "\"";
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        Directory.CreateDirectory(Path.Combine(dir, "clipboard"));

        string snapshot = Path.Combine(dir, "acl-backup.txt");
        // The snapshot is saved only once, so a rerun does not overwrite it with permissions that
        // are already locked.
        if (!File.Exists(snapshot))
        {
            var save = run("icacls.exe", Q(dir) + " /save " + Q(snapshot) + " /T /Q", 60000);
            log("acl snapshot " + (save.code == 0 ? "saved" : "FAILED: " + save.stdout.Trim()));
        }

        var strip = run("icacls.exe", Q(dir) + " /remove:g " + UsersSid + " /T /Q", 60000);
        if (strip.code != 0) log("acl remove Users: " + strip.stdout.Trim());

        // Children are reset to inherited rules first, so the root lock below flows down to every
        // descendant.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            // The snapshot is a file, so it is reset without /T.
            if (string.Equals(Path.GetFileName(entry), "acl-backup.txt", StringComparison.OrdinalIgnoreCase))
            {
                run("icacls.exe", Q(entry) + " /reset /Q", 30000);
                continue;
            }
            var reset = run("icacls.exe", Q(entry) + " /reset /T /Q", 60000);
            if (reset.code != 0) log("acl reset " + entry + ": " + reset.stdout.Trim());
        }

        // /inheritance:r drops rules inherited from the parent, and /grant:r replaces the System
        // and Admins grants with inheritable full control. This is the only failure that ends Lock
        // before verification.
        var deny = run("icacls.exe", $"{Q(dir)} /inheritance:r /grant:r {SystemSid}:(OI)(CI)F {AdminsSid}:(OI)(CI)F /Q", 30000);
        if (deny.code != 0) { log("acl lock failed: " + deny.stdout.Trim()); return false; }

        foreach (var rel in UserReadable)
        {
            var full = Path.Combine(dir, rel);
            run("icacls.exe", Q(full) + " /grant " + UsersSid + ":(OI)(CI)RX /Q", 30000);
        }

        // Verification reads the ACLs directly instead of relying on icacls exit codes, and at
        // most ten findings are logged.
        var offenders = Offenders(dir);
        if (offenders.Count > 0)
        {
            foreach (var line in offenders.Take(10)) log("acl check: ordinary users still have access to " + line);
            return false;
        }
        log("data folder permissions set and checked");
        return true;
    }

    // Returns one line per entry ordinary local users still have unwanted access to
    public static List<string> Offenders(string dir)
    {
        // If the tree cannot be listed, that single line is returned, so Lock reports failure.
        var paths = new List<string> { dir };
        try { paths.AddRange(Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories)); }
        catch (Exception e) { return new List<string> { dir + " (cannot be listed: " + e.Message + ")" }; }
        return Offenders(dir, paths);
    }

    public static List<string> Offenders(string dir, IEnumerable<string> paths)
    {
        var offenders = new List<string>();
        // The trailing backslash keeps logs2 from matching logs; paths outside dir get an empty
        // rel and are never user-readable.
        string normBase = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        foreach (var path in paths)
        {
            try
            {
                string full = Path.GetFullPath(path);
                string rel = full.StartsWith(normBase, StringComparison.OrdinalIgnoreCase) ? full[normBase.Length..] : "";
                bool userReadable = UserReadable.Any(s => rel.Equals(s, StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase));
                var security = Directory.Exists(full)
                    ? (FileSystemSecurity)new DirectoryInfo(full)
                        .GetAccessControl()
                    : new FileInfo(full).GetAccessControl();
                foreach (FileSystemAccessRule rule in security
                    .GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Deny rules are ignored, and break limits each path to one line; an ACL that
                    // cannot be read is reported as an offender.
                    if (rule.AccessControlType != AccessControlType.Allow) continue;
                    if (!WorldSids.Contains(rule.IdentityReference.Value)) continue;
                    if (userReadable && (rule.FileSystemRights & WriteLike) == 0) continue;
                    offenders.Add(full + "  [" + rule.IdentityReference.Value + ": "
                        + rule.FileSystemRights + (rule.IsInherited ? ", inherited" : ", explicit") + "]");
                    break;
                }
            }
            catch (Exception e) { offenders.Add(path + " (cannot be checked: " + e.Message + ")"); }
        }
        return offenders;
    }
}
