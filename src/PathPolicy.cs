/*
 * Turns the paths the technician sends into full local paths for Files. Expand lets her name the
 * staging folder by a token and expands environment variables; Resolve accepts only a fully
 * qualified path and normalises it; IsInsideStaging tells staged clipboard copies apart.
 */

/// <summary>How a path from the technician becomes a path on this computer.</summary>
internal static class PathPolicy
{
    /// <summary>Stands for the staging folder at the start of a path; the technician does not
    /// know its real location.</summary>
    const string ClipToken = "%CLIPBOARD%";

    /// <summary>"%CLIPBOARD%\x" becomes clipDir\x; environment variables such as %USERPROFILE%
    /// are expanded. "" stays "".</summary>
    public static string Expand(string path, string clipDir) =>
        path.StartsWith(ClipToken, StringComparison.OrdinalIgnoreCase)
            ? clipDir + Environment.ExpandEnvironmentVariables(path.Substring(ClipToken.Length))
            : Environment.ExpandEnvironmentVariables(path);

    /// <summary>The normalised full path ("..", doubled and trailing separators folded); ""
    /// (the top-level view) stays ""; null for anything that is not a full path or not a valid
    /// one.</summary>
    public static string? Resolve(string path)
    {
        if (path == "") return "";
        if (!FullyQualified(path)) return null;
        try { return Path.GetFullPath(path); }
        catch { return null; }
    }

    /// <summary>Whether the path is the staging folder or lies under it.</summary>
    public static bool IsInsideStaging(string path, string clipDir)
    {
        var full = Resolve(path);
        if (string.IsNullOrEmpty(full)) return false;
        var dir = Path.GetFullPath(clipDir).TrimEnd(Path.DirectorySeparatorChar);
        full = full!.TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(full, dir, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What newer .NET's Path.IsPathFullyQualified answers (net48 has none): a drive
    /// with a separator or a "\\server\share" path on Windows, a leading "/" elsewhere. "x",
    /// "\x" and "C:x" depend on a current folder and are not.</summary>
    static bool FullyQualified(string p) =>
        Path.DirectorySeparatorChar == '\\'
            ? p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && p[2] is '\\' or '/'
              || p.Length >= 2 && p[0] is '\\' or '/' && p[1] is '\\' or '/'
            : p.StartsWith("/");
}
