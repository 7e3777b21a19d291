/// <summary>
/// The live status the tray icon, the settings window and the pipe show. The link keeps it in the
/// standalone program and the agent; in the tray companion the agent's state line fills it.
/// </summary>
static class State {
    public static volatile string Conn = "Starting...";
    public static volatile string Tech = "";
    public static volatile bool Active;
    /// <summary>Bytes sent and received in the current session.</summary>
    public static long Sent, Recv;
    public static long SessionStartTicks;

    public static string SessionText => Active ? "in a session with " + Tech : "no session";
}

/// <summary>Which monitor the technician is shown; -1 for the primary one.</summary>
static class Mon {
    public static volatile int Index = -1;
}
