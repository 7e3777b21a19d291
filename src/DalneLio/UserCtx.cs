/*
 * Lets the agent act as whoever is signed in on the physical console. Each method asks Windows for
 * the console session's user token through the WTS APIs, uses it for a name, a profile path or an
 * impersonated call, and then closes it. When Role.IsAgent is false, the current process's own
 * identity is used instead.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DalneLio;

/// <summary>
/// Run work in the logged-on user's own security context rather than the agent's.
/// The agent runs as the service; the user is at the desk in the console session.
/// A hands-on action that names a user path is done as that user, via the token of
/// the session that is on the console. If nobody is signed in there is no user
/// context to be in, so those calls throw.
/// </summary>
internal static class UserCtx
{
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint server, uint session, int info, out nint buf, out int bytes);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint p);
    [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserProfileDirectory(nint token, StringBuilder path, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    /// <summary>
    /// Info-class values passed to WTSQuerySessionInformation to ask for the session's user name
    /// and domain name.
    /// </summary>
    private const int WTSUserName = 5, WTSDomainName = 7;

    /// <summary>
    /// Read afresh on every access and never cached.
    /// </summary>
    public static uint ConsoleSession => WTSGetActiveConsoleSessionId();

    /// <summary>Whether anyone is signed in on the console session.</summary>
    public static bool UserPresent
    {
        get
        {
            // Any failure to get a token, including nobody being on the console, reads as absent.
            // The token is only a probe and is closed at once.
            if (!WTSQueryUserToken(ConsoleSession, out var t)) return false;
            CloseHandle(t);
            return true;
        }
    }

    /// <summary>The signed-in user, DOMAIN\name. Empty if nobody is on the machine.</summary>
    public static string UserName()
    {
        static string Q(uint s, int cls)
        {
            // The returned buffer is a null-terminated UTF-16 string allocated by WTS, and it is
            // freed in finally whatever happens.
            if (!WTSQuerySessionInformation(IntPtr.Zero, s, cls, out var buf, out _)) return ""; // session gone, or nobody there
            try { return Marshal.PtrToStringUni(buf) ?? ""; }
            finally { WTSFreeMemory(buf); }
        }
        try
        {
            var user = Q(ConsoleSession, WTSUserName);
            if (user.Length == 0) return "";
            var d = Q(ConsoleSession, WTSDomainName);
            // Domain "WORKGROUP" and user "name" give WORKGROUP\name, while an empty domain gives
            // just name.
            return (d == null || d.Length == 0 ? "" : d + "\\") + user;
        }
        catch { return ""; }
    }

    /// <summary>The signed-in user's own profile directory. Asking the agent for
    /// USERPROFILE answers with the service account's own, which is not what anyone
    /// means by "my folder". Empty if nobody is signed in.</summary>
    public static string ProfileDir()
    {
        if (!Role.IsAgent)
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!WTSQueryUserToken(ConsoleSession, out var t)) return "";
        try
        {
            var sb = new StringBuilder(512);
            var n = sb.Capacity;
            // n passes in the 512-character capacity. A longer path makes the call fail and yields
            // "" with no retry.
            return GetUserProfileDirectory(t, sb, ref n) ? sb.ToString() : "";
        }
        finally { CloseHandle(t); }
    }

    /// <summary>Run a value-returning action in the signed-in user's context. Runs it
    /// here directly when this process is not the agent; throws when nobody is
    /// signed in.</summary>
    public static T As<T>(Func<T> f)
    {
        if (!Role.IsAgent) return f();
        if (!WTSQueryUserToken(ConsoleSession, out var t))
            throw new InvalidOperationException("Nobody is signed in on this computer, so files cannot be reached.");
        // The handle owns the token and closes it after RunImpersonated returns.
        using var tok = new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(t);
        // f runs synchronously on this thread under the user's identity, and impersonation ends
        // when it returns.
        return WindowsIdentity.RunImpersonated(tok, f);
    }
    /// <summary>
    /// Wraps the action so it reuses the value-returning path; the 0 is discarded.
    /// </summary>
    public static void As(Action a) => As(() => { a(); return 0; });
}
