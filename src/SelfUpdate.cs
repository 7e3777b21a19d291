// SKELETON: to be written
static class SelfUpdate { public static void Start() {} public static void WatchUi() {} }
