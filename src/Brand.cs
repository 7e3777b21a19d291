// SKELETON: to be written
static class Brand { public static Color Teal = Color.Teal, Cyan = Color.Cyan, Dark = Color.Black, Page = Color.White;
  public static Icon Icon(bool active = false) => null; public static Icon Tray(bool a) => null; public static Image Mark(int s, bool a) => null; public static Image Logo(int s) => null; public static Image AppLogo(int s) => null; }
class NavItem : Control { public NavItem(string icon, string text) {} public bool Selected; }
class Card : Panel {}
