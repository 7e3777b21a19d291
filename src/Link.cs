// SKELETON: to be written
static partial class Link { public static volatile bool Authorized; internal static long LastActivity; public static Task Loop() => Task.CompletedTask; public static Task SendJson(object o) => Task.CompletedTask; public static void Notify(string m) {} }
