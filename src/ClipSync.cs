// SKELETON: to be written
static class ClipSync { public static void Start() {} public static void FromTech(string text) {} }
