using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxteVia;

/// <summary>Looks back at past conversations — real ones already sitting on this
/// computer — so they can be picked up instead of inherited.</summary>
public static class Conversations
{
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Its own sessions live among everyone else's, so leaving
    /// them in would let each play show itself as "a conversation you've already had".</summary>
    public static string OwnSessionsFile { get; set; } = Path.Combine(AppInfo.Data, "claude-sessions.json");

    /// <summary>This app writes a prompt into a visible window too, so signing it is the only
    /// way to recognise one and drop it from a list of old conversations.</summary>
    static readonly Regex ZenrilioPrompt = new(
        @"^\s*(" +
        @"You are [^\n,]{1,40}, (taking part in|giving a second opinion in) a ZenrilioAI discussion|" +
        @"You are a helper in a ZenrilioAI discussion|" +
        @"You are [^\n,]{1,40}, (the referee|writing the decision record) of a discussion between|" +
        @"Write [^\n]{1,60}'s work log for|" +
        @"[^\n]{1,60} is catching up: below is what was said in several other conversations|" +
        @"[^\n]{1,60} is bringing an earlier conversation, "".*"", into a ZenrilioAI discussion" +
        @")",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<PastConversation> ClaudeCode()
    {
        // Ids this app recorded for its own sessions; their files are left out of the list.
        var own = ClaudeSessions.Ids(OwnSessionsFile);
        return Files(Path.Combine(Home, ".claude", "projects"), "*.jsonl")
                   .Where(f => !own.Contains(Path.GetFileNameWithoutExtension(f)))
                   .Select(f => Describe(f, "Claude Code"))
                   .OfType<PastConversation>().OrderByDescending(c => c.At).ToList();
    }

    public static IReadOnlyList<PastConversation> Codex()
    {
        var own = ClaudeSessions.Ids(OwnSessionsFile);
        return Files(Path.Combine(Home, ".codex", "sessions"), "*.jsonl")
                   .Where(f => !own.Any(id => Path.GetFileNameWithoutExtension(f).EndsWith(id, StringComparison.OrdinalIgnoreCase)))
                   .Select(f => Describe(f, "Codex"))
                   .OfType<PastConversation>().OrderByDescending(c => c.At).ToList();
    }

    /// <summary>
    /// One file that somebody saved and gave us to read — for conversations
    /// nothing on this computer kept. An array of ChatGPT's or of Claude's
    /// conversation exports; each conversation found remembers which item
    /// of the array it is, because there is no file per conversation to
    /// point at, as Codex and Claude Code have.
    /// </summary>
    public static IReadOnlyList<PastConversation> FromExport(string file)
    {
        var all = new List<PastConversation>();
        using var root = JsonDocument.Parse(File.ReadAllText(file));
        // Both ChatGPT and Claude exports are a top-level array; anything else is refused before
        // any item is looked at.
        if (root.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("That isn't a conversations.json from a ChatGPT or Claude export.");
        var index = 0;
        foreach (var each in root.RootElement.EnumerateArray())
        {
            // A mapping marks a ChatGPT conversation and chat_messages a Claude one; an item with
            // neither is skipped but still counted, so Index keeps matching its position in the
            // array.
            if (each.TryGetProperty("mapping", out _))
                all.Add(new PastConversation("ChatGPT", Str(each, "title") ?? "(untitled)", "chatgpt.com",
                    each.TryGetProperty("update_time", out var stamp) && stamp.ValueKind == JsonValueKind.Number
                        ? DateTimeOffset.FromUnixTimeMilliseconds((long)(stamp.GetDouble() * 1000)).LocalDateTime : default,
                    each.GetRawText().Length, file, index));
            else if (each.TryGetProperty("chat_messages", out _))
                all.Add(new PastConversation("Claude", Str(each, "name") is { Length: > 0 } name ? name : "(untitled)", "claude.ai",
                    DateTime.TryParse(Str(each, "updated_at"), out var at) ? at : default,
                    each.GetRawText().Length, file, index));
            index++;
        }
        // A file with no recognised conversation is refused rather than shown as an empty list.
        if (all.Count == 0) throw new InvalidDataException("That file has no ChatGPT or Claude conversations in it.");
        return all.OrderByDescending(c => c.At).ToList();
    }

    /// <summary>The readable text of a past conversation.</summary>
    public static string Text(PastConversation c, string userName)
    {
        // Pasted text has no roles to label, so it is returned as it stands.
        if (c.Source == "Pasted") return (c.Pasted ?? "").Trim();
        var text = new StringBuilder();
        foreach (var message in Messages(c, userName))
            text.Append(message.Who).Append(": ").AppendLine(message.Text).AppendLine();
        return text.ToString().Trim();
    }

    /// <summary>The messages of a past conversation, in order.</summary>
    /// <remarks>
    /// Injected context is written as a user message in these files, so it is skipped.
    /// </remarks>
    public static IEnumerable<PastMessage> Messages(PastConversation c, string userName, Func<string, bool>? mayHold = null)
    {
        switch (c.Source)
        {
            case "Pasted":
                if (!string.IsNullOrWhiteSpace(c.Pasted)) yield return new PastMessage(c.At, "Pasted", c.Pasted.Trim());
                break;
            case "Claude Code":
                foreach (var line in Lines(c.File, mayHold))
                {
                    var type = Str(line, "type");
                    if (type is not ("user" or "assistant")) continue;
                    // Meta and sidechain entries are written by the tool rather than said in the
                    // conversation, so they are left out.
                    if (line.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) continue;
                    if (line.TryGetProperty("isSidechain", out var sidechain) && sidechain.ValueKind == JsonValueKind.True) continue;
                    if (!line.TryGetProperty("message", out var message)) continue;
                    var text = Texts(message, "content", "text");
                    // Wrappers are tested only on user messages; an assistant's reply starting
                    // with a tag is kept.
                    if (string.IsNullOrWhiteSpace(text) || (type == "user" && IsWrapper(text))) continue;
                    yield return new PastMessage(When(Str(line, "timestamp")), type == "user" ? userName : "Claude", text.Trim());
                }
                break;
            case "Codex":
                foreach (var line in Lines(c.File, mayHold))
                {
                    if (Str(line, "type") != "response_item") continue;
                    if (!line.TryGetProperty("payload", out var item) || Str(item, "type") != "message") continue;
                    var role = Str(item, "role");
                    var text = Texts(item, "content", "text");
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Any role other than user or assistant, such as system or developer text, is
                    // dropped.
                    if (role == "user" && !IsWrapper(text))
                        yield return new PastMessage(When(Str(line, "timestamp")), userName, text.Trim());
                    else if (role == "assistant")
                        yield return new PastMessage(When(Str(line, "timestamp")), "Codex", text.Trim());
                }
                break;
            case "ChatGPT":
                foreach (var message in ChatGpt(Export(c), userName)) yield return message;
                break;
            case "Claude":
                foreach (var message in Export(c).GetProperty("chat_messages").EnumerateArray())
                {
                    // Claude exports may carry text in a flat field or in content blocks; the flat
                    // field wins when it is not empty.
                    var text = Str(message, "text") is { Length: > 0 } t ? t : Texts(message, "content", "text");
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    yield return new PastMessage(When(Str(message, "created_at")), Str(message, "sender") == "human" ? userName : "Claude", text.Trim());
                }
                break;
        }
    }

    /// <summary>
    /// An unparseable or missing stamp gives default rather than failing the message.
    /// </summary>
    static DateTime When(string? timestamp) => DateTime.TryParse(timestamp, out var at) ? at : default;

    /// <summary>ChatGPT's tree of messages rearranged into the line of them somebody said.</summary>
    /// <remarks>
    /// Only the user's and the assistant's messages with text are kept; tool calls and answers are
    /// left out. JSON gives the nodes in whatever order, so the reading is sorted by stamp rather
    /// than by position.
    /// </remarks>
    static IEnumerable<PastMessage> ChatGpt(JsonElement conversation, string userName)
    {
        var messages = new List<(double At, PastMessage Message)>();
        foreach (var node in conversation.GetProperty("mapping").EnumerateObject())
        {
            if (!node.Value.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) continue;
            var role = message.TryGetProperty("author", out var author) ? Str(author, "role") : null;
            if (role is not ("user" or "assistant")
                || !message.TryGetProperty("content", out var content) || !content.TryGetProperty("parts", out var parts)) continue;
            var text = string.Join("\n", parts.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())).Trim();
            if (text.Length == 0) continue;
            // A node without a numeric stamp sorts at 0, ahead of every stamped message, and gets
            // no date.
            double at = message.TryGetProperty("create_time", out var stamp) && stamp.ValueKind == JsonValueKind.Number ? stamp.GetDouble() : 0;
            messages.Add((at, new PastMessage(at > 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)(at * 1000)).LocalDateTime : default,
                role == "user" ? userName : "ChatGPT", text)));
        }
        // The sort is stable, so unstamped messages keep the order the mapping gave them.
        return messages.OrderBy(m => m.At).Select(m => m.Message);
    }

    /// <summary>Loads the one conversation of an export file that a past conversation points at.</summary>
    static JsonElement Export(PastConversation c)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(c.File));
        // The document is disposed on return, so the element is cloned to outlive it; the whole
        // export is read again for every conversation opened from it.
        return document.RootElement[c.Index].Clone();
    }

    /// <summary>Whether this is a prompt the app wrote, reading the first message.</summary>
    public static bool IsZenrilioPrompt(string firstMessage) => ZenrilioPrompt.IsMatch(firstMessage);

    /// <summary>Reads a conversation's title and where it was without taking it all in.</summary>
    /// <remarks>
    /// Reads from the start, at most 3000 lines, and stops as soon as both a title and the working
    /// directory are known. A custom title wins over the first thing somebody said.
    /// </remarks>
    static PastConversation? Describe(string file, string source)
    {
        try
        {
            var info = new FileInfo(file);
            string? named = null, first = null, directory = null;
            var lines = 0;
            foreach (var line in Lines(file))
            {
                // The cap bounds the cost for very long sessions; a file with no title or
                // directory in its first 3000 lines still gets listed, named by the first thing
                // said if that was seen.
                if (++lines > 3000 || named != null && directory != null) break;
                if (source == "Claude Code")
                {
                    directory ??= Str(line, "cwd");
                    if (Str(line, "type") == "custom-title") { named = Str(line, "customTitle"); continue; }
                    if (first == null && Str(line, "type") == "user" && line.TryGetProperty("message", out var message))
                    {
                        var text = Texts(message, "content", "text");
                        if (text is { Length: > 0 } && !IsWrapper(text)) first = text;
                    }
                }
                else
                {
                    if (Str(line, "type") == "session_meta" && line.TryGetProperty("payload", out var meta)) directory ??= Str(meta, "cwd");
                    else if (first == null && Str(line, "type") == "response_item" && line.TryGetProperty("payload", out var item) && Str(item, "role") == "user")
                    {
                        var text = Texts(item, "content", "text");
                        if (text is { Length: > 0 } && !IsWrapper(text)) first = text;
                    }
                }
            }
            // Only the first real message is tested, so a session this app started is dropped even
            // when a custom title was given to it later.
            if (first is not null && IsZenrilioPrompt(first)) return null;   // written by this app, and shown inside it
            named ??= first;
            if (named is null) return null;                         // empty, or nothing but wrappers
            // Splitting on null with empty entries removed collapses every run of whitespace,
            // newlines included, into one space so a title fits on one line.
            named = string.Join(" ", named.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Titles over 90 characters are cut to 90 and marked with an ellipsis; -1 marks that
            // the file itself is the conversation.
            return new PastConversation(source, named.Length > 90 ? named[..90] + "…" : named,
                                        directory ?? "", info.LastWriteTime, info.Length, file, -1);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Injected context rather than anything somebody said.</summary>
    /// <remarks>
    /// Claude Code also writes the command somebody typed as a user message, but as a tag rather than
    /// enclosing their words, so letting that through would name a conversation /context instead of
    /// what it was about.
    /// </remarks>
    static bool IsWrapper(string text)
    {
        var trimmed = text.TrimStart();
        // A sentence that begins with markup is what they pasted into the question, not the tool's
        // injected context, which starts on the first character.
        if (trimmed.StartsWith("<pasted_content", StringComparison.Ordinal)) return false;
        // Pasted Codex history is not something somebody said, and would otherwise name the conversation.
        if (trimmed.StartsWith("The following is the Codex agent history", StringComparison.Ordinal)) return true;
        // Injected context opens with a lowercase tag on its first character, such as a name
        // followed by a space or closing bracket; an empty text also counts as a wrapper.
        return trimmed.Length == 0 || Regex.IsMatch(trimmed, @"^<[a-z][a-z_-]*[ >]")
            || trimmed.StartsWith("# AGENTS.md", StringComparison.Ordinal)
            || trimmed.StartsWith("Caveat: ", StringComparison.Ordinal);
    }

    /// <summary>Text parts only: tool calls, results, and images are not words and would misread what was said.</summary>
    static string Texts(JsonElement e, string field, string textField)
    {
        if (!e.TryGetProperty(field, out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
        if (c.ValueKind != JsonValueKind.Array) return "";
        // Blocks are kept only when their type is one of the text kinds; anything else, or a text
        // field that is not a string, is left out.
        return string.Join("\n", c.EnumerateArray()
            .Where(b => b.ValueKind == JsonValueKind.Object && Str(b, "type") is "text" or "input_text" or "output_text")
            .Select(b => Str(b, textField)).OfType<string>());
    }

    static IEnumerable<JsonElement> Lines(string file, Func<string, bool>? mayHold = null)
    {
        // Shared read, write and delete let a session be read while its tool is still appending to
        // it or removing it.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only lines opening with a brace can be JSON objects; blank or stray lines are passed
            // over without a parse attempt.
            if (line.Length == 0 || line[0] != '{') continue;
            // The filter sees the raw line before parsing, so lines it refuses cost no JSON work.
            if (mayHold != null && !mayHold(line)) continue;
            JsonDocument parsed;
            // A line cut short by a writer mid-append fails to parse and is skipped rather than
            // ending the read.
            try { parsed = JsonDocument.Parse(line); }
            catch (JsonException) { continue; }
            // The clone is what outlives the using; the parsed document is disposed as soon as the
            // caller asks for the next line.
            using (parsed) yield return parsed.RootElement.Clone();
        }
    }

    /// <summary>Empty when the folder is missing, which is the normal case for a tool that was never used.</summary>
    static IEnumerable<string> Files(string root, string pattern)
    {
        // The listing is materialised inside the try so that errors raised while walking the
        // folders are caught here rather than later by the caller.
        try { return Directory.Exists(root) ? [.. Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories)] : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
