// SKELETON: to be written
static class Link { public static volatile bool Authorized; public static Task Loop() => Task.CompletedTask; public static Task SendJson(object o) => Task.CompletedTask; public static void Notify(string m) {} }
