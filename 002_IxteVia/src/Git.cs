using System.Security.Cryptography;
using System.Text;

namespace IxteVia;

/// <summary>Reads the state of the git repository a project sits in and commits the project's changes.
/// Paths are passed to git NUL-terminated on the standard input rather than as pathspec arguments, so a
/// name is kept exactly as it is. Changes that reach outside the project folder stay visible, with a line
/// about each one, but can't be committed from here.</summary>
public static class Git
{
    public static string? Exe()
    {
        try
        {
            // PATH entries are tried in order before the usual install folder. An invalid
            // character in an entry makes Path.Combine throw ArgumentException.
            return (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator)
                .Where(d => d.Trim().Length > 0)
                .Select(d => Path.Combine(d.Trim(), "git.exe"))
                .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe"))
                .FirstOrDefault(File.Exists);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The repository to put into the project list for a chosen folder. If the folder or a parent
    /// of it is a repository, that one is offered; otherwise the subfolders that are repositories.</summary>
    public static IReadOnlyList<string> Repositories(string folder)
    {
        try
        {
            // The nearest repository at or above the folder wins over any nested below it.
            for (var above = new DirectoryInfo(folder); above != null; above = above.Parent)
                if (IsRepo(above.FullName))
                    return [above.FullName];
            // Only direct subfolders are checked, sorted without regard to case.
            return Directory.GetDirectories(folder)
                .Where(IsRepo).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// ".git" can be a file that points elsewhere, so both forms count.
    /// </summary>
    private static bool IsRepo(string folder) =>
        Directory.Exists(Path.Combine(folder, ".git")) || File.Exists(Path.Combine(folder, ".git"));

    public static async Task<GitState> LoadAsync(string git, string repo, string folder)
    {
        (int statusCode, string raw, string err) = await RunAsync(git, repo, ["status", "--porcelain=v1", "-z", "--untracked-files=all"]);
        if (statusCode != 0)
            return new GitState(repo, [], [], null, null, [], [], null, "", "git status failed: " + CliRunner.Tail(err, 3));

        List<GitChange> all = Parse(raw);
        List<GitChange> changes = all.Where(c => Within(repo, folder, c)).ToList();
        // These are changes with some path inside the folder and some outside, like a rename
        // across its edge. They are listed but never taken into changes.
        List<string> crossing = all.Where(c => !Within(repo, folder, c) && c.Paths.Any(
            p => CliRunner.Inside(Path.Combine(repo, p), folder)))
            .Select(c => c.OldPath + " → " + c.Path).ToList();

        (int lsFilesCode, string index, string indexErr) = await RunAsync(git, repo, ["ls-files", "--stage", "-z"]);
        if (lsFilesCode != 0)
            return new GitState(repo, [], [], null, null, [], [], null, "", "git ls-files failed: " + CliRunner.Tail(indexErr, 3));

        string? name = await ConfigAsync(git, repo, "user.name");
        string? email = await ConfigAsync(git, repo, "user.email");
        (_, string head, _) = await RunAsync(git, repo, ["rev-parse", "--verify", "-q", "HEAD"]);
        // An empty head means there is no commit yet. It still goes into the fingerprint as an
        // empty field.
        head = head.Trim();

        // What a plain "git commit" also does besides writing blobs: it runs every installed hook,
        // and it signs when commit.gpgsign is set.
        var runs = new List<string>();
        var hooks = new List<string>();
        var unreadable = new List<string>();
        (int hooksCode, string hooksFolder, _) = await RunAsync(git, repo, ["rev-parse", "--git-path", "hooks"]);
        if (hooksCode != 0 || hooksFolder.Trim().Length == 0)
        {
            // without a hooks location nothing can be said about what the commit would run,
            // so it is reported as a problem rather than taken as "no hooks"
            unreadable.Add("the hooks folder (git didn't say where it is)");
        }
        else
        {
            // --git-path may answer relative to the repository. Combine keeps an absolute answer
            // as it is.
            string hooksPath = Path.GetFullPath(Path.Combine(repo, hooksFolder.Trim()));
            // git installs ".sample" copies of every hook; those never run.
            try
            {
                hooks.AddRange(Directory.GetFiles(hooksPath)
                    .Where(f => !f.EndsWith(".sample", StringComparison.OrdinalIgnoreCase))
                    .Order(StringComparer.OrdinalIgnoreCase));
            }
            catch (DirectoryNotFoundException) { }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { unreadable.Add("the hooks folder " + hooksPath); }
        }
        runs.AddRange(hooks.Select(h => "hook: " + h));
        // Only the value "true", in any case, is taken as signing on. When gpg.program is unset,
        // "gpg" is reported.
        if ((await ConfigAsync(git, repo, "commit.gpgsign"))?.Equals("true", StringComparison.OrdinalIgnoreCase) == true)
            runs.Add("commit signing: " + (await ConfigAsync(git, repo, "gpg.program") ?? "gpg"));

        (int configCode, string filterConfig, string cfgErr) = await RunAsync(git,
            repo, ["config", "--show-origin", "-z", "--get-regexp", "^filter\\."]);
        // Exit 1 from --get-regexp only means no key matched, so no filters is a valid answer
        // there.
        string? configProblem = configCode is 0 or 1 ? null :
            $"git couldn't read the filter settings (exit {configCode}: {CliRunner.Tail(cfgErr, 3)}), " +
            "so it can't be checked which programs the commit would run. Nothing can be committed " +
            "until that's fixed.";
        // Filters are read only on exit 0. Exit 1 means no filters are configured.
        List<GitFilter> filters = configCode == 0 ? ParseFilters(repo, filterConfig) : [];

        // A named filter only runs when an attribute points at it, so git is asked which filter
        // applies to each changed path.
        var filterOf = new Dictionary<string, string>(StringComparer.Ordinal);
        string checkAttrOut = "";
        // A path named by two changes is asked about once.
        var files = changes.SelectMany(c => c.Paths).Distinct().ToList();
        if (files.Count > 0)
        {
            (int checkAttrCode, string answers, _) = await RunAsync(git, repo, ["check-attr", "-z", "--stdin", "filter"],
                string.Concat(files.Select(p => p + "\0")));
            checkAttrOut = answers;
            // A failed check-attr leaves the filters of these paths unknown rather than empty.
            if (checkAttrCode != 0)
                // unknown state, NOT "no filters".
                filterOf = null!;
            else
            {
                string[] f = answers.Split('\0');
                // With -z, check-attr answers in triples of path, attribute and value. For
                // "a.txt\0filter\0x\0" the split gives 4 fields and one triple. The bound stops
                // before the trailing empty field.
                for (int i = 0; i + 2 < f.Length; i += 3)
                {
                    // git check-attr -z reports "unspecified" for a path no .gitattributes gives an
                    // opinion on, "unset" for one that opts out with -filter, and "set" for one that
                    // opts in with bare "filter" -- none of which names a filter. Anything else IS a name.
                    string s = f[i + 2];
                    if (s is not "unspecified" and not "unset" and not "set")
                        filterOf[f[i]] = f[i + 2];
                }
            }
        }

        // Any change to HEAD, status, index, author identity, file contents, hooks, signing or
        // filters changes the key. The NUL separators keep neighbouring fields from running into
        // each other.
        var fingerprint = new StringBuilder().Append(head).Append('\0').Append(raw).Append('\0').Append(index)
            .Append('\0').Append(name).Append('\0').Append(email).Append('\0');
        foreach (string p in changes.SelectMany(c => c.Paths))
            fingerprint.Append(p).Append('=').Append(Hash(Path.Combine(repo, p), unreadable)).Append('\0');
        foreach (string h in hooks)
            fingerprint.Append(h).Append('=').Append(Hash(h, unreadable)).Append('\0');
        // The raw filter config and check-attr answers are included as they are, so the key
        // changes with either.
        fingerprint.AppendJoin('\0', runs).Append('\0').Append(filterConfig).Append('\0').Append(checkAttrOut);
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString())));

        // A filter-settings problem is reported before unreadable files, because it alone blocks
        // the commit whatever the files are.
        string? problem = configProblem ??
            (unreadable.Count == 0
                ? null
                : $"{(unreadable.Count == 1 ? "This file" : "These files")} couldn't be read (open in another program, or no permission?), " +
                  $"so nothing can be committed until {(unreadable.Count == 1 ? "it's" : "they're")} closed: " +
                   string.Join(", ", unreadable));
        return new GitState(repo, changes, crossing, name, email, runs, filters, filterOf, key, problem);
    }

    /// <summary>The filter settings git reports, grouped by filter name, each with the lines that set it
    /// and the places they were set in.</summary>
    private static List<GitFilter> ParseFilters(string repo, string raw)
    {
        var settings = new List<(string Name, string Key, string Source)>();
        string[] f = raw.Split('\0');
        // With --show-origin -z, each setting is two fields: its origin, then the key and value
        // joined by a newline.
        for (int i = 0; i + 1 < f.Length; i += 2)
        {
            string origin = f[i];
            if (origin.StartsWith("file:", StringComparison.Ordinal))
            {
                try
                {
                    // The origin text after the 5-character "file:" prefix may be relative, so it
                    // is resolved against the repository.
                    origin = Path.GetFullPath(Path.Combine(repo, origin[5..]));
                }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    origin = origin[5..];
                }
            }
            string[] kv = f[i + 1].Split('\n', 2);
            string key = kv[0];
            int dot = key.LastIndexOf('.');
            // The filter name is what lies between "filter." and the last dot. "filter.x.clean"
            // gives "x". A key like "filter.clean" has no name and is dropped.
            if (!key.StartsWith("filter.", StringComparison.Ordinal) || dot <= "filter.".Length)
                continue;
            settings.Add((key["filter.".Length..dot], $"{key} = {(kv.Length > 1 ? kv[1] : "")}   (set in {origin})", origin));
        }

        return settings.GroupBy(s => s.Name, StringComparer.Ordinal)
            .Select(g => new GitFilter(g.Key, g.Select(s => s.Key).ToList(),
                g.Select(s => s.Source).Distinct(StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();
    }

    /// <summary>A change belongs to the folder when every path it names is under it.</summary>
    private static bool Within(string repo, string folder, GitChange change) =>
        change.Paths.All(p => CliRunner.Inside(Path.Combine(repo, p), folder));

    /// <summary>Adds the untracked ones among the given changes, then commits exactly the given paths with
    /// --only, leaving anything else the index was holding as it was. The paths are sent NUL-terminated on
    /// the standard input.</summary>
    public static async Task<(string? Hash, string Error)> CommitAsync(
        string git, string repo, string folder, IReadOnlyList<GitChange> changes, string message)
    {
        // This is checked again here because the caller's list need not be the one LoadAsync kept.
        var escaping = changes.SelectMany(c => c.Paths).Where(p => !CliRunner.Inside(Path.Combine(repo, p), folder)).ToList();
        if (escaping.Count > 0)
            return (null, "Not committed: outside the project folder: " + string.Join(", ", escaping));
        // A commit with --only can't take a path git doesn't track yet, so the new files are added
        // first.
        List<GitChange> added = changes.Where(c => c.Untracked).ToList();
        if (added.Count > 0)
        {
            (int addCode, string addOut, string addErr) = await RunAsync(git, repo,
                ["add", "--pathspec-from-file=-", "--pathspec-file-nul"],
                NulTerminated(added.Select(c => c.Path)));
            if (addCode != 0)
                return (null, "git add failed: " + Said(addOut, addErr));
        }

        // The message goes through a file, so its text never has to survive being quoted as a
        // command-line argument.
        string file = Path.GetTempFileName();
        try
        {
            // This is written without a byte-order mark, so no mark ends up at the start of the
            // commit message.
            await File.WriteAllTextAsync(file, message, new UTF8Encoding(false));
            (int code, string output, string errors) = await RunAsync(git, repo,
                ["commit", "--only", "--cleanup=whitespace", "-F", file, "--pathspec-from-file=-", "--pathspec-file-nul"],
                NulTerminated(changes.SelectMany(c => c.Paths)));
            if (code != 0)
                return (null, "git commit failed: " + Said(output, errors)
                    + (added.Count <= 0 ? "" : $" The {added.Count} new file{(added.Count == 1 ? " was" : "s were")} added to git's staging area, and stay{(added.Count == 1 ? "s" : "")} there."));
        }
        finally
        {
            // Failing to delete the message file does not undo a commit that already happened.
            try { File.Delete(file); } catch (IOException) { }
        }

        // '--short' resolves to as many characters as name this commit unambiguously in this repository.
        (_, string hash, _) = await RunAsync(git, repo, ["rev-parse", "--short", "HEAD"]);
        // The commit has succeeded even when the hash can't be read, so the error stays empty.
        return (hash.Trim() is { Length: > 0 } h ? h : "(hash not read)", "");
    }

    // Put before every git command: pathspecs mean only what they say, no optional locks are
    // taken, and no filesystem monitor is consulted.
    private static readonly string[] Always =
        ["--literal-pathspecs", "--no-optional-locks", "-c", "core.fsmonitor=false"];

    /// <summary>git's rule for --pathspec-from-file with --pathspec-file-nul: every path is terminated by
    /// the NUL byte.</summary>
    internal static string NulTerminated(IEnumerable<string> paths) =>
        string.Concat(paths.Distinct().Select(p => p + "\0"));

    /// <summary>Runs git in the repository with the options in <see cref="Always"/> put first.</summary>
    private static async Task<(int Code, string Output, string Error)>
        RunAsync(string git, string repo, IEnumerable<string> args, string input = "") =>
        await CliRunner.RunAsync(git, [..Always, ..args], input, repo, CancellationToken.None);

    private static async Task<string?> ConfigAsync(string git, string repo, string key)
    {
        (int code, string output, _) = await RunAsync(git, repo, ["config", "--get", key]);
        // A key that is set to an empty value counts as not set.
        return code is 0 && output.Trim().Length > 0 ? output.Trim() : null;
    }

    // git's error output if it wrote any, else its standard output, cut to its last eight lines.
    private static string Said(string output, string errors) =>
        CliRunner.Tail(errors.Trim().Length > 0 ? errors : output, 8);

    /// <remarks>Reads "git status --porcelain=v1 -z": each record is two status letters, a space and the
    /// path; a rename or copy is followed by a record holding its original path.</remarks>
    private static List<GitChange> Parse(string raw)
    {
        var changes = new List<GitChange>();
        string[] f = raw.Split('\0');
        for (int i = 0; i < f.Length; i++)
        {
            string record = f[i];
            // Every real record has two letters, a space and at least one path character. Anything
            // shorter, such as the empty field after the final NUL, is skipped.
            if (record.Length < 4)
                continue;
            char x = record[0], y = record[1];
            bool rename = x is 'C' or 'R' || y is 'C' or 'R';
            // A rename or copy carries its original path as a separate NUL field. The index moves
            // past it so that path is not read again as a record of its own.
            string? oldPath = rename && i + 1 < f.Length ? f[++i] : null;
            changes.Add(new GitChange(record[3..], oldPath, x, y));
        }
        return changes;
    }

    /// <summary>A hash of the file's bytes; "folder" for a directory, "-" when it no longer exists, and
    /// "unreadable" (also noted in the list) when it can't be read.</summary>
    private static string Hash(string path, List<string> unreadable)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory)
                ? "folder"
                : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        }
        // the file vanished between the status and the read
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return "-"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { unreadable.Add(path); return "unreadable"; }
    }
}
