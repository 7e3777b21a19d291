// SKELETON: to be written
static class SafeBoot { public static bool Marked => false; public static void MarkFlagSet() {} public static void Bcdedit(string a) {} public static void ClearMarker() {} public static string System32(string n) => n; }
