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
    const string Users = "*S-1-5-32-545", System = "*S-1-5-18", Admins = "*S-1-5-32-544";
    /// <summary>
    /// CreateFiles and AppendData share their values with WriteData and CreateDirectories, so those
    /// rights count too; a UserReadable entry fails the check only when it has one of these bits.
    /// </summary>
    const global::System.Security.AccessControl.FileSystemRights WriteLike =
        global::System.Security.AccessControl.FileSystemRights.CreateFiles
        | global::System.Security.AccessControl.FileSystemRights.AppendData
        | global::System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
        | global::System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles
        | global::System.Security.AccessControl.FileSystemRights.WriteAttributes
        | global::System.Security.AccessControl.FileSystemRights.Delete
        | global::System.Security.AccessControl.FileSystemRights.ChangePermissions
        | global::System.Security.AccessControl.FileSystemRights.TakeOwnership;

    public static bool Lock(string dir, Runner run, Action<string> log)
    {
        string Q(string p) => "\"" + p + "\"";
        global::System.IO.Directory.CreateDirectory(global::System.IO.Path.Combine(dir, "logs"));
        global::System.IO.Directory.CreateDirectory(global::System.IO.Path.Combine(dir, "clipboard"));

        string snapshot = global::System.IO.Path.Combine(dir, "acl-backup.txt");
        // The snapshot is saved only once, so a rerun does not overwrite it with permissions that
        // are already locked.
        if (!global::System.IO.File.Exists(snapshot))
        {
            var save = run("icacls.exe", Q(dir) + " /save " + Q(snapshot) + " /T /Q", 60000);
            log("acl snapshot " + (save.code == 0 ? "saved" : "FAILED: " + save.stdout.Trim()));
        }

        var strip = run("icacls.exe", Q(dir) + " /remove:g " + Users + " /T /Q", 60000);
        if (strip.code != 0) log("acl remove Users: " + strip.stdout.Trim());

        // Children are reset to inherited rules first, so the root lock below flows down to every
        // descendant.
        foreach (var entry in global::System.IO.Directory.EnumerateFileSystemEntries(dir))
        {
            // The snapshot is a file, so it is reset without /T.
            if (string.Equals(global::System.IO.Path.GetFileName(entry), "acl-backup.txt", StringComparison.OrdinalIgnoreCase))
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
        var deny = run("icacls.exe", $"{Q(dir)} /inheritance:r /grant:r {System}:(OI)(CI)F {Admins}:(OI)(CI)F /Q", 30000);
        if (deny.code != 0) { log("acl lock failed: " + deny.stdout.Trim()); return false; }

        foreach (var rel in UserReadable)
        {
            var full = global::System.IO.Path.Combine(dir, rel);
            run("icacls.exe", Q(full) + " /grant " + Users + ":(OI)(CI)RX /Q", 30000);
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
        try { paths.AddRange(global::System.IO.Directory.EnumerateFileSystemEntries(dir, "*", global::System.IO.SearchOption.AllDirectories)); }
        catch (Exception e) { return new List<string> { dir + " (cannot be listed: " + e.Message + ")" }; }
        return Offenders(dir, paths);
    }

    public static List<string> Offenders(string dir, IEnumerable<string> paths)
    {
        var offenders = new List<string>();
        // The trailing backslash keeps logs2 from matching logs; paths outside dir get an empty
        // rel and are never user-readable.
        string normBase = global::System.IO.Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        foreach (var path in paths)
        {
            try
            {
                string full = global::System.IO.Path.GetFullPath(path);
                string rel = full.StartsWith(normBase, StringComparison.OrdinalIgnoreCase) ? full[normBase.Length..] : "";
                bool userReadable = UserReadable.Any(s => rel.Equals(s, StringComparison.OrdinalIgnoreCase)
                    || rel.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase));
                var security = global::System.IO.Directory.Exists(full)
                    ? (global::System.Security.AccessControl.FileSystemSecurity)new global::System.IO.DirectoryInfo(full)
                        .GetAccessControl()
                    : new global::System.IO.FileInfo(full).GetAccessControl();
                foreach (global::System.Security.AccessControl.FileSystemAccessRule rule in security
                    .GetAccessRules(true, true, typeof(global::System.Security.Principal.SecurityIdentifier)))
                {
                    // Deny rules are ignored, and break limits each path to one line; an ACL that
                    // cannot be read is reported as an offender.
                    if (rule.AccessControlType != global::System.Security.AccessControl.AccessControlType.Allow) continue;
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
