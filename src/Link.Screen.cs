// SKELETON: to be written
static partial class Link { static void StartScreen() {} static void Input(string t, System.Text.Json.JsonElement e) {} }
