using System.Text.Json;

namespace Solneno;

internal sealed class Settings
{
    public bool Pictures => OrgPictures.TryGetValue(Org, out var p) && p;
    public bool Download => OrgDownload.TryGetValue(Org, out var d) && d;
    public bool Nearby => OrgNearby.TryGetValue(Org, out var n) && n;
    [System.Text.Json.Serialization.JsonIgnore]
    public (double Lat, double Lon)? Pin {
        // Pins are keyed by org and room joined with a space; a stored array not of length two
        // reads as no pin.
        get => Pins.TryGetValue(Org + " " + Room, out var v) && v.Length == 2 ? (v[0], v[1]) : null;
        // Setting null removes the entry for the current org and room.
        set { if (value is { } v) Pins[Org + " " + Room] = [v.Lat, v.Lon]; else Pins.Remove(Org + " " + Room); }
    }

    /// <summary>This org's token, or "".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string OrgToken => OrgTokens.TryGetValue(Org, out var t) ? t : "";
    public string Server { get; set; } = "server.example";
    public string Org { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// An empty stored room counts as no room.
    /// </summary>
    public string? Room => Rooms.TryGetValue(Org, out var r) && r != "" ? r : null;
    public string RoomName => Room is null ? "" : RoomNames.TryGetValue(Org, out var n) ? n : Room;
    public Dictionary<string, string> Rooms { get; set; } = [];
    public Dictionary<string, string> RoomNames { get; set; } = [];
    public Dictionary<string, string> WelcomeNotices { get; set; } = [];

    /// Per org, including the empty one.
    public Dictionary<string, bool> OrgPictures { get; set; } = [];
    public Dictionary<string, bool> OrgDownload { get; set; } = [];
    public Dictionary<string, bool> OrgNearby { get; set; } = [];

    public Dictionary<string, double[]> Pins { get; set; } = [];
    public Dictionary<string, string> OrgTokens { get; set; } = [];
}

internal static class Store
{
    /// <summary>
    /// Resolving the folder runs the one-time carry-over first, so Load below already sees the
    /// copied settings.json.
    /// </summary>
    public static readonly string Dir = CarryOver(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Name));

    /// The folder predates the rename: carry the old folder's files over
    /// rather than asking again.
    static string CarryOver(string dir)
    {
        try
        {
            var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "server.example Slides");
            // Copies only when the new folder is missing, so once it exists the old folder is
            // never read again; subfolders are not copied.
            if (!Directory.Exists(dir) && Directory.Exists(old))
            {
                Directory.CreateDirectory(dir);
                foreach (var f in Directory.GetFiles(old)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
        }
        catch { }
        return dir;
    }
    /// <summary>
    /// Declared after Dir so static initialisation runs CarryOver before Load reads the file.
    /// </summary>
    public static Settings Settings = Load();
    static readonly object gate = new();

    static Settings Load()
    {
        // A missing, unreadable or malformed file gives default settings rather than an error.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Dir, "settings.json"))) ?? new(); }
        catch { return new(); }
    }

    public static void SaveSettings()
    {
        lock (gate)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "settings.json"),
                JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>Reads under the writes' lock, so a write never meets the file still open for a
    /// read, which the share rules refuse.</summary>
    public static string Read(string name)
    { lock (gate) { try { return File.ReadAllText(Path.Combine(Dir, name)); } catch { return ""; } } }

    public static void Write(string name, string text)
    { lock (gate) { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, name), text); } }

    /// <summary>The live session cookie, as one "name=value" string,
    /// or "" when not signed in.</summary>
    public static string Cookie { get => Read("session").Trim(); set => Write("session", value); }

    static string lastNoted = "";
    /// <summary>Record a failure in a small file, keeping the last twenty
    /// and skipping an immediate repeat.</summary>
    public static void NoteError(string what)
    {
        // The check, the read and the rewrite are one locked step, so two notes at once can't
        // both rewrite the same old file and lose one line.
        lock (gate)
        {
            if (what == lastNoted) return; lastNoted = what;
            // Keeps nineteen old lines so the new one makes twenty.
            var tail = Read("last-error").Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(19).ToList();
            tail.Add($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {what}");
            Write("last-error", string.Join("\n", tail) + "\n");
        }
    }
}
