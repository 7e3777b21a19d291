// SKELETON: to be written
static class ServiceHost { public static void Run() {} }
