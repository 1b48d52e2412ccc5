using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxteVia;

/// <summary>
/// Reminders that notify you at a set time: shown in the terminal (any key) or the website
/// (a popup). The AI can set, list and delete them by writing a fenced "reminder" block.
/// </summary>
public sealed class Reminders
{
    public const string BlockKind = "reminder";

    /// <summary>One reminder: when it's due, what it says, and who set it.</summary>
    public sealed record Reminder(
        string Id,
        DateTime Due,
        string Text,
        string SetBy,
        string Folder,
        DateTime Created,
        bool Shown = false,
        bool Done = false,
        string? CheckId = null,
        string? Repeat = null);

    public static readonly string[] Repeats = ["once", "daily", "weekdays", "weekly", "monthly"];

    /// <summary>The next due time after one that fired: shift a repeating reminder by the rule,
    /// skipping past missed slots (e.g. you were away all week) so it doesn't fire a burst.</summary>
    public static DateTime Next(DateTime due, string? repeat, DateTime now)
    {
        // The loop runs at least once, so the result is always after both due and now. For
        // example, daily with due Mon 9:00 and now Thu 12:00 gives Fri 9:00. Weekdays moves Fri
        // and Sat to Mon, and Sun by one day to Mon. Monthly uses AddMonths, so Jan 31 becomes Feb
        // 28 or 29 and stays on that day afterwards. Any other repeat value lands a century away,
        // which in practice means never.
        var d = due;
        do
        {
            d = repeat switch
            {
                "daily" => d.AddDays(1),
                "weekdays" => d.AddDays(d.DayOfWeek == DayOfWeek.Friday ? 3 : d.DayOfWeek == DayOfWeek.Saturday ? 2 : 1),
                "weekly" => d.AddDays(7),
                "monthly" => d.AddMonths(1),
                _ => now.AddYears(100) // "once": no next
            };
        }
        while (d <= now);
        return d;
    }

    private readonly string _file;
    private List<Reminder> _all;

    public Reminders(string file)
    {
        _file = file;
        _all = Load(file);
    }

    /// <summary>All reminders, soonest first.</summary>
    public IReadOnlyList<Reminder> All =>
        _all.OrderBy(r => r.Done).ThenBy(r => r.Due).ToList();

    public Reminder Add(DateTime due, string text, string setBy, string folder,
        string? checkId = null, string? repeat = null)
    {
        // The Id is the first 8 hex characters of a new GUID. "once" is stored as null, so a null
        // Repeat is the only one-shot marker elsewhere.
        var r = new Reminder(Guid.NewGuid().ToString("N")[..8], due, text.Trim(), setBy, folder,
            DateTime.Now, CheckId: checkId, Repeat: repeat is null or "once" ? null : repeat);
        _all.Add(r);
        Save();
        return r;
    }

    public void Update(Reminder reminder)
    {
        // The entry is replaced by Id. An unknown Id changes nothing but still rewrites the file.
        _all = _all.Select(r => r.Id == reminder.Id ? reminder : r).ToList();
        Save();
    }

    public void Delete(string id)
    {
        _all.RemoveAll(r => r.Id == id);
        Save();
    }

    /// <summary>Unshown reminders whose time has come, oldest first. They're marked shown.</summary>
    public IReadOnlyList<Reminder> TakeDue(DateTime now)
    {
        var due = _all
            .Where(r => !r.Done && !r.Shown && r.Due <= now)
            .OrderBy(r => r.Due)
            .ToList();
        if (due.Count > 0)
        {
            // Repeating reminders are never marked Shown; they are moved to their next slot. The
            // returned list still carries the due time that fired.
            _all = _all.Select(r => due.Any(d => d.Id == r.Id)
                ? r.Repeat is null ? r with { Shown = true }       // one-shot: gone
                                   : r with { Due = Next(r.Due, r.Repeat, now) } // repeating: next time
                : r).ToList();
            Save();
        }

        return due;
    }

    /// <summary>
    /// Finds reminder blocks in an AI reply:
    /// <code>```reminder
    /// when: 2026-07-01 09:00
    /// what: buy bread
    /// ```</code>
    /// Each yields the when (null if missing/unreadable) and the text.
    /// </summary>
    public static IEnumerable<(DateTime? When, string Text)> Find(string reply)
    {
        foreach (Match m in Regex.Matches(reply,
                     "```reminder[ \\t]*\\r?\\n(.*?)\\r?\\n```", RegexOptions.Singleline))
        {
            // Line endings are normalized and blank lines dropped, so the first non-empty line is
            // always read as the time.
            var lines = m.Groups[1].Value.Replace("\r\n", "\n").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) continue;

            var whenText = Regex.Replace(lines[0], "^(when|due|date)\\s*:\\s*", "",
                RegexOptions.IgnoreCase);
            var rest = string.Join(" ", lines.Skip(1)).Trim();
            rest = Regex.Replace(rest, "^(what|text)\\s*:\\s*", "", RegexOptions.IgnoreCase);

            // A date-only value becomes 9:00 that day, so "2026-07-01" becomes 2026-07-01 09:00.
            // An explicit "00:00" contains ':' and stays at midnight. Unreadable text gives null,
            // but the block is still yielded.
            DateTime? when = DateTime.TryParseExact(whenText,
                ["yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-dd"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed.TimeOfDay == TimeSpan.Zero && !whenText.Contains(':')
                    ? parsed.AddHours(9) // date only: remind in the morning
                    : parsed
                : null;

            // A block with only a time line uses that line as its text.
            yield return (when, rest.Length > 0 ? rest : lines[0]);
        }
    }

    private void Save()
    {
        try
        {
            // Write failures are silently ignored, so in-memory changes can outlive the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_all, ZenrilioJson.Default.ReminderList));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static List<Reminder> Load(string file)
    {
        try
        {
            // A missing or unreadable file starts an empty list. The next Save then overwrites that
            // file.
            return File.Exists(file)
                ? JsonSerializer.Deserialize(File.ReadAllText(file), ZenrilioJson.Default.ReminderList)
                  ?? new List<Reminder>()
                : new();
        }
        catch (JsonException)
        {
            // A malformed file is set aside under a time-stamped name, so the next Save doesn't
            // overwrite the reminders in it.
            File.Move(file, file + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}");
            return new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
