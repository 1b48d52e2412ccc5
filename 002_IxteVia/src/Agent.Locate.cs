namespace IxteVia;

/// <summary>Cache of an executable's files. Finds once on creation, then only verifies the files still exist, and rescans when they go missing; a scan that found nothing is not repeated for 30 seconds.</summary>
public sealed class ToolPath(Func<string[]> find)
{
    string[]? _files = find();

    DateTime _looked = DateTime.UtcNow;

    public string[] Files
    {
        get
        {
            // A non-null set is kept only while every file in it still exists; if one is gone, the
            // next branch rescans.
            if (_files is { } held && held.All(File.Exists))
            {
                return held;
            }
            // A scan that came back null is repeated only after 30 seconds, so each read of Files
            // does not start a new folder walk while the tool is absent.
            if (_files is null && DateTime.UtcNow - _looked < TimeSpan.FromSeconds(30))
            {
                return null!;
            }
            // The stamp is taken before find() runs, so the 30-second wait is counted from when a
            // scan starts, not from when it ends.
            _looked = DateTime.UtcNow;   // stamp the start: a running scan is not a slow one
            return _files = find();
        }
    }
}

/// <summary>Where each coding CLI lives on this machine: its newest install, whatever store or manager put it there.</summary>
public static class AgentLocator
{
    /// <summary>Claude Code: PATH → content.json places → Desktop's own newest (.local/bin, claude-code dirs) → the app store packages and Claude-Data folders → a scan of the Claude-named app data folders for claude-code.</summary>
    public static string? ClaudeCode() => IsMac
        ? OnMac("claude", ".local/bin/claude", ".claude/local/claude", "/opt/homebrew/bin/claude", "/usr/local/bin/claude")
        : OnPath("claude.exe")
            ?? FromContent(Content.Current.ClaudePlaces, "claude.exe")
            ?? Newest(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin"), "claude.exe", 0)
            ?? Newest(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code"), "claude.exe")
            ?? StorePackages("Claude_")
                .Select(p => Newest(Path.Combine(p, "LocalCache", "Roaming", "Claude", "claude-code"), "claude.exe"))
                .Concat(ClaudeData().Select(d => Newest(Path.Combine(d, "claude-code"), "claude.exe")))
                .OfType<string>()
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            ?? Anywhere("claude-code", "claude.exe");

    /// <summary>The last resort: every Claude-named folder in local and roaming app data, and each folder inside it, searched for <paramref name="folder"/>. Finds the installs with unusual homes without the seconds a whole-drive walk would cost.</summary>
    static string? Anywhere(string folder, string file) => (
           from root in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData }.Select(Environment.GetFolderPath)
                              where Directory.Exists(root)
                              from tree in SafeFolders(root)
                              where Path.GetFileName(tree).Contains("claude", StringComparison.OrdinalIgnoreCase)
                              from d in new[] { tree }.Concat(SafeFolders(tree))
                              select Newest(Path.Combine(d, folder), file))
           .OfType<string>()
           .OrderByDescending(File.GetLastWriteTimeUtc)
           .FirstOrDefault();

    /// <summary>The folders inside local app data's <c>Claude-Data</c>.</summary>
    public static IEnumerable<string> ClaudeData()
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Claude-Data");
        // When there is no Claude-Data folder the result is empty, so the caller's Concat still
        // works.
        return Directory.Exists(data) ? SafeFolders(data) : [];
    }

    static IEnumerable<string> StorePackages(string prefix)
    {
        string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        // The search pattern keeps only packages whose name starts with the prefix. A folder that
        // cannot be read counts as having none.
        try { return Directory.Exists(packages) ? Directory.GetDirectories(packages, prefix + "*") : []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>Codex: PATH → content.json places → the newest under OpenAI's Codex bin folder. On a Mac: PATH, the usual install places, then the bundled apps.</summary>
    public static string? Codex() => IsMac
        ? OnMac("codex", ".local/bin/codex", "/opt/homebrew/bin/codex", "/usr/local/bin/codex",
                "/Applications/ChatGPT.app/Contents/Resources/codex-cli/bin/codex",
                "/Applications/Codex.app/Contents/Resources/codex")
        : OnPath("codex.exe")
            ?? FromContent(Content.Current.CodexPlaces, "codex.exe")
            ?? Newest(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "bin"), "codex.exe", 1);

    /// <summary>The Gemini launcher plus the Node it runs under: the per-user npm install beats the folder of a gemini.cmd on PATH, and Node comes from PATH, else from the npm folder or Program Files.</summary>
    public static (string Node, string Launcher)? Gemini()
    {
        static string Script(string npm) => Path.Combine(npm, "node_modules", "@google", "gemini-cli", "bundle", "gemini.js");

        string[] npm = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm")];
        var launcher = new[] { OnPath("gemini.cmd") }.OfType<string>().Select(p => Path.GetDirectoryName(p)!);
        // The per-user npm folder is tried first, and the folder of a gemini.cmd on PATH only
        // after it; the first folder whose gemini.js exists is used.
        string? script = npm.Concat(launcher).Select(Script).FirstOrDefault(File.Exists);
        if (script is null) return null;

        // Four levels up from the bundle folder is the npm folder that holds node_modules, so a
        // node.exe placed next to the launcher is found there.
        string appDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(script)!, "..", "..", "..", ".."));
        string? node = OnPath("node.exe") ?? new[]
        {
            Path.Combine(appDir, "node.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe")
        }.FirstOrDefault(File.Exists);
        // Without a Node to run it the script cannot be used, so the pair is returned only when
        // both are found.
        return node is null ? null : (node, script);
    }

    /// <summary>Walks a content.json place path: special folder roots, existing folder middles, the executable's file name at the end. Parts with <c>..</c>, <c>.</c> or a colon are refused, and <c>*</c> takes every entry of a middle folder.</summary>
    static string? FromContent(IReadOnlyList<ContentPlace> places, string exe)
    {
        var roots = new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase)
        {
            ["LocalApplicationData"] = Environment.SpecialFolder.LocalApplicationData,
            ["ApplicationData"] = Environment.SpecialFolder.ApplicationData,
            ["UserProfile"] = Environment.SpecialFolder.UserProfile,
            ["ProgramFiles"] = Environment.SpecialFolder.ProgramFiles
        };

        var found = new List<string>();
        foreach (var (root, path) in places)
        {
            string[] parts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            // A place is skipped if its root is not one of the four keys, if its path is empty, if
            // any part is ".", ".." or holds a colon, or if its last part is not the file being
            // looked for, compared without regard to case.
            if (!roots.TryGetValue(root, out var folder) || parts.Length == 0
                || parts.Any(p => p is ".." or "." || p.Contains(':'))
                || !string.Equals(parts[^1], exe, StringComparison.OrdinalIgnoreCase)) continue;

            IEnumerable<string> dirs = new[] { Environment.GetFolderPath(folder) };
            // Every part except the last narrows the folder set: "*" widens it to all subfolders,
            // and any other name keeps only the folders where that child exists.
            foreach (string part in parts.Take(parts.Length - 1)) dirs = part == "*"
                ? dirs.SelectMany(SafeFolders)
                : dirs.Select(f => Path.Combine(f, part)).Where(Directory.Exists);
            found.AddRange(dirs.Select(f => Path.Combine(f, exe)).Where(File.Exists));
        }
        // Matches from every place go into one list, and the one written most recently wins,
        // whichever place listed it.
        return found.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    static bool IsMac => OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst();

    /// <summary>PATH first, then the places CLI managers put things.</summary>
    static string? OnMac(string tool, params string[] places)
    {
        if (OnPath(tool) is { } found) return found;
        // Paths that do not start with a slash are taken relative to the home folder, and the
        // first one that exists is used, in the order given.
        return places
            .Select(p => p.StartsWith('/') ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), p))
            .FirstOrDefault(File.Exists);
    }

    static string? OnPath(string exe) => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator)
        .Where(d => d.Length > 0)
        .Select(d => Path.Combine(d.Trim(), exe))
        .FirstOrDefault(File.Exists);

    /// <summary>The newest <paramref name="exe"/> under a directory tree <paramref name="depth"/> levels down: each store lays one out differently.</summary>
    static string? Newest(string root, string exe, int depth = 2)
    {
        if (!Directory.Exists(root)) return null;
        IEnumerable<string> dirs = [root];
        // Depth counts the levels of folders between root and the file. With depth 0 only root
        // itself is checked, and with the default of 2, for example, the file is looked for in
        // root/a/b.
        for (int i = 0; i < depth; i++)
            dirs = dirs.SelectMany(f => SafeFolders(f));
        return dirs.Select(f => Path.Combine(f, exe)).Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    static IEnumerable<string> SafeFolders(string folder)
    {
        // A folder that cannot be read is treated as having no subfolders, so one locked folder
        // does not stop a walk of the whole tree.
        try { return Directory.GetDirectories(folder); }
        catch (UnauthorizedAccessException) { return []; }
    }
}
