// TEMPORARY skeleton
static class Brand { public static Color Teal = Color.Teal, Cyan = Color.Cyan, Dark = Color.Black, Page = Color.White;
  public static Icon Icon(bool active = false) => null; public static Icon Tray(bool a) => null; public static Image Mark(int s, bool a) => null; public static Image Logo(int s) => null; public static Image AppLogo(int s) => null; }
class NavItem : Control { public NavItem(string icon, string text) {} public bool Selected; }
class Card : Panel {}
static class Audit { public static bool Sampling; public static void Run(string dir, float scale) {} }
static class Installer { public static bool IsInstalled => false; public static void Install(string[] a) {} public static void Uninstall(string[] a) {} }
static class ServiceHost { public static void Run() {} }
static class Link { public static volatile bool Authorized; public static Task Loop() => Task.CompletedTask; public static Task SendJson(object o) => Task.CompletedTask; public static void Notify(string m) {} }
static class ClipSync { public static void Start() {} }
static class SelfUpdate { public static void Start() {} public static void WatchUi() {} }
static class Chat { public static void Open() {} public static void ShowFromTech(string t, string f) {} public static void CloseLocal() {} }
static class Audio { public static void Update(bool on, bool lowBw) {} }
static class SafeBoot { public static void MarkFlagSet() {} public static void Bcdedit(string a) {} public static void ClearMarker() {} public static string System32(string n) => n; }
static class PathPolicy { public static string Expand(string p, string c) => p; public static string Resolve(string p) => p; public static bool IsInsideStaging(string p, string c) => false; }
