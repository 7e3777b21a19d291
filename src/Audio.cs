// SKELETON: to be written
static class Audio { public static void Update(bool on, bool lowBw) {} }
