// SKELETON: to be written
static class ClipSync { public static void Start() {} }
