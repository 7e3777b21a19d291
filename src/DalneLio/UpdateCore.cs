/*
 * Decides whether a server's update offer can be trusted, then fetches it. Check asks the server
 * for an offer, rejects malformed fields, and keeps it only if IsNewer says it beats the running
 * version and its RSA signature over the Payload text verifies. Download repeats both checks and
 * streams the body to a .part file beside dest with a size cap. It then compares byte count,
 * SHA-256 and the file's embedded version before moving the file into place. Versions are compared
 * at major.minor.build throughout.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DalneLio;

/// <summary>What the server says there is to update to.</summary>
public sealed record UpdateOffer(string Version, string Sha256, long Size, string Sig, string Notes);

/// <summary>
/// The part of updating that has nothing to do with where the binaries live.
/// </summary>
public static class UpdateCore
{
    /// <summary>The RSA public key of the build that may publish updates.</summary>
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>toBGyxqMY4ol7Kb6Ifxm/owFrUT66Sj4TdM42ogs2inGoZJeKYkoiFji37pG" +
        "7FSmznvpdaxEWZAITbwte5/YaMYcj7k5V9CQ9GLBmYqnhEe+IuaShjVx3wZxBeRuEnTY2vTQL4fpCpzGhCYP" +
        "GV5ckGOOytkhdKDRuFvTNw+1prbr2cIlENn167oOFkkqE+rDH/hhjWXBuq3eWrwA3Re7bGci/tw0jKITUEYa" +
        "ikBdvzkpudps36OQtn158eD9fsAFppPNbHoz0EOGQ6VHM+smtK3gQH7aFWPWKFsHrCHOtJUF9EIP7Z9Z4w3F" +
        "8CUlK9gnczUZgIXq2zQkHSAmt6vQhdKV4dpxDS5HxwnZzw91PnhI5W1ZwMdIdepT5Bb0pMOxp1/WjF9N73b8" +
        "MXqdeICzOD6xXaTkCF511Te3g6Xy2vz05VKF/lz3NTGg2iq8yPOfBUY4XsddP+lu7HAHcpuUxdHsc6oKtnF0" +
        "1DdLn0xd8KxvJgak68jxr5CCkmGjsC/l</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>What exactly is signed. Stated once so the builder, the server and every
    /// client agree on it.</summary>
    public static string Payload(string kind, string version, string sha256)
        => $"CK-UPDATE|{kind}|{version}|{sha256.ToUpperInvariant()}";

    /// <summary>
    /// Verifies the Payload text against the embedded key using SHA-256 and PKCS#1 v1.5 padding.
    /// Bad base64, an unreadable key or any other error ends as false, never an exception.
    /// </summary>
    public static bool SignatureOk(string kind, string version, string sha256, string sigBase64)
    {
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            return rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(Payload(kind, version, sha256)),
                                  Convert.FromBase64String(sigBase64),
                                  System.Security.Cryptography.HashAlgorithmName.SHA256,
                                  System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Newer, comparing only major.minor.build, so the revision never causes a
    /// downgrade or blocks an update.</summary>
    public static bool IsNewer(string offered, string current)
        => TryVer(offered, out var o) && TryVer(current, out var c) && o > c;

    /// <summary>Normalise to major.minor.build so "1.0" reads as 1.0.0 instead of
    /// carrying an undefined build part.</summary>
    private static bool TryVer(string s, out Version v)
    {
        // A null or unparsable string fails here, and IsNewer then returns false, so an unreadable
        // version never counts as newer.
        bool ok = Version.TryParse(s, out var p) && p != null;
        v = ok ? new Version(p!.Major, p.Minor, Math.Max(p.Build, 0)) : new Version(0, 0);
        return ok;
    }

    /// <summary>The file's own version, major.minor.build, or "" if it cannot be read.</summary>
    public static string FileVersion(string path)
    {
        try
        {
            var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // Gives the same three-part form as Version.ToString(3), so Download can compare the
            // two strings directly.
            return $"{fv.FileMajorPart}.{fv.FileMinorPart}.{fv.FileBuildPart}";
        }
        catch { return ""; }
    }

    public static string HashFile(string path)
    {
        using var s = File.OpenRead(path);
        // Convert.ToHexString gives 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));
    }

    /// <summary>What the server offers for <paramref name="kind"/>, or null if it has
    /// nothing, is unreachable, answers nonsense, or does not sign what it claims —
    /// or if what it offers is not newer than what is running.</summary>
    public static async Task<UpdateOffer?> Check(HttpClient http, string server, string kind,
                                                 string current, CancellationToken ct = default)
    {
        // One attempt and out.
        try
        {
            // For server "host/" and kind "agent" this requests host/api/update/agent, and TrimEnd
            // stops a doubled slash.
            using var r = await http.GetAsync(server.TrimEnd('/') + "/api/update/" + kind, ct);
            // Only exactly 200 counts; any other status, including other 2xx codes, means no
            // offer.
            if (r.StatusCode != HttpStatusCode.OK) return null;
            using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            // Missing or non-string fields read as "", which the check below then rejects.
            static string Str(string k, JsonElement e) =>
                e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var o = new UpdateOffer(Str("version", j.RootElement), Str("sha256", j.RootElement),
                                    j.RootElement.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0,
                                    Str("sig", j.RootElement), Str("notes", j.RootElement));
            // A SHA-256 hex string is exactly 64 characters. A positive Size is also what lets
            // Download cap the body it reads.
            if (o.Version == "" || o.Sha256.Length != 64 || o.Sig == "" || o.Size <= 0) return null;
            // Checked before the signature, so an offer that is not newer is dropped without any
            // RSA work.
            if (!IsNewer(o.Version, current)) return null;
            return SignatureOk(kind, o.Version, o.Sha256, o.Sig) ? o : null;
        }
        catch { return null; }
    }

    /// <summary>Fetch and verify one file into <paramref name="dest"/>. Everything is
    /// checked before the file is moved into place.</summary>
    public static async Task<(bool ok, string err)> Download(HttpClient http, string server,
                                                             string kind, UpdateOffer o,
                                                             string dest, string current,
                                                             CancellationToken ct = default)
    {
        string part = dest + ".part";
        try
        {
            // Download is public and may be handed an offer that never went through Check, so the
            // signature and version are verified again here.
            if (!SignatureOk(kind, o.Version, o.Sha256, o.Sig))
                return (false, "the signature is not valid");
            if (!IsNewer(o.Version, current))
                return (false, "not newer than the running version");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // ResponseHeadersRead streams the body instead of buffering it, so the size limit acts
            // while reading.
            using (var r = await http.GetAsync(server.TrimEnd('/') + "/api/update/" + kind + "/file",
                                               HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!r.IsSuccessStatusCode) return (false, "the server answered " + (int)r.StatusCode);
                using var src = await r.Content.ReadAsStreamAsync(ct);
                using var dst = File.Create(part);
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    // With Size 1000, a 1001-byte body pushes total to 1001 on some read and
                    // aborts before that chunk is written.
                    total += n;
                    // Do not let a connection that gives more than promised fill the disk.
                    if (total > o.Size) { dst.Dispose(); return Fail(part, "the file is bigger than it should be"); }
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                }
                // And one that gives less would fail the checksum anyway, but saying so
                // tells a cut-off apart from a hash mismatch.
                dst.Dispose();
                if (total != o.Size) return Fail(part, "the file is the wrong size");
            }
            // HashFile returns uppercase hex, while the offer may carry lowercase, so case is
            // ignored.
            if (!string.Equals(HashFile(part), o.Sha256, StringComparison.OrdinalIgnoreCase))
                return Fail(part, "the file does not match its checksum");
            // The name alone is not the identity: a file can carry a different build
            // stamped into it. Compared at major.minor.build, as everything else is.
            TryVer(o.Version, out var signed);
            if (FileVersion(part) != signed.ToString(3))
                return Fail(part, "the file's own version is not the signed version");
            File.Move(part, dest, overwrite: true);
            return (true, "");
        }
        catch (Exception ex)
        {
            // Cancellation or I/O failure lands here. Deleting the .part is attempted, and any
            // error from that is ignored so the original exception is reported.
            try { File.Delete(part); } catch { }
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Tries to delete the partial file and returns the reason. A failed delete is swallowed so the
    /// reason still comes back.
    /// </summary>
    private static (bool, string) Fail(string part, string why) { try { File.Delete(part); } catch { } return (false, why); }
}
