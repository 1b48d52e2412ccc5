namespace IxteVia;

/// <summary>CatchUp across every AI conversation on the machine (Claude Code, Codex, and
/// ZenrilioAI's own), going AFTER a cutoff: a "since you last looked" picture, not the whole story.
/// One conversation with the messages it gained since the cutoff.</summary>
public sealed record CatchUpItem(PastConversation Conversation, IReadOnlyList<PastMessage> Messages);

public static class CatchUp
{
    internal static string Opener(PastConversation c) => $"=== {c.Source}: {c.Title}{(c.Where.Length > 0 ? " (" + c.Where + ")" : "")} ===\n\n";

    internal static string Line(PastMessage m) => $"{m.Who} ({m.At:MMM d, h:mm tt}): {m.Text}\n\n";

    /// <summary>
    /// Everything after since, where there is anything: conversations whose file has been written since the cutoff,
    /// with only their messages at or after it, oldest-first within each, newest first overall.
    /// <paramref name="current"/> is the discussion already open: that is already in the AI's window, so it is
    /// left out.
    /// </summary>
    public static IReadOnlyList<CatchUpItem> Since(DateTime since, string userName, string discussions,
        Func<string, SavedDiscussion?> parse, string? current, CancellationToken cancel)
    {
        var items = new List<CatchUpItem>();

        foreach (var c in Conversations.ClaudeCode().Concat(Conversations.Codex()))
        {
            cancel.ThrowIfCancellationRequested();
            // The file's write time is checked before any parsing, so a file untouched since the
            // cutoff is never read at all.
            if (File.GetLastWriteTime(c.File) < since) continue;
            try
            {
                var mine = Conversations.Messages(c, userName)
                    .Where(m => m.At != default && m.At >= since).ToList();
                if (mine.Count > 0) items.Add(new CatchUpItem(c, mine));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // ZenrilioAI's own autosaved transcripts alongside the outside ones: one of its conversations is as much a
        // record of what was done as any session in ~/.claude is, and that is the whole point of catching up.
        string[] discs;
        try { discs = Directory.Exists(discussions) ? Directory.GetFiles(discussions, "*.md") : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { discs = Array.Empty<string>(); }
        foreach (var f in discs)
        {
            cancel.ThrowIfCancellationRequested();
            var modified = File.GetLastWriteTime(f);
            if (modified < since) continue;
            // Paths are compared in full form and ignoring case, so a relative or differently
            // cased path to the open discussion still matches it.
            if (current != null && string.Equals(Path.GetFullPath(f), Path.GetFullPath(current),
                StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var d = parse(File.ReadAllText(f));
                if (d == null) continue;
                // Only human and assistant messages are kept; any other kind is not part of what
                // was said.
                var mine = d.Messages.Where(m => m.At >= since && m.Kind is MessageKind.User or MessageKind.Agent)
                    .Select(m => new PastMessage(m.At, m.Speaker, m.Text)).ToList();
                if (mine.Count > 0) items.Add(new CatchUpItem(
                    new PastConversation("ZenrilioAI", Path.GetFileNameWithoutExtension(f), d.Folder ?? "",
                        modified, new FileInfo(f).Length, f, -1, null), mine));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Messages[^1] is the newest message of each item and always exists, because items are
        // only added with at least one message.
        return items.OrderByDescending(i => i.Messages[^1].At).ToList();
    }

    /// <summary>
    /// Text for the AI, separated per conversation first so one busy transcript cannot crowd the rest out,
    /// and the newest ends of every conversation before the oldest ones: what settled recently is what matters, and
    /// when the budget is reached it is the old ends that go.
    /// </summary>
    public static string Text(IReadOnlyList<CatchUpItem> items, int maxChars)
    {
        // Integer division can drop the odd character of the budget, and what is dropped is then given to no one
        // instead of to everyone: an exact split of the remainder.
        var lengths = items.Select(i => Opener(i.Conversation).Length + i.Messages.Sum(m => Line(m).Length)).ToArray();
        // Conversations are ranked shortest first, so short ones take only what they need and pass
        // the rest on. For example, with maxChars 1000 and lengths 100, 600 and 900, the shares
        // are 100, then min(600, 900/2)=450, then 450.
        var ranked = lengths.Select((length, index) => (length, index))
            .OrderBy(x => x.length).Select((x, rank) => (x.index, rank)).ToArray();
        var budget = new int[items.Count];
        var left = maxChars;
        foreach (var (i, rank) in ranked)
        {
            // items.Count - rank is at least 1 here, so the division never divides by zero.
            budget[i] = Math.Min(lengths[i], left / (items.Count - rank));
            left -= budget[i];
        }

        var text = new System.Text.StringBuilder();
        for (var j = 0; j < items.Count; j++)
        {
            var open = Opener(items[j].Conversation);
            text.Append(open);
            var kept = new List<string>();
            // This can go negative when the share is smaller than the opener, and then no whole
            // line fits.
            var leftHere = budget[j] - open.Length;
            foreach (var m in items[j].Messages.Reverse())
            {
                var line = Line(m);
                if (line.Length > leftHere)
                {
                    // The newest message is still shown, cut to at least 400 characters, even if
                    // that goes past the share. The total text can therefore exceed maxChars. A
                    // message no longer than that is kept whole, with no mark.
                    if (kept.Count == 0)
                        kept.Add(line.Length <= Math.Max(leftHere, 400) ? line
                            : line[..Math.Max(leftHere, 400)].TrimEnd() + " […the rest of this message is left out for length]\n\n");
                    break;
                }
                kept.Add(line);
                leftHere -= line.Length;
            }
            if (kept.Count < items[j].Messages.Count)
                text.Append($"[{items[j].Messages.Count - kept.Count} earlier message(s) from this conversation left out for length]\n\n");
            // Lines were gathered newest first; reversing them restores oldest-first order within
            // the conversation.
            kept.Reverse();
            foreach (var line in kept) text.Append(line);
        }
        // Trim removes the trailing blank lines left after the last message.
        return text.ToString().Trim();
    }
}
