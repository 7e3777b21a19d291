/*
 * Stores a DeployCfg as JSON appended to an exe and reads it back. The file ends with the JSON,
 * then a 4-byte length from BitConverter, then the 8 ASCII bytes of Magic. TrailerLength finds
 * this block for Read, and Write and CopyWithoutConfig cut any existing block before writing.
 */
using System.IO;
using System.Text;
using System.Text.Json;

public record DeployCfg(string Server, string Key, string Group, string DeployedBy, string Contact, string Pin = "");

public static class Deploy
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and Read, Parse, ToJson and
    /// Write all share them.
    /// </summary>
    static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);
    const string Magic = "CKDEPLOY";
    static int TrailerLength(Stream f)
    {
        if (f.Length < 12) return 0;
        f.Seek(-12, SeekOrigin.End);
        var t = new byte[12];
        f.ReadExactly(t);
        if (Encoding.ASCII.GetString(t, 4, 8) != Magic) return 0;
        int len = BitConverter.ToInt32(t, 0);
        // A length outside 1 to 65535 is treated as no block.
        return len > 0 && len < 65536 ? len : 0;
    }

    // The configuration appended to an exe (by default our own) by Write.
    public static DeployCfg? Read(string? path = null)
    {
        // Any failure, such as a missing file or bad JSON, gives null instead of an exception.
        try
        {
            path ??= Environment.ProcessPath!;
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int len = TrailerLength(f);
            if (len == 0) return null;
            // For a 300-byte block, the JSON starts 312 bytes before the end.
            f.Seek(-12 - len, SeekOrigin.End);
            var json = new byte[len];
            f.ReadExactly(json);
            return JsonSerializer.Deserialize<DeployCfg>(json, J);
        }
        catch { return null; }
    }

    // The same configuration but typed (JSON string), parsed without an exe on disk.
    public static DeployCfg? Parse(string? json)
    {
        try { return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<DeployCfg>(json, J); }
        catch { return null; }
    }

    public static string ToJson(DeployCfg c) => JsonSerializer.Serialize(c, J);

    // Copy an exe file, stripping any deploy block it carries.
    public static void CopyWithoutConfig(string src, string dst)
    {
        var bytes = File.ReadAllBytes(src);
        int end = bytes.Length;
        using (var m = new MemoryStream(bytes))
        {
            int len = TrailerLength(m);
            if (len > 0) end -= 12 + len;
        }
        using var f = File.Create(dst);
        f.Write(bytes, 0, end);
    }

    public static void Write(string templateExe, string outExe, DeployCfg cfg)
    {
        var bytes = File.ReadAllBytes(templateExe);
        int end = bytes.Length;
        // The old block is stripped first, so writing again replaces the configuration instead of
        // stacking a second block.
        using (var m = new MemoryStream(bytes))
        {
            int len = TrailerLength(m);
            if (len > 0) end -= 12 + len;
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(cfg, J);
        using var f = File.Create(outExe);
        f.Write(bytes, 0, end);
        f.Write(json);
        f.Write(BitConverter.GetBytes(json.Length));
        f.Write(Encoding.ASCII.GetBytes(Magic));
    }
}
