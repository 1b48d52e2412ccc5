namespace IxteVia.Analysis;

using System.Text.Json;

/// Analyses sit next to the log as one file, named after it. They are not part of the discussion and
/// the discussion must not prepend them as context.
public static class AnalysisStore
{
    public static string FileFor(string folder, string discussionName)
    {
        // Every character that is not allowed in a file name becomes an underscore, so "a/b" is
        // stored as "a_b.analyses.json".
        var safe = string.Concat(discussionName
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(folder, safe + ".analyses.json");
    }

    public static IReadOnlyList<AnalysisResult> Load(string file)
    {
        if (!File.Exists(file)) return Array.Empty<AnalysisResult>();
        try
        {
            // A file that holds the JSON literal null reads as an empty list rather than as a
            // null.
            return JsonSerializer.Deserialize(File.ReadAllText(file), ZenrilioJson.Default.AnalysisList)
                ?? new();
        }
        catch (JsonException)
        {
            // Never throw a saved record away for failing to read one day.
            File.Move(file, file + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}");
            // The unreadable file is set aside under a time-stamped name, so the next save starts
            // a new list without overwriting it.
            return Array.Empty<AnalysisResult>();
        }
    }

    /// Atomic, so a crash mid-save does not leave half a file.
    public static void Save(string file, IReadOnlyList<AnalysisResult> analyses)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing in full to a side file and then moving it over the real one means a reader sees
        // either the old list or the new one.
        var temp = file + ".saving";
        File.WriteAllText(temp, JsonSerializer.Serialize(analyses.ToList(), ZenrilioJson.Default.AnalysisList));
        File.Move(temp, file, overwrite: true);
    }

    public static void Rename(string from, string to)
    {
        // If nothing exists under the old name, there is nothing to move and no error is raised.
        if (File.Exists(from) && !File.Exists(to)) File.Move(from, to);
        // The file already being there is not an error here: whichever copy is already under the
        // new name is kept.
    }
}
