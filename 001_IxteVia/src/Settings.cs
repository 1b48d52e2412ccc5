using System.IO;
using System.Text.Json;

namespace IxteVia;

/// <summary>The person's settings: loaded once at start, and saved as JSON in the settings folder
/// after each change. A first run, or a file that can't be read, starts from the defaults.</summary>
internal sealed class Settings
{
    /// <summary>
    /// One save at a time, from whichever thread: the sharing page saves from its own.
    /// </summary>
    private static readonly object Saving = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static string SettingsFile => Path.Combine(AppInfo.Data, "settings.json");

    /// <summary>Where discussions are saved as you go: Documents\ZenrilioAI.</summary>
    public static string TranscriptFolder => AppInfo.Discussions;
    /// <summary>Where each folder's standing context is kept.</summary>
    public static string ContextFolder => Path.Combine(AppInfo.Data, "Context");
    /// <summary>The Claude sessions this app started: the same file the list of past conversations leaves out.</summary>
    public static string ClaudeSessionsFile => Conversations.OwnSessionsFile;
    public static string RefereeBoardsFile => Path.Combine(AppInfo.Data, "referee-boards.json");
    public static string StepTicksFile => Path.Combine(AppInfo.Data, "step-ticks.json");
    public static string RemindersFile => Path.Combine(AppInfo.Data, "reminders.json");
    public static string ChecksFile => Path.Combine(AppInfo.Data, "checks.json");

    // The discussion. AskFirst, HandOffLimit, Posture, RotateFirst, NothingToAdd and ReviewChanges
    // start as Symposium's own defaults.
    public bool AskFirst { get; set; } = true;
    /// <summary>How many hand-offs the person chose, 0 to 10; the trial may cap what is used.</summary>
    public int HandOffLimit { get; set; } = 3;
    public string Posture { get; set; } = "balanced";
    public string ReplyStyle { get; set; } = "";
    public bool RotateFirst { get; set; } = true;
    public bool NothingToAdd { get; set; } = true;
    public bool ReviewChanges { get; set; } = true;
    public bool ReadAnywhere { get; set; }
    public bool Helpers { get; set; }
    public bool ResumeLast { get; set; } = true;
    public string? Folder { get; set; }
    public string? Referee { get; set; }
    public string? LastDiscussion { get; set; }
    public DateTime? LastCatchUp { get; set; }

    // The AIs.
    /// <summary>The AIs the person left out.</summary>
    public List<string> Disabled { get; set; } = [];
    public bool ClaudeApiKey { get; set; }
    public bool CodexApiKey { get; set; }
    /// <summary>Empty for Gemini's default model.</summary>
    public string GeminiModel { get; set; } = "";
    /// <summary>The model chosen for each of the more AIs, by its id.</summary>
    public Dictionary<string, string> MoreModels { get; set; } = [];
    /// <summary>The tool servers the person approved, by name.</summary>
    public List<string> ApprovedTools { get; set; } = [];
    public bool Browser { get; set; }
    /// <summary>Generators the person allowed to run, with the fingerprint they were allowed at.</summary>
    public Dictionary<string, string> AllowedGenerators { get; set; } = [];

    // The window.
    public bool Alerts { get; set; } = true;
    public bool TourSeen { get; set; }
    public bool FileSquirrelTip { get; set; }
    public string? LogFolder { get; set; }
    /// <summary>Where decision records are saved, per project folder.</summary>
    public Dictionary<string, string> DecisionFolders { get; set; } = [];
    /// <summary>The extra decisions log, per project folder.</summary>
    public Dictionary<string, string> DecisionLogs { get; set; } = [];

    // Sharing.
    public int SharePort { get; set; } = 8765;
    /// <summary>What a guest who gave no name is called.</summary>
    public string GuestName { get; set; } = "Guest";

    // Updates, the licence, the taste and the beta.
    public bool CheckUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }
    public string? LicenceKey { get; set; }
    /// <summary>"refunded" or "too_many" once the server has refused the key; null otherwise.</summary>
    public string? KeyRefused { get; set; }
    public DateTime? KeyChecked { get; set; }
    public List<string> TrialDiscussions { get; set; } = [];
    public bool Taste { get; set; }
    public List<string> TasteDiscussions { get; set; } = [];
    /// <summary>Each beta version's first use, by version.</summary>
    public Dictionary<string, string> BetaStarted { get; set; } = [];
    public string? BetaLastSeen { get; set; }

    /// <summary>The saved settings, or the defaults when there are none or they can't be read.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile), Options) ?? new Settings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Settings();
    }

    /// <summary>Writes the settings, whole, through a temporary file so a crash never leaves half a
    /// file. A failed write keeps them in memory; the next save tries again.</summary>
    public void Save()
    {
        lock (Saving)
        {
            try
            {
                Directory.CreateDirectory(AppInfo.Data);
                var temporary = SettingsFile + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(this, Options));
                if (File.Exists(SettingsFile)) File.Replace(temporary, SettingsFile, null);
                else File.Move(temporary, SettingsFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The value kept for a project folder, however its path is written; null when none.</summary>
    public static string? ForFolder(Dictionary<string, string> perFolder, string folder) =>
        perFolder.FirstOrDefault(p => Symposium.SameFolder(p.Key, folder)) is { Key: not null } found ? found.Value : null;

    /// <summary>Keeps a value for a project folder, in place of any under another spelling of its
    /// path; null takes it away.</summary>
    public static void SetForFolder(Dictionary<string, string> perFolder, string folder, string? value)
    {
        foreach (var key in perFolder.Keys.Where(k => Symposium.SameFolder(k, folder)).ToList()) perFolder.Remove(key);
        if (value is not null) perFolder[Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))] = value;
    }
}
