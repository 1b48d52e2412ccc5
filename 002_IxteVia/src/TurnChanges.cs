namespace IxteVia;

public static class TurnChanges
{
    /// <summary>Bytes; bigger content shows an "(too large...)" diff, not loaded whole.</summary>
    private const int MaxFileBytes = 1000000;
    /// <summary>Per-file cap on the length of a diff.</summary>
    public const int MaxDiffPerFile = 12000;
    public const int MaxDiffPerTurn = 40000;

    public sealed class Snapshot
    {
        internal string Git = "";
        internal string Folder = "";
        internal readonly Dictionary<string, Dictionary<string, Before>> Repos =
            new(StringComparer.OrdinalIgnoreCase);
        public TurnRecord Record { get; internal set; } = null!;
    }

    internal sealed record Before(string? Text, string Hash, byte[]? Bytes = null);

    /// <summary>Records the content of each file that is already dirty in the git repositories
    /// under the folder, so that the end of the turn can tell its own changes apart.
    /// "null": not a git folder, or git is missing.</summary>
    public static async Task<Snapshot?> BeforeAsync(string folder)
    {
        string? git = Git.Exe(); if (git == null) return null;
        var repos = Git.Repositories(folder); if (repos.Count == 0) return null;
        var snap = new Snapshot { Git = git, Folder = folder };
        foreach (string repo in repos)
        {
            var dirty = await DirtyAsync(git, repo, folder); if (dirty == null) continue;
            var d = new Dictionary<string, Before>(StringComparer.Ordinal);
            foreach (string p in dirty)
                d[p] = Read(Path.Combine(repo, p));
            snap.Repos[repo] = d;
        }
        // A null result also covers the case where git status failed in every repository.
        return snap.Repos.Count > 0 ? snap : null;
    }

    /// <summary>Diffs each file touched this turn against the beginning, builds this turn's undo
    /// record, and returns the changes. A file put back exactly as it was is dropped, not a change
    /// at all.</summary>
    public static async Task<IReadOnlyList<FileChange>> AfterAsync(Snapshot snapshot)
    {
        var changes = new List<FileChange>();
        var record = new List<TurnRecord.Entry>();
        int spent = 0;
        foreach (KeyValuePair<string, Dictionary<string, Before>> repoEntry in snapshot.Repos)
        {
            string repo = repoEntry.Key; Dictionary<string, Before> before = repoEntry.Value;
            var after = await DirtyAsync(snapshot.Git, repo, snapshot.Folder);
            if (after == null) continue;
            // The union keeps files that were dirty at the start but clean now, such as ones the
            // turn reverted to HEAD; case-insensitive ordering keeps the output order stable.
            foreach (string p in after.Union(before.Keys).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string full = Path.Combine(repo, p);
                Before now = Read(full);
                if (before.TryGetValue(p, out Before? was))
                {
                    // Equal hashes mean the file ended the turn as it began, so it gets neither an
                    // undo entry nor a diff; "-" on both sides means it was absent before and
                    // after.
                    if (was.Hash == now.Hash) continue;     // finished exactly as it was: forget the whole thing
                    string kind = now.Hash == "-" ? "deleted" : was.Hash == "-" ? "added" : "changed";
                    record.Add(new TurnRecord.Entry(repo, p, full,
                        was.Hash == "-" ? TurnRecord.Was.Absent : was.Bytes == null ? TurnRecord.Was.Unknown : TurnRecord.Was.Snapshot,
                        was.Bytes, now.Hash));
                    // A null Text with a hash other than "-" means large, binary or unreadable; an
                    // absent file has null Text too but diffs as empty.
                    string text = was.Text == null && was.Hash != "-" || now.Text == null && now.Hash != "-"
                        ? "(too large or not text to show)"
                        : await DiffTextsAsync(snapshot.Git, repo, p, was.Text ?? "", now.Text ?? "");
                    string body = text.Trim();
                    if (body.Length > MaxDiffPerFile)
                        body = body[..MaxDiffPerFile] + "\n[… the rest of this file's diff is left out for length …]";
                    // Once the running total would pass MaxDiffPerTurn, this file shows only a
                    // short note; spent still grows by the note's length, and later smaller diffs
                    // can still fit.
                    if (spent + body.Length > MaxDiffPerTurn) body = "[diff left out: the turn's changes are longer than a review is sent]";
                    spent += body.Length;
                    string rel = Path.GetRelativePath(snapshot.Folder, full);
                    // A path outside the folder would start with "..", so the repository-relative
                    // path is shown instead.
                    changes.Add(new FileChange(rel.StartsWith("..", StringComparison.Ordinal) ? p : rel, kind, body));
                    // Shown ties the undo entry to the path the user saw, which relies on both
                    // lists having just grown by one.
                    record[^1] = record[^1] with { Shown = changes[^1].Path };
                }
                else
                {
                    // Not dirty when the turn began: it was absent or as committed, so an undo deletes or restores it.
                    bool tracked = (await RunAsync(snapshot.Git, repo, new[] { "ls-files", "--error-unmatch", "--", p })).Code == 0;
                    string kind = !tracked ? "added" : now.Hash == "-" ? "deleted" : "changed";
                    record.Add(new TurnRecord.Entry(repo, p, full,
                        tracked ? TurnRecord.Was.Committed : TurnRecord.Was.Absent, null, now.Hash));
                    string text = now.Text == null && now.Hash != "-"
                        ? "(too large or not text to show)"
                        : tracked
                            ? (await RunAsync(snapshot.Git, repo, new[] { "diff", "--no-color", "--no-ext-diff", "-U3", "HEAD", "--", p })).Out
                            : await DiffTextsAsync(snapshot.Git, repo, p, "", now.Text ?? "");
                    string body = text.Trim();
                    if (body.Length > MaxDiffPerFile)
                        body = body[..MaxDiffPerFile] + "\n[… the rest of this file's diff is left out for length …]";
                    if (spent + body.Length > MaxDiffPerTurn) body = "[diff left out: the turn's changes are longer than a review is sent]";
                    spent += body.Length;
                    string rel = Path.GetRelativePath(snapshot.Folder, full);
                    changes.Add(new FileChange(rel.StartsWith("..", StringComparison.Ordinal) ? p : rel, kind, body));
                    record[^1] = record[^1] with { Shown = changes[^1].Path };
                }
            }
        }
        snapshot.Record = new TurnRecord(snapshot.Git, record);
        return changes;
    }

    /// <summary>Options given to every git call: literal paths, no optional locks, no file system
    /// monitor and unquoted path names.</summary>
    private static readonly string[] Always = { "--literal-pathspecs", "--no-optional-locks",
        "-c", "core.fsmonitor=false", "-c", "core.quotepath=false" };

    /// <summary>Dirty (untracked, staged and changed) paths inside the folder, relative to the
    /// repository; renames and copies include their old name. "null" = git failed.</summary>
    private static async Task<List<string>?> DirtyAsync(string git, string repo, string folder)
    {
        var (code, o, _) = await RunAsync(git, repo, new[] { "status", "--porcelain=v1", "-z", "--untracked-files=all" });
        if (code != 0) return null;
        var paths = new List<string>();
        string[] f = o.Split('\0');
        for (int i = 0; i < f.Length; i++)
        {
            string e = f[i];
            // A porcelain entry is two status letters, a space and a path, so anything shorter
            // than four chars carries no path; this also skips the empty string after the final
            // NUL.
            if (e.Length < 4) continue;
            // Renamed or copied: "XY new" and "old".
            if (e.Length >= 4 && e[0] is 'R' or 'C' || e.Length >= 4 && e[1] is 'R' or 'C')
            {
                string? old = i + 1 < f.Length ? f[++i] : null;
                if (old is { Length: > 0 } && CliRunner.Inside(Path.Combine(repo, old), folder)) paths.Add(old);
            }
            // Only the first three chars are the status letters (and a space), so any non-ASCII chars later are unaffected.
            if (CliRunner.Inside(Path.Combine(repo, e[3..]), folder)) paths.Add(e[3..]);
        }
        return paths;
    }

    private static Before Read(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return new Before(null, "-");
            if (fi.Length > MaxFileBytes)
                return new Before(null, $"large:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}");
            byte[] b = File.ReadAllBytes(path);
            string h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b));
            // A zero byte marks the file as binary: the hash and bytes are kept for undo, but
            // there is no text to diff.
            return new Before(Array.IndexOf(b, (byte)0) < 0 ? System.Text.Encoding.UTF8.GetString(b) : null, h, b);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Unmatchable each time, since it can not be known that the file has not changed.
            return new Before(null, "unreadable:" + Guid.NewGuid());
        }
    }

    private static async Task<string> DiffTextsAsync(string git, string repo, string path, string before, string after)
    {
        // Each call gets its own directory so calls running at once do not overwrite each other's
        // "a" and "b".
        string dir = Path.Combine(AppInfo.Temp, "diff-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
            // UTF8Encoding(false) writes no BOM, which would otherwise show up in the diff as a
            // changed first line.
            await File.WriteAllTextAsync(a, before, new System.Text.UTF8Encoding(false));
            await File.WriteAllTextAsync(b, after, new System.Text.UTF8Encoding(false));
            string o = (await RunAsync(git, repo, new[] { "diff", "--no-index", "--no-color", "--no-ext-diff", "-U3", "--", a, b })).Out;
            string unix = path.Replace('\\', '/');
            // The temporary file names are replaced by the real path so the diff reads as if it
            // came from the repository; an empty side becomes /dev/null, as in git's own added and
            // deleted diffs. Only the header before the first hunk is rewritten, so a removed line
            // reading "-- x" stays a content line.
            bool hunks = false;
            return string.Join('\n', o.Replace("\r\n", "\n").Split('\n').Select(line =>
                (hunks |= line.StartsWith("@@", StringComparison.Ordinal)) ? line
                : line.StartsWith("diff --git ", StringComparison.Ordinal) ? "diff --git a/" + unix + " b/" + unix
                : line.StartsWith("--- ", StringComparison.Ordinal) ? (before.Length == 0 ? "--- /dev/null" : "--- a/" + unix)
                : line.StartsWith("+++ ", StringComparison.Ordinal) ? (after.Length == 0 ? "+++ /dev/null" : "+++ b/" + unix)
                : line));
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>What the undo step compares a file against to decide whether it can be put back.</summary>
    internal static string HashNow(string path) => Read(path).Hash;

    internal static async Task<(int Code, string Out, string Err)> RunAsync(string git, string repo, IEnumerable<string> args)
    {
        return await CliRunner.RunAsync(git, Always.Concat(args), "", repo, CancellationToken.None);
    }
}
