// SKELETON: to be written
static class Audit { public static bool Sampling; public static void Run(string dir, float scale) {} }
