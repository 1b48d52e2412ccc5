/*
 * Keeps per-discussion sets of done and cleared step names in one JSON file, read once at
 * construction and rewritten whole after each change. A missing or unreadable file gives an empty
 * list instead of an error. Discussions match ignoring case, so "Chat" and "chat" share one entry.
 */
using System.Text.Json;

namespace IxteVia;

public sealed class StepStore
{
    internal sealed record Entry(
        string Discussion,
        List<string> Done,
        List<string> Cleared,
        DateTime At);

    /// <summary>
    /// Save keeps only the 300 most recently saved entries and drops older ones.
    /// </summary>
    private const int MaximumEntries = 300;

    /// <summary>
    /// Static, so file writes are serialised across all instances; the in-memory list is not
    /// guarded.
    /// </summary>
    private static readonly object Lock = new();

    private readonly string _file;
    private List<Entry> _entries;

    public StepStore(string file)
    {
        _file = file;
        try
        {
            _entries = File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), ZenrilioJson.Default.StepTickList)
                  ?? new List<Entry>()
                : new List<Entry>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or JsonException or NotSupportedException)
        {
            _entries = new List<Entry>();
        }
    }

    public StepState Find(string discussion)
    {
        // The returned sets are new copies, so caller edits change nothing until Save; an unknown
        // discussion gets an empty StepState.
        var entry = _entries.FirstOrDefault(e => Same(e.Discussion, discussion));
        return entry is null
            ? new StepState()
            : new StepState
            {
                Done = new HashSet<string>(entry.Done, StringComparer.Ordinal),
                Cleared = new HashSet<string>(entry.Cleared, StringComparer.Ordinal),
            };
    }

    public void Save(string discussion, StepState state)
    {
        // The old entry is always dropped, so saving a state with no done or cleared steps deletes
        // the discussion.
        _entries.RemoveAll(e => Same(e.Discussion, discussion));
        if (state.Done.Count + state.Cleared.Count > 0)
        {
            _entries.Add(new Entry(discussion, state.Done.ToList(), state.Cleared.ToList(), DateTime.Now));
        }
        // Sorted newest first by At; Rename keeps an entry's old timestamp.
        _entries = _entries.OrderByDescending(e => e.At).Take(MaximumEntries).ToList();
        Write();
    }

    public void Rename(string from, string to)
    {
        _entries = _entries.Select(e => Same(e.Discussion, from) ? e with { Discussion = to } : e).ToList();
        Write();
    }

    public void Remove(string discussion)
    {
        // No write when nothing matched.
        if (_entries.RemoveAll(e => Same(e.Discussion, discussion)) > 0)
        {
            Write();
        }
    }

    private void Write()
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(_entries, ZenrilioJson.Default.StepTickList));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Worth keeping, not worth losing the conversation over.
            }
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
