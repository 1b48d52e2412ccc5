using System.Text.RegularExpressions;
using System.Text.Json;

namespace IxteVia;

/// <summary>One match: a line of text someone wrote, where, and when.</summary>
/// <remarks>
/// A hit knows its *neighbourhood*, because a search says a match exists and the
/// reader then wants to work with what is around it — resume that conversation,
/// open that discussion, read the day's decisions, correct or approve a context.
///
/// Carrying the whole conversation rather than a couple of display strings means
/// there is still one shape to act on for each source, and no second match list
/// to keep in step with this one. Null where a source has no such notion.
///
/// <see cref="Source"/> says what kind of place the line was found in, so the UI
/// can show an icon and filter — matching is one pass over everything, but where
/// the reader thinks "Claude Code", "Codex", "discussions" or "notes" is not how
/// the words are arranged.
/// </remarks>
public sealed record SearchHit(
    string Source,
    string Conversation, string Where, DateTime At, string Who, string Text,
    string? Discussion = null,
    PastConversation? Session = null);

/// <summary>Finds a thread, a word or a date across everywhere ZenrilioAI keeps one.</summary>
/// <remarks>
/// "When did we discuss X" is the question a log was never able to answer,
/// because the log throws the conversation away once it has been scored.
///
/// This reads where the conversations themselves are:
///   - the discussions ZenrilioAI saved, both supervised and autonomous;
///   - Claude Code and Codex CLI transcripts;
///   - and the daily log, for what a conversation decided along the way.
///
/// Matching is case-insensitive over the message text as written. Where a query
/// has several terms they must all appear; a quoted string is taken literally.
/// </remarks>
public static class Search
{
    /// <summary>The words and quoted phrases a query asks for.</summary>
    public static IReadOnlyList<string> Terms(string query) =>
        Regex.Matches(query, "\"([^\"]+)\"|(\\S+)").Cast<Match>()
             .Select(m => (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Trim())
             .Where(t => t.Length > 0)
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .ToList();

    /// <summary>Every term appears, anywhere in the text.</summary>
    public static bool Matches(string text, IReadOnlyList<string> terms) =>
        terms.Count > 0 && terms.All(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>The most hits a search returns; the newest are kept.</summary>
    /// <remarks>
    /// A loose query — one character, a common word — matches nearly every line in
    /// an active codebase. A thousand matches is more than anyone reads.
    /// </remarks>
    public const int MaxHits = 1000;

    /// <summary>
    /// Search the ZenrilioAI discussions, the standing contexts, the daily log, and
    /// every ZenrilioAI, Claude Code and Codex CLI conversation on this machine.
    /// </summary>
    /// <remarks>
    /// <paramref name="contextStore"/> is the folder of per-project standing
    /// contexts; each match is reported as the project whose context it belongs to.
    /// A folder the process cannot read is skipped rather than failing the search,
    /// because one transcript we were not allowed to open is not a reason to find
    /// nothing else.
    /// </remarks>
    /// <param name="parse">
    /// Turns the text of one saved discussion into its model.
    /// </param>
    public static IReadOnlyList<SearchHit> Everywhere(
        string query, string userName, string discussions, Func<string, SavedDiscussion?> parse,
        string? contextStore, IProgress<string>? progress, CancellationToken cancel,
        string? logFolder = null)
    {
        var terms = Terms(query);
        var hits = new List<SearchHit>();
        // A query with no terms returns no hits rather than matching everything.
        if (terms.Count == 0) return hits;

        // --- Our own saved discussions (supervised and autonomous) -------------
        progress?.Report("ZenrilioAI discussions…");
        foreach (var file in Safe(() => Directory.GetFiles(discussions, "*.md")))
        {
            cancel.ThrowIfCancellationRequested();
            SavedDiscussion? d;
            // Only read and access failures skip a file. The parse delegate returning null yields
            // no messages.
            try { d = parse(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            // A discussion that parses to null contributes nothing.
            foreach (var m in d?.Messages ?? [])
                if (Matches(m.Text, terms))
                    hits.Add(new SearchHit("ZenrilioAI", Path.GetFileNameWithoutExtension(file), d!.Folder ?? "", m.At, m.Speaker, m.Text, file));
        }

        // --- Standing contexts (per-project, injected into conversations) -----
        // These are what the model is told to treat as truth, so "did we ever
        // decide X" ought to find the decision even after the transcript that
        // produced it has been allowed to lapse. A match reports the approved
        // text on the line that matched, since that is what is injected.
        if (contextStore != null)
        {
            progress?.Report("Standing contexts…");
            foreach (var file in Safe(() => Directory.GetFiles(contextStore, "*.md")))
            {
                cancel.ThrowIfCancellationRequested();
                var lines = Safe(() => File.ReadAllLines(file));
                // The header is the first line Save writes, "<!-- ZenrilioAI standing context for
                // {Folder} -->", so the project name is read back from it. A file without that
                // header falls back to its own file name.
                var header = lines.FirstOrDefault() is { } first ? Regex.Match(first, @"standing context for (.+?) -->") : Match.Empty;
                var where = header.Success ? header.Groups[1].Value : Path.GetFileNameWithoutExtension(file);
                // The header comment says which project this store belongs to; a file without it
                // has approved text on its first line too.
                foreach (var line in lines.Skip(header.Success ? 1 : 0).Where(l => Matches(l, terms)))
                    hits.Add(new SearchHit("Standing context", where, where, File.GetLastWriteTime(file), "approved", line.Trim()));

                // Suggestions awaiting a decision are *not* injected — the model is
                // never shown them by design — so they need their own answer to
                // "where did the model suggest X, and did anyone agree": they live
                // in a sidecar, alongside the store, never in the injected text.
                var pending = Path.ChangeExtension(file, ".pending.json");
                try
                {
                    // A sidecar that is missing, unreadable or malformed costs only the
                    // suggestions; the approved lines above are already added.
                    if (File.Exists(pending))
                        foreach (var p in JsonSerializer.Deserialize<List<ContextProposal>>(
                                     File.ReadAllText(pending), ZenrilioJson.Default.ProposalList) ?? [])
                            if (Matches(p.Text, terms))
                                hits.Add(new SearchHit("Context suggestion", where, where, p.At, p.From, p.Text));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            }
        }

        // --- The daily log: what a discussion decided, even after its transcript
        // has lapsed. One file per day; each matching line is a hit on that day. ---
        if (logFolder != null)
        {
            progress?.Report("the daily log…");
            foreach (var file in Safe(() => Directory.GetFiles(logFolder, "*.md")))
            {
                cancel.ThrowIfCancellationRequested();
                var day = Path.GetFileNameWithoutExtension(file);
                // The log is named for the day it is about, so a note stamped "now"
                // (one from before a changed clock or timezone, say) still reads as
                // what it says on a timeline.
                var date = DateTime.TryParseExact(day, "yyyy-MM-dd", null,
                               System.Globalization.DateTimeStyles.None, out var d)
                    ? d : File.GetLastWriteTime(file);

                // Each matching line is its own hit, dated by the day the file is named for.
                foreach (var block in Safe(() => File.ReadAllLines(file)).Where(l => Matches(l, terms)))
                    hits.Add(new SearchHit("Daily log", day, logFolder, date, "log", block.Trim()));
            }
        }

        // --- Claude Code and Codex CLI transcripts ----------------------------
        // A raw transcript line without the quick-skip word cannot match, so it
        // is not parsed at all.
        var quick = QuickSkipWord(terms);
        // A null filter means no line can be skipped unparsed. That happens when no term has a run
        // of two or more ASCII letters or digits, for example a query of only "é" or "a".
        var keep = quick == null ? (Func<string, bool>?)null : line => line.Contains(quick, StringComparison.OrdinalIgnoreCase);
        foreach (var (engine, load) in new (string Engine, Func<IReadOnlyList<PastConversation>> Load)[]
        {
            ("Claude Code", Conversations.ClaudeCode),
            ("Codex", Conversations.Codex),
        })
        {
            progress?.Report($"{engine} sessions…");
            foreach (var conversation in Safe(load))
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Report($"{engine}: {conversation.Title}");
                try
                {
                    // The filter lets raw lines lacking the quick-skip word be dropped before
                    // parsing. Matches still checks every term afterwards.
                    foreach (var m in Conversations.Messages(conversation, userName, keep))
                        if (Matches(m.Text, terms))
                            hits.Add(new SearchHit(engine, conversation.Title, conversation.Where,
                                m.At == default ? conversation.At : m.At, m.Who, m.Text, Session: conversation));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // Sorting comes before Take, so the MaxHits cap keeps the newest hits across all sources,
        // not the first ones found.
        return hits.OrderByDescending(h => h.At).Take(MaxHits).ToList();
    }

    /// <summary>
    /// The term most likely to appear in a matching transcript line.
    /// </summary>
    /// <remarks>
    /// Matching is all-terms-must-appear, so a raw JSONL line that lacks this word
    /// cannot hold a match and need not be parsed — and parsing is most of the cost.
    /// </remarks>
    public static string? QuickSkipWord(IReadOnlyList<string> terms)
    {
        // JSON may escape "/" and non-ASCII characters in the raw line, so only a
        // run of ASCII letters and digits is safe to look for there.
        return terms
            .SelectMany(t => Regex.Matches(t, "[A-Za-z0-9]{2,}").Cast<Match>().Select(m => m.Value))
            .OrderByDescending(w => w.Length)
            .FirstOrDefault();
    }

    /// <summary>A short window of text around the first hit, with ellipses where we cut.</summary>
    public static string Snippet(string text, IReadOnlyList<string> terms, int width = 160)
    {
        var flat = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        // The window is anchored on the earliest position any term occurs. If no term occurs in
        // the flattened text (for instance across collapsed whitespace), it starts at 0.
        var at = terms.Select(t => flat.IndexOf(t, StringComparison.OrdinalIgnoreCase))
                       .Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // About a third of the window comes before the match. With width 160 and a match at 100,
        // start is 100 - 53 = 47 and up to 160 characters follow.
        var start = Math.Max(0, at - width / 3);
        // Near the end of a short text, len shrinks so Substring never runs past the text's end.
        var len = Math.Min(width, flat.Length - start);
        var s = flat.Substring(start, len);
        // An ellipsis marks each side where text was cut. A text shorter than the width has none.
        return (start > 0 ? "…" : "") + s + (start + len < flat.Length ? "…" : "");
    }

    // A directory that exists but cannot be listed, or a file that disappears
    // between the listing and the read, must cost that file rather than the search.
    private static T[] Safe<T>(Func<T[]> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
    /// <summary>
    /// This overload exists because the transcript loaders return a list rather than an array,
    /// which the generic Safe does not accept.
    /// </summary>
    private static IReadOnlyList<PastConversation> Safe(Func<IReadOnlyList<PastConversation>> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>Something one model suggested the conversation should remember.</summary>
public sealed record ContextProposal(string Id, DateTime At, string From, string Text);

/// <summary>
/// Notes that accompany a conversation and are shown, verbatim, to every
/// model in it, every turn — shared requirements, direction, what has been
/// decided. The only way a model reaches beyond the text of one transcript.
///
/// A model never writes the context itself: asked to change it, what comes
/// back is a proposal, which waits in a sidecar file until a person agrees
/// or declines. Everything that can change what the models are told is
/// someone's choice.
/// </summary>
public sealed class StandingContext
{
    /// <summary>The language a model proposes a change in.</summary>
    public const string BlockKind = "context-update";

    /// <summary>
    /// Singleline lets the body span lines. The lazy match ends each block at the next closing
    /// fence, so two blocks in one reply stay two proposals.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Block =
        new(@"```context-update[ \t]*\r?\n(.*?)```",
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

    private readonly List<ContextProposal> _pending;

    /// <summary>The folder whose shared knowledge this is.</summary>
    public string Folder { get; private init; } = "";

    private StandingContext(string file, string text, List<ContextProposal> pending)
    {
        File = file;
        Text = text;
        _pending = pending;
    }

    /// <summary>The approved text, as shown to the models.</summary>
    public string Text { get; private set; }

    public IReadOnlyList<ContextProposal> Pending => _pending;

    /// <summary>Where the text is kept.</summary>
    public string File { get; }

    /// <summary>
    /// ChangeExtension replaces ".md", so "app-1a2b3c4d.md" pairs with "app-1a2b3c4d.pending.json"
    /// in the same folder.
    /// </summary>
    private string PendingFile => Path.ChangeExtension(File, ".pending.json");

    /// <summary>
    /// The context for the folder this conversation is about.
    /// </summary>
    public static StandingContext Load(string store, string projectFolder)
    {
        // A trailing separator is dropped so "C:\x" and "C:\x\" share one file,
        // and the path is made absolute before it is hashed: hashing
        // "projects" and "../projects" would name two files for one folder.
        // Identity comes from the folder; the 8-character hash only keeps two
        // folders with the same name from sharing a file, and the file's own
        // header names the folder it belongs to, so the store is readable on its own.
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectFolder));
        var name = Path.GetFileName(key);
        // A drive root such as "C:\" has no file name, so it is named "drive". Any character that
        // is not a word character or hyphen becomes "_", so "my app.v2" gives "my_app_v2".
        var slug = Regex.Replace(name is { Length: > 0 } ? name : "drive", @"[^\w\-]", "_");
        // The key is lower-cased before hashing, so two paths that differ only in letter case
        // share one file. The first 8 hex characters are the first 4 bytes of the SHA-256 digest.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToLowerInvariant()))).Substring(0, 8).ToLowerInvariant();
        var file = Path.Combine(store, $"{slug}-{hash}.md");

        // Loaded defensively: a standing context that cannot be read must cost
        // the project its notes, never its conversation.
        var text = "";
        var pending = new List<ContextProposal>();
        var pf = Path.ChangeExtension(file, ".pending.json");
        try
        {
            // Any failure leaves the context empty with nothing pending. A later Save then writes
            // over the context if it was unreadable.
            if (System.IO.File.Exists(file)) text = Body(System.IO.File.ReadAllText(file));
            if (System.IO.File.Exists(pf))
                pending = JsonSerializer.Deserialize<List<ContextProposal>>(
                              System.IO.File.ReadAllText(pf), ZenrilioJson.Default.ProposalList) ?? [];
        }
        catch (Exception)
        {
            // The proposals not read are set aside under a time-stamped name, so the next Save or
            // Propose doesn't write over them.
            try { if (System.IO.File.Exists(pf)) System.IO.File.Move(pf, pf + $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}"); }
            catch (Exception) { }
        }

        // Folder keeps the normalized path, not the hashed lower-case form, so the header shows
        // the folder as written.
        return new StandingContext(file, text, pending) { Folder = key };
    }

    // Discussion contexts live beside the project ones, named by the discussion's
    // own file.
    public static StandingContext ForDiscussion(string store, string discussion)
        => Load(Path.Combine(store, "discussions"), discussion);

    /// <summary>
    /// Carry a saved discussion's notes across when naming changes its file name.
    ///
    /// Without this the text stays at the old name with no file left, so the next
    /// file written under that name — a new conversation on the same topic — is
    /// handed it as though it were that conversation's own.
    /// </summary>
    /// <remarks>Never overwrites what is already at the new name.</remarks>
    public static void MoveDiscussion(string store, string from, string to)
    {
        var a = ForDiscussion(store, from).File;
        var b = ForDiscussion(store, to).File;
        // The context and its pending sidecar move independently. Each moves only if its source
        // exists and nothing is at its destination.
        foreach (var (src, dst) in new[] { (a, b), (Path.ChangeExtension(a, ".pending.json"),
                                                    Path.ChangeExtension(b, ".pending.json")) })
            if (System.IO.File.Exists(src) && !System.IO.File.Exists(dst)) System.IO.File.Move(src, dst);
    }

    /// <summary>The proposals a reply contains, in order.</summary>
    public static IReadOnlyList<string> FindProposals(string reply) =>
        Block.Matches(reply).Cast<Match>()
             .Select(m => m.Groups[1].Value.Trim())
             .Where(t => t.Length > 0)
             .ToList();

    /// <summary>A suggestion from a model, awaiting a person. Nothing the
    /// conversation will be told changes until it is accepted.</summary>
    public ContextProposal Propose(string from, string text)
    {
        // The id is the first 8 hex characters of a new GUID. Save uses it to settle this
        // proposal.
        var p = new ContextProposal(Guid.NewGuid().ToString("N")[..8], DateTime.Now, from, text.Trim());
        _pending.Add(p);
        SavePending();
        return p;
    }

    /// <summary>
    /// Replace the approved text wholesale — the person's own edits, which is
    /// the normal way to keep the context current — and settle the proposals
    /// they were reviewed against. A proposal that arrived while the context
    /// was being reviewed stays pending rather than being silently dropped.
    /// </summary>
    public void Save(string text, IEnumerable<string> decidedIds)
    {
        // Only proposals whose ids are in this set are removed. Any other pending proposal
        // survives the save.
        var decided = decidedIds.ToHashSet();
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        Text = text.Trim();
        // The header written here is what Body strips on load and what Search reads the project
        // name from. Its format must stay in step with both.
        System.IO.File.WriteAllText(File, $"<!-- ZenrilioAI standing context for {Folder} -->\n" + Text + "\n");
        _pending.RemoveAll(p => decided.Contains(p.Id));
        SavePending();
    }

    // The pending list lives outside the context file itself: what models are
    // shown must contain nothing a person has not yet seen.
    private void SavePending()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(PendingFile,
            JsonSerializer.Serialize(_pending, ZenrilioJson.Default.ProposalList));
    }

    // The header comment names the folder the file belongs to; the model reads
    // the rest of it, not the file.
    private static string Body(string text)
    {
        // Only the store's own header is stripped, under either name the product
        // has written it with; any other comment is part of the person's text.
        if ((text.StartsWith("<!-- Zenrilio", StringComparison.Ordinal) ||
             text.StartsWith("<!-- IxteVia", StringComparison.Ordinal)))
        {
            // The header ends at the first newline. A file that is only a header line with no
            // newline is returned whole.
            int end = text.IndexOf('\n');
            if (end >= 0) return text[(end + 1)..].Trim();
        }
        return text.Trim();
    }
}
