// SKELETON: to be written
static class PathPolicy { public static string Expand(string p, string c) => p; public static string Resolve(string p) => p; public static bool IsInsideStaging(string p, string c) => false; }
