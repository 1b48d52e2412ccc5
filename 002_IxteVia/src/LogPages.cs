namespace IxteVia;

using System.Security.Cryptography;

/// A finished round's log can be painted as an HTML page by the page generator script that
/// sits beside the logs. LogPages finds that generator, tells whether an addressed file is a
/// round's own page, and runs the generator again to paint a fresh page for a log.
public static class LogPages
{
    /// The page generator's file name.
    public const string GeneratorName = "build-docs-html.py";

    /// A digest of the generator's own source.
    public static string Fingerprint(string generator) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(generator)));

    /// Whether a window's addressed file is the round's own painted page: an existing .html
    /// file inside the round's folder, or in the folder above it where the older layout kept
    /// the pages.
    public static bool IsLogPage(string link, string? logFolder)
    {
        // A relative link or one that isn't a file URI can never name a page on disk, and with no
        // round folder there is nothing to compare it against.
        if (logFolder == null || !Uri.TryCreate(link, UriKind.Absolute, out var address) || !address.IsFile)
            return false;
        try
        {
            var page = Path.GetFullPath(address.LocalPath);
            // Trimming the separator lets "folder" plus one separator form the prefix, so a
            // sibling like "round10" never passes as inside "round1".
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(logFolder));
            var inside = page.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            // Only the direct parent counts: a page two levels up, or in another folder beside the
            // round's, is not the round's page.
            var beside = Path.GetDirectoryName(folder) is { } parent
                && string.Equals(Path.GetDirectoryName(page), parent, StringComparison.OrdinalIgnoreCase);
            // The page must exist now, so a link to a deleted or not yet painted page is refused.
            return (inside || beside)
                && string.Equals(Path.GetExtension(page), ".html", StringComparison.OrdinalIgnoreCase)
                && File.Exists(page);
        }
        catch (Exception)
        {
            return false; // a path Windows can't read isn't the round's page
        }
    }

    /// The page generator a round's folder carries: the one beside its finished pages, or
    /// the one an older folder kept a step higher. None when neither is installed.
    public static string? Generator(string logFolder) =>
        new[] { logFolder, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(logFolder)) }
            .Where(folder => folder != null)
            .Select(folder => Path.Combine(folder!, GeneratorName))
            .FirstOrDefault(File.Exists);

    /// Runs the page generator in its own folder, trying py and then python, and returns the
    /// page it newly painted for the log, or why there is none.
    public static async Task<(string? Page, string Failure)> RebuildAsync(string generator, string logFile, CancellationToken cancel)
    {
        // Only a page written after this moment counts, so a stale page from an earlier run can't
        // be mistaken for a fresh one; two seconds absorbs timestamp coarseness.
        var started = DateTime.Now.AddSeconds(-2); // a little clock slack: the page must be newly written
        var folder = Path.GetDirectoryName(generator)!;
        // The py launcher is tried first with -3 to pick Python 3; plain python is the fallback
        // when no launcher exists.
        foreach (var (command, args) in new[] { ("py", new[] { "-3", GeneratorName }), ("python", new[] { GeneratorName }) })
        {
            int code;
            string trouble;
            try { (code, _, trouble) = await CliRunner.RunAsync(command, args, prompt: "", folder: folder, cancel: cancel); }
            catch (System.ComponentModel.Win32Exception) { continue; } // the launcher isn't installed
            // 9009 is the exit code the Windows shell gives for an unknown command, so it is
            // treated like a missing launcher and the next command is tried.
            if (code == 9009) continue; // the command wasn't found
            // A real error from the generator stops the loop, since trying another interpreter
            // would only run the same failing script again.
            if (code != 0) return (null, $"the page generator stopped with an error ({code}): {CliRunner.Tail(trouble, 3)}");
            var page = Path.ChangeExtension(logFile, ".html"); // x.log.md paints as x.log.html
            return File.Exists(page) && File.GetLastWriteTime(page) >= started
                ? (page, "")
                : (null, $"the generator ran, but it didn't make {Path.GetFileName(page)} (it may not cover this folder)");
        }
        // Reached only when both commands were missing.
        return (null, "Python wasn't found (it's needed to run the page generator)");
    }
}
