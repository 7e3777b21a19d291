/*
 * The settings file: plain JSON in the data folder, loaded at start and written by Save. In the
 * tray companion the agent owns the file, so Save and the security code go over the pipe through
 * UiSave and SendSetCode, and the agent's snapshot (without secrets) comes back through ApplyFrom.
 * The security code is kept only as a salted hash. A server policy sets values and locks their
 * names; the window greys locked controls out and ApplyFromUi leaves them as they are.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

internal class Settings
{
    public static Settings Current { get; private set; } = new();

    /// <summary>The data folder: settings, logs/ and clipboard/. DALNELIO_DATA points it elsewhere.</summary>
    public static string Dir => Environment.GetEnvironmentVariable("DALNELIO_DATA") is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalneLio");
    static string FilePath => Path.Combine(Dir, "settings.json");
    static readonly object gate = new();
    static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    /// <summary>Set by UiClient in the tray companion: the edits and the code go to the agent.</summary>
    public static Action<Settings> UiSave;
    public static Action<string> SendSetCode;

    /// <summary>What the settings window may change, and what a server policy may set and lock.</summary>
    static readonly string[] Editable = { nameof(AutoLaunch), nameof(KeepAwake), nameof(IdleMinutes), nameof(Permission),
        nameof(LockAtStart), nameof(LockAtEnd), nameof(AllowFiles), nameof(ProxyHost), nameof(ProxyPort), nameof(Quality) };

    public string Server { get; set; } = "";
    public string ServerPin { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public string DeployedBy { get; set; } = "";
    public string Contact { get; set; } = "";
    /// <summary>The deploy configuration kept for enrollment (Deploy.ToJson), "" once enrolled.</summary>
    public string PendingDeploy { get; set; } = "";
    public bool AutoLaunch { get; set; } = true;
    public bool KeepAwake { get; set; }
    public int IdleMinutes { get; set; } = 30;
    /// <summary>0 no prompt, 1 ask and deny without an answer, 2 ask and allow without an answer.</summary>
    public int Permission { get; set; } = 1;
    public bool LockAtStart { get; set; }
    public bool LockAtEnd { get; set; }
    public bool AllowFiles { get; set; } = true;
    public string ProxyHost { get; set; } = "";
    public int ProxyPort { get; set; }
    public int Quality { get; set; } = 55;
    public long TotalSent { get; set; }
    public long TotalRecv { get; set; }
    /// <summary>salt:hash of the security code; in a snapshot only whether one is set.</summary>
    public string CodeHash { get; set; } = "";
    /// <summary>Names the server's policy has locked.</summary>
    public List<string> Locked { get; set; } = new();

    [JsonIgnore] public bool HasCode => CodeHash != "";

    public DeployCfg Pending() => Deploy.Parse(PendingDeploy);

    public static void Load()
    {
        lock (gate)
        {
            try { Current = File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), J) ?? new() : new(); }
            catch (Exception e) { Log.Write("settings unreadable, starting with defaults: " + e.Message); Current = new(); }
            Current.IdleMinutes = Math.Max(0, Math.Min(1440, Current.IdleMinutes));
        }
    }

    public static void Save()
    {
        if (Role.IsUi) { UiSave?.Invoke(Current); return; }
        lock (gate)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(Current, J));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
    }

    /// <summary>A new enrollment: the old identity and what came with it go, this computer's own choices stay.</summary>
    public static void BeginFresh()
    {
        var fresh = new Settings { CodeHash = Current.CodeHash };
        foreach (var n in Editable) Prop(n).SetValue(fresh, Prop(n).GetValue(Current));
        Current = fresh;
    }

    // ---- the security code ----

    /// <summary>Null when the code may be used, otherwise why not (the rule the Security page states).</summary>
    public static string? ValidateCode(string c) =>
        c.Length < 8 || c.Length > 20 || !c.Any(char.IsLetter) || !c.Any(char.IsDigit)
            ? "Use 8 to 20 characters with at least one letter and one number." : null;

    /// <summary>Keeps a salted hash of the code; null or "" removes it.</summary>
    public void SetCode(string? code)
    {
        if (string.IsNullOrEmpty(code)) { CodeHash = ""; return; }
        var salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        CodeHash = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(code!, salt));
    }

    public bool CheckCode(string? code)
    {
        var parts = CodeHash.Split(':');
        if (parts.Length != 2 || string.IsNullOrEmpty(code)) return false;
        return CryptographicOperations.FixedTimeEquals(Hash(code!, Convert.FromBase64String(parts[0])),
            Convert.FromBase64String(parts[1]));
    }

    static byte[] Hash(string code, byte[] salt)
    {
        using var k = new Rfc2898DeriveBytes(code, salt, 100_000, HashAlgorithmName.SHA256);
        return k.GetBytes(32);
    }

    /// <summary>From the Security page: the agent sets it in the tray companion, otherwise it is set here.</summary>
    public static void RequestCode(string? code)
    {
        if (Role.IsUi) { SendSetCode?.Invoke(code ?? ""); return; }
        Current.SetCode(code);
        Save();
    }

    // ---- server policy ----

    /// <summary>
    /// The text after "policy:": a JSON object of setting names and values. Each is set and locked;
    /// the names it does not carry are unlocked.
    /// </summary>
    public static void ApplyPolicy(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var locked = new List<string>();
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (!Editable.Contains(p.Name)) continue;
            Set(Current, p.Name, p.Value);
            locked.Add(p.Name);
        }
        Current.Locked = locked;
        Save();
    }

    public static bool IsLocked(string name) => Current.Locked.Contains(name);

    // ---- the pipe ----

    /// <summary>What the agent pushes to the window: everything but the secrets.</summary>
    public static Settings Snapshot()
    {
        var s = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(Current, J), J)!;
        s.DeviceSecret = "";
        s.CodeHash = Current.HasCode ? "set" : "";
        return s;
    }

    /// <summary>The agent's snapshot, taken in by the window.</summary>
    public static void ApplyFrom(JsonElement e, Settings target)
    {
        foreach (var p in e.EnumerateObject())
            if (Prop(p.Name) is { CanWrite: true }) Set(target, p.Name, p.Value);
    }

    /// <summary>The window's edits, taken in by the agent. Returns the locked names it left alone.</summary>
    public static List<string> ApplyFromUi(JsonElement e, Settings target)
    {
        var ignored = new List<string>();
        foreach (var n in Editable)
        {
            if (!e.TryGetProperty(n, out var v)) continue;
            if (!IsLocked(n)) Set(target, n, v);
            else if (JsonSerializer.Serialize(Prop(n).GetValue(target)) != v.GetRawText()) ignored.Add(n);
        }
        return ignored;
    }

    static PropertyInfo Prop(string name) => typeof(Settings).GetProperty(name)!;
    static void Set(Settings t, string name, JsonElement v) =>
        Prop(name).SetValue(t, JsonSerializer.Deserialize(v.GetRawText(), Prop(name).PropertyType));
}
