// SKELETON: to be written
static class Installer { public static bool IsInstalled => false; public static void Install(string[] a) {} public static void Uninstall(string[] a) {} }
