namespace IxteVia;

/// <summary>
/// Undo UNDOES what a single round changed in a project. A file the assistant created it removes (to the
/// Recycle Bin, so still not destroyed); a file it changed it puts back, byte for byte; a file it deleted it
/// recreates. Nothing here can commit, push or otherwise publish.
/// </summary>
public sealed class TurnRecord
{
    /// <summary>What each touched file held before the round, which is what undo puts back.</summary>
    public enum Was { Snapshot, Committed, Absent, Unknown }

    /// <param name="Repo">Git repository, or null for a working folder.</param>
    /// <param name="Path">As given to git for committed repository files.</param>
    internal sealed record Entry(string? Repo, string Path, string Full, Was Was, byte[]? Bytes,
        string AfterHash, string Shown = "");

    /// <summary>
    /// Lists of display names, one per entry: each entry lands in exactly one list, or in none when
    /// a created file is already gone.
    /// </summary>
    public sealed record Outcome(IReadOnlyList<string> Restored, IReadOnlyList<string> Recycled, IReadOnlyList<string> Failed);

    private readonly string? _git;
    private readonly IReadOnlyList<Entry> _entries;
    /// <summary>
    /// The git executable may be null; only Committed entries use it, so a record with any must be
    /// built with one.
    /// </summary>
    internal TurnRecord(string? git, IReadOnlyList<Entry> entries) { _git = git; _entries = entries; }
    public bool Undone { get; private set; }

    /// <summary>What later requests changed again since this turn - undo would overwrite those.</summary>
    public IReadOnlyList<string> ChangedSince() => _entries
        .Where(e => TurnChanges.HashNow(e.Full) != e.AfterHash)
        .Select(e => e.Shown).ToList();

    /// <summary>What undo will report it cannot restore, so the person knows before they rely on it.</summary>
    public IReadOnlyList<string> CantRestore() => _entries.Where(e => e.Was == Was.Unknown).Select(e => e.Shown).ToList();

    /// <summary>
    /// Undoes this round. A file the assistant CREATED is not deleted outright - it is handed to the
    /// Recycle Bin, so even an undo cannot destroy work. A file it CHANGED is put back from the
    /// working-folder snapshot byte for byte, or checked back out of the project's own history.
    /// </summary>
    public async Task<Outcome> UndoAsync(Action<string> recycle)
    {
        // One undo per record: a second pass would recycle files a later round recreated and
        // rewrite snapshots over newer work.
        if (Undone) throw new InvalidOperationException("This turn has already been undone.");
        var restored = new List<string>();
        var recycled = new List<string>();
        var failed = new List<string>();
        foreach (var e in _entries)
        {
            try
            {
                // Each entry is handled on its own, so one failure is reported and the loop goes
                // on to the rest.
                switch (e.Was)
                {
                    case Was.Unknown:
                        failed.Add($"{e.Shown} (too large or unreadable before the turn, so there's " +
                                   $"no copy to put back)");
                        break;
                    case Was.Absent:
                        // The assistant created it - PUT IT IN THE RECYCLE BIN, not deleted, so undo
                        // cannot destroy work.
                        if (File.Exists(e.Full)) { recycle(e.Full); recycled.Add(e.Shown); }
                        break;
                    case Was.Snapshot:
                        // The folder may have been removed during the round; recreating it lets a
                        // deleted file come back in place.
                        Directory.CreateDirectory(Path.GetDirectoryName(e.Full)!);
                        await File.WriteAllBytesAsync(e.Full, e.Bytes!);
                        restored.Add(e.Shown);
                        break;
                    case Was.Committed:
                        // Only this one path is checked out from HEAD, so other changes in the
                        // repository are left as they are.
                        var (rc, _, err) = await TurnChanges.RunAsync(_git!, e.Repo!, ["checkout", "HEAD", "--", e.Path]);
                        if (rc == 0) restored.Add(e.Shown);
                        else failed.Add($"{e.Shown} (git couldn't restore it: {CliRunner.Tail(err, 2)})");
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // Only file, permission and cancellation errors are caught; anything else stops
                // the whole undo with Undone still false.
                failed.Add($"{e.Shown} ({ex.Message})");
            }
        }
        // Set even when some entries failed, so a partial undo cannot be run again.
        Undone = true;
        return new Outcome(restored, recycled, failed);
    }
}
