namespace IxteVia;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// The checks a person has saved, kept together in one file.
/// </summary>
public sealed class Checks
{
    private readonly string _file;
    private List<Check> _all;

    /// <param name="file">Where the checks are kept.</param>
    public Checks(string file)
    {
        _file = file;
        _all = Load(file);
    }

    /// <summary>Every check, by name.</summary>
    public IReadOnlyList<Check> All => _all.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The check with that id; null when there is none.</summary>
    public Check? Find(string? id) => id is null ? null : _all.FirstOrDefault(c => c.Id == id);

    /// <summary>Saves a check, generating its id when it has never been saved.</summary>
    /// <remarks>A site is kept in the one shape <see cref="Site"/> gives it. A command is only trimmed.</remarks>
    public Check Save(Check check)
    {
        var saved = check with
        {
            Id = check.Id.Length > 0 ? check.Id : Guid.NewGuid().ToString("N")[..8],
            Sites = check.Sites.Select(Site).Where(s => s.Length > 0).Distinct().ToList(),
            Commands = check.AllowedCommands.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct().ToList()
        };
        // Removing by id then adding makes Save both insert and replace; the replaced check moves
        // to the end, which All hides by sorting on name.
        _all.RemoveAll(c => c.Id == saved.Id);
        _all.Add(saved);
        Write();
        return saved;
    }

    /// <summary>Deletes a check.</summary>
    public void Delete(string id)
    {
        _all.RemoveAll(c => c.Id == id);
        Write();
    }

    /// <summary>What a site is asked under, whether it was typed as a host or as a web address.</summary>
    public static string Site(string text)
    {
        var value = text.Trim();
        if (value.Length == 0)
            return "";
        return Uri.TryCreate(value.Contains("://") ? value : "https://" + value, UriKind.Absolute, out var uri)
            ? uri.Host.ToLowerInvariant()
            : value.ToLowerInvariant();
    }

    private void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_all, ZenrilioJson.Default.CheckList));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static List<Check> Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), ZenrilioJson.Default.CheckList) ?? []
                : [];
        }
        catch (JsonException)
        {
            // A malformed file is set aside under a time-stamped name, so the next Write doesn't
            // overwrite the checks in it.
            File.Move(file, file + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}");
            return [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>A check a person has saved.</summary>
    public sealed record Check(
        string Id,
        string Name,
        string Message,
        IReadOnlyList<string> Sites,
        string Runner = "Claude",
        IReadOnlyList<string>? Commands = null,
        bool Notify = false,
        bool Log = false,
        bool OnlyIfChanged = false,
        string? LastResult = null,
        DateTime? LastRun = null)
    {
        /// <summary>The commands this check may have run; null and empty are the same.</summary>
        public IReadOnlyList<string> AllowedCommands => Commands ?? [];
    }
}

/// <summary>
/// Which Claude conversation each (discussion, agent, folder) maps to.
/// </summary>
public sealed class ClaudeSessions
{
    /// <summary>
    /// The lock is static, so writes from every instance are serialised, but it only guards the
    /// write itself; the list changes outside it.
    /// </summary>
    private static readonly object Lock = new();

    private readonly string _file;
    private List<Entry> _entries;

    /// <param name="file">Where Claude's notebook is kept.</param>
    public ClaudeSessions(string file)
    {
        _file = file;
        _entries = Load(file);
    }

    /// <summary>The entry for that room, with that voice, against that project.</summary>
    public Entry? Find(string discussion, string agent, string folder) =>
        _entries.FirstOrDefault(e => Same(e.Discussion, discussion) && e.Agent == agent && Same(e.Folder, folder));

    /// <summary>Records the conversation for that room, voice and folder, keeping only the most recent 500.</summary>
    public void Save(Entry entry)
    {
        // The key is room, voice and folder; rooms and folders match ignoring case and a trailing
        // separator, while the agent name must match exactly.
        _entries.RemoveAll(e => Same(e.Discussion, entry.Discussion) && e.Agent == entry.Agent && Same(e.Folder, entry.Folder));
        _entries.Add(entry);
        // The newest 500 by At are kept, so the entry just added is itself dropped only if its At
        // is older than 500 others.
        _entries = _entries.OrderByDescending(e => e.At).Take(500).ToList();
        Write();
    }

    /// <summary>Points every conversation for that room at a different one, for when a room is moved or renamed on disk.</summary>
    public void Rename(string from, string to)
    {
        // Only Discussion is rewritten; the entries keep their ids and stay on the same
        // conversations.
        _entries = _entries.Select(e => Same(e.Discussion, from) ? e with { Discussion = to } : e).ToList();
        Write();
    }

    private void Write()
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(_entries, ZenrilioJson.Default.ClaudeSessionList));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The notebook is only an optimisation; a temporarily unwritable one just means
                // later questions start their own conversation instead of continuing one.
            }
        }
    }

    /// <summary>Forgets that one room's conversation with that voice over that folder.</summary>
    public void Forget(string discussion, string agent, string folder)
    {
        _entries.RemoveAll(e => Same(e.Discussion, discussion) && e.Agent == agent && Same(e.Folder, folder));
        Write();
    }

    /// <summary>Forgets every conversation a voice has anywhere.</summary>
    public void ForgetAgent(string agent)
    {
        _entries.RemoveAll(e => e.Agent == agent);
        Write();
    }

    /// <summary>Every conversation id on disk.</summary>
    public static HashSet<string> Ids(string file) =>
        Load(file).Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>A short SHA-256 digest of the text, in hex.</summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];

    private static List<Entry> Load(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), ZenrilioJson.Default.ClaudeSessionList) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// "C:\\proj\\" and "c:\\Proj" compare equal here.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>One conversation, and as much as the room held the last time it was asked anything.</summary>
    /// <param name="Sent">The room's length then.</param>
    /// <param name="ContextHash">A digest of what was sent around that length.</param>
    /// <param name="At">When it was asked. Kept so the notebook can be pruned down to its most recent.</param>
    public sealed record Entry(string Discussion, string Agent, string Folder, string Id, int Sent, string ContextHash, DateTime At);
}
