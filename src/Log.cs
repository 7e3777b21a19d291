/// <summary>
/// The program's log: one timestamped line per call in logs/ under the data folder. Main names the
/// file for the service and the agent; a line that cannot be written is dropped.
/// </summary>
static class Log {
    static readonly object gate = new();
    public static string FileName = "DalneLio.log";
    public static string Dir => Path.Combine(Settings.Dir, "logs");

    public static void Write(string line) {
        lock (gate) {
            try {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, FileName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            } catch { }
        }
    }
}
