using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

/// <summary>
/// Every HTTP client the program uses: through the proxy set on the Advanced page, and, when a pin
/// is set, accepting only the server certificate whose SHA-256 it names (hex, colons allowed).
/// </summary>
static class Net {
    // .NET Framework allows two connections to a server at a time; the link keeps one open for good.
    static Net() => ServicePointManager.DefaultConnectionLimit = 16;

    public static HttpClient Http(string pin) {
        var s = Settings.Current;
        var h = new HttpClientHandler();
        if (s.ProxyHost != "") {
            h.Proxy = new WebProxy(s.ProxyPort > 0 ? s.ProxyHost + ":" + s.ProxyPort : s.ProxyHost);
            h.UseProxy = true;
        }
        if (!string.IsNullOrEmpty(pin)) {
            string want = pin.Replace(":", "").Trim();
            h.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert != null && string.Equals(Convert.ToHexString(SHA256.HashData(cert.RawData)), want,
                    StringComparison.OrdinalIgnoreCase);
        }
        return new HttpClient(h);
    }
}
