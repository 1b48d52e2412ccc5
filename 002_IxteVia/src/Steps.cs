using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxteVia;

// One step the person is asked to carry out by hand: do this, paste that.
public sealed record StepItem(string Do, string Copy, bool Done);

// A list of steps a reply asked the person to carry out, pinned beside the discussion, where
// they tick each step as done and copy its text when they need it.
public sealed record StepList(string Title, string For, int Source, string By,
    IReadOnlyList<StepItem> Steps, string SourceId = "")
{
    public int DoneCount => Steps.Count(s => s.Done);
    /// <summary>
    /// An empty list never counts as all done.
    /// </summary>
    public bool AllDone => Steps.Count > 0 && Steps.All(s => s.Done);
}

// What the person has done: which steps are ticked. A step is kept by what it is (its list
// and its words), not where it sits, so ticks survive a list being re-sent.
public sealed class StepState
{
    // "{list title}\n{step}", both normalised, so a step reads as done under any list that still has it.
    public HashSet<string> Done { get; init; } = new(StringComparer.Ordinal);
    // Lists the person has taken off the board, kept by title and the message they came from.
    public HashSet<string> Cleared { get; init; } = new(StringComparer.Ordinal);
}

// Steps.cs, read a reply's ```steps block into lists the person works through by hand: pinned
// beside the discussion, each with a checkbox and a copy button, ticks saved on the server.
public static class Steps
{
    public const int MaxSteps = 20;

    // Added to the other guides in the prompt. It teaches the block, that replies to this
    // person, and keeps quiet when there is nothing of theirs to carry out.
    public static string Instructions(string person) =>
        $"When you give {person} steps to carry out by hand (fill in a form, paste text somewhere, " +
        $"click through settings, run a command in their own terminal), put the steps in one fenced " +
        $"block that starts with ```steps and holds only JSON, in exactly this shape: " +
        $"{{\"list\":\"short name\",\"steps\":[{{\"do\":\"what to do, in one line\",\"copy\":\"the exact text to paste, " +
        $"or empty\"}}]}}. Don't also write the steps out: ZenrilioAI shows the block as a numbered list in the chat and " +
        $"pins it beside the discussion, where {person} ticks each step and copies its text. To correct or add to " +
        $"a list, send the whole list again with the same name; it replaces the old one. Copy the steps you " +
        $"don't change word for word, so their ticks stay. " +
        $"Use it only for steps {person} does by hand, not for your own work or a plan; at most {MaxSteps} steps " +
        $"a list. If a step is for someone else in the discussion, add \"for\":\"their name\" next to \"list\".";

    // Lists those messages asked for, one per title: a list sent again, or one the replies
    // went back to, keeps its old ticks (matched on its step text). Titles the person has
    // cleared are left off, so they stay off.
    public static IReadOnlyList<StepList> From(
        IReadOnlyList<ChatMessage> messages, StepState state, string person)
    {
        var lists = new List<StepList>();
        IReadOnlyList<string>? sourceIds = null;  // message ids, computed once on the first list
        for (var i = 0; i < messages.Count; i++)
        {
            var message = messages[i];
            if (message.Kind != MessageKind.Agent) continue;
            // The message's position in the whole conversation is kept as the source, and it also
            // indexes sourceIds, so both must count the same messages.
            foreach (var list in Read(message.Text, person, source: i, by: message.Speaker))
            {
                // Message ids are worked out only once a list is found, so chats with no steps
                // never pay for it.
                sourceIds ??= MessageIds.For(messages);
                var marked = list with
                {
                    // A step with only text to paste is ticked under that text, so such steps don't share one tick.
                    Steps = list.Steps.Select(s => s with { Done = Ticked(state, list.Title, s.Do.Length > 0 ? s.Do : s.Copy) }).ToList(),
                    SourceId = sourceIds[i]
                };
                // A later list with the same title replaces the earlier one in place, so the board
                // keeps the order in which each title first appeared.
                var at = lists.FindIndex(l => Same(l.Title, list.Title));
                if (at >= 0) lists[at] = marked;
                else lists.Add(marked);
            }
        }
        // Cleared lists are dropped only after the merge, so a later message with the same title
        // replaces the cleared list first and is then checked against its own key.
        lists.RemoveAll(l => state.Cleared.Contains(ClearKey(l)));
        return lists;
    }

    // Every steps list in one message, as written (without tick state). A block whose JSON is
    // broken or holds no steps is ignored. A list with no "for" is for the person it is read for.
    public static IEnumerable<StepList> Read(string text, string person, int source = -1, string by = "")
    {
        // Carriage returns are removed so the pattern only has to match "\n" line breaks.
        foreach (Match block in Block.Matches(text.Replace("\r", "")))
        {
            var list = Parse(block.Groups["json"].Value, person, source, by);
            if (list is not null) yield return list;
        }
    }

    static StepList? Parse(string json, string person, int source, string by)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var title = Text(root, "list");
            // An untitled list falls back to "Steps", so every untitled list in the discussion
            // shares one title and replaces the previous one.
            if (title.Length == 0) title = "Steps";
            var target = Text(root, "for");

            var steps = new List<StepItem>();
            if (root.TryGetProperty("steps", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                // A step may be given as a bare string as well as an object; any other kind
                // becomes empty and is filtered out.
                foreach (var step in list.EnumerateArray().Select(s => s.ValueKind switch
                {
                    JsonValueKind.Object => new StepItem(Text(s, "do"), Text(s, "copy"), false),
                    JsonValueKind.String => new StepItem(s.GetString()!.Trim(), "", false),
                    _ => new StepItem("", "", false)
                }).Where(s => s.Do.Length > 0 || s.Copy.Length > 0).Take(MaxSteps))
                    steps.Add(step);
            }
            // A block with no usable steps is treated as no list at all, the same as broken JSON.
            return steps.Count == 0 ? null
                : new StepList(title, target.Length > 0 ? target : person, source, by, steps);
        }
        catch (JsonException) { return null; }
    }

    // A steps block as the web chat shows it: the list written out, like a code block.
    public static string ForChat(string text, string person)
    {
        // This quick check skips the regex for the usual reply that has no block.
        if (!text.Contains("```steps", StringComparison.Ordinal)) return text;
        return Block.Replace(text.Replace("\r", ""), block =>
        {
            var list = Parse(block.Groups["json"].Value, person, -1, "");
            // If the JSON is broken, the block is left as written, so the reply still shows its
            // text.
            if (list is null) return block.Value;
            var sb = new StringBuilder();
            // The "for" note is left off when there is no person or the list is theirs.
            sb.Append($"**📋 {list.Title}**{(person.Length == 0 || Same(list.For, person) ? "" : " (for " + list.For + ")")} · pinned beside the discussion\n\n");
            for (var n = 0; n < list.Steps.Count; n++)
            {
                var step = list.Steps[n];
                sb.Append($"{n + 1}. {(step.Do.Length > 0 ? step.Do : "Paste:")}\n");
                if (step.Copy.Length > 0) sb.Append(Fenced(step.Copy, "   "));
            }
            return sb.ToString().TrimEnd('\n');
        });
    }

    // The lists and their ticks, for the prompt, so the reply is not asked about what is done.
    public static string ForPrompt(IReadOnlyList<StepList> lists, string person)
    {
        if (lists.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine($"Steps pinned beside the discussion ([x] = {person} has ticked it as done):");
        foreach (var list in lists)
        {
            // Lists for someone else are marked, so the reply can tell whose steps are whose.
            sb.AppendLine($"- \"{list.Title}\"{(Same(list.For, person) ? "" : " (for " + list.For + ")")}, {list.DoneCount} of {list.Steps.Count} done:");
            for (var n = 0; n < list.Steps.Count; n++)
                sb.AppendLine($"  {n + 1}. [{(list.Steps[n].Done ? "x" : " ")}] {OneLine(list.Steps[n].Do.Length > 0 ? list.Steps[n].Do : list.Steps[n].Copy)}");
        }
        return sb.ToString();
    }

    // A list as the Show again line posts it: the message block shape, carrying its ticks:
    // all of them, or one step of it.
    public static string Again(StepList list, int? step = null)
    {
        var sb = new StringBuilder();
        sb.Append($"📋 **{list.Title}**, again ({list.DoneCount} of {list.Steps.Count} done)\n\n");
        for (var n = 0; n < list.Steps.Count; n++)
        {
            // With a step given, only that step is written, but the header still counts every
            // step.
            if (step is not null && n != step) continue;
            var item = list.Steps[n];
            sb.Append($"{n + 1}. {(item.Done ? "✓ " : "")}{(item.Do.Length > 0 ? item.Do : "Paste:")}\n");
            if (item.Copy.Length > 0) sb.Append(Fenced(item.Copy, "   "));
        }
        return sb.ToString().TrimEnd('\n');
    }

    // The board the people work from, after the cast's circles. Each step has a checkbox and,
    // when it has text to paste, a copy button, which carries the step's text the way the
    // Copy buttons under posts do. A list's source chip jumps back to the message it came from.
    // Hostless read only (guest not null): checkboxes and copy buttons show as static marks.
    public static string Html(IReadOnlyList<StepList> lists, string person, string? guest = null)
    {
        if (lists.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var list in lists)
        {
            // The index comes from reference identity, because records with equal values would
            // make value equality match the wrong list.
            var index = IndexIn(lists, list);
            sb.Append($"<section class=\"card steps{(list.AllDone ? " done" : "")}\"><h3>📋 {E(list.Title)}" +
                $" <span class=\"state\">· {list.DoneCount} of {list.Steps.Count} done" +
                (guest is null && !Same(list.For, person) ? " · for " + E(list.For) : "") +
                "</span></h3><ol class=\"steplist\">");
            for (var n = 0; n < list.Steps.Count; n++)
            {
                var step = list.Steps[n];
                // Buttons send "list:step" positions into the list passed in here, so the server
                // must resolve them against the same list order.
                var id = $"{index}:{n}";
                sb.Append($"<li class=\"{(step.Done ? "ticked" : "")}\">");
                sb.Append(guest is null
                    ? $"<button class=\"tick\" data-act=\"tick\" data-step=\"{id}\" title=\"{(step.Done ? "Mark as not done" : "Mark as done")}\">{(step.Done ? "☑" : "☐")}</button>"
                    : $"<span class=\"tick\">{(step.Done ? "☑" : "☐")}</span>");
                sb.Append($"<span class=\"do\">{E(step.Do.Length > 0 ? step.Do : "Paste:")}</span>");
                if (step.Copy.Length > 0)
                    sb.Append($"<div class=\"paste\"><pre>{E(step.Copy)}</pre>" +
                        (guest is null ? $"<button class=\"copy\" data-act=\"copy\" data-step=\"{id}\" title=\"Copy this text\">Copy</button>" : "") +
                        "</div>");
                sb.Append("</li>");
            }
            sb.Append("</ol><div class=\"stepbar\">");
            if (list.Source >= 0)
                sb.Append($"<a class=\"src\" data-ref=\"{list.Source}\" title=\"Show the message this list comes from\">{E(list.By.Length > 0 ? list.By : "source")} ↗</a>");
            if (guest is null)
                sb.Append($"<button class=\"mini\" data-act=\"again\" data-list=\"{index}\" title=\"Post the list again at the bottom of the chat\">Show again</button>" +
                    $"<button class=\"mini\" data-act=\"clear\" data-list=\"{index}\" title=\"Take this list off the board (the message stays in the discussion)\">Clear</button>");
            sb.Append("</div></section>");
        }
        return sb.ToString();
    }

    // A step counts as done if it has been ticked here, or under the same list with nearly
    // the same words (fuzzy, so re-worded steps carry).
    static bool Ticked(StepState state, string list, string step)
    {
        if (state.Done.Contains(Key(list, step))) return true;
        // Fuzzy matches only look at ticks under the same normalised list title, so a similar step
        // in another list stays unticked.
        var prefix = Norm(list) + "\n";
        var words = Words(step);
        // Steps of fewer than three words only match exactly; short steps share too many words to
        // be matched loosely.
        return words.Count >= 3
            && state.Done.Any(k => k.StartsWith(prefix, StringComparison.Ordinal)
                && Similar(words, Words(k[prefix.Length..])));
    }

    static bool Similar(HashSet<string> a, HashSet<string> b)
    {
        // The stored key needs three words as well, so both sides of a fuzzy match have at least
        // three.
        if (b.Count < 3) return false;
        // Overlap is measured against the smaller set, so a step that only gains or loses words
        // still matches. Example: 4 words against 6 with all 4 shared gives 4 >= 0.85 × 4 and
        // counts as ticked.
        return a.Count(b.Contains) >= 0.85 * Math.Min(a.Count, b.Count);
    }

    static HashSet<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), "[\\p{L}\\p{N}]+").Cast<Match>()
        .Select(m => m.Value).ToHashSet(StringComparer.Ordinal);

    public static string Key(string list, string step) => Norm(list) + "\n" + Norm(step);
    /// <summary>
    /// Clearing is tied to the source message as well as the title, so the same list sent again in
    /// a later message shows up again.
    /// </summary>
    public static string ClearKey(StepList list) => Norm(list.Title) + "\n" + list.SourceId;

    internal static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim() : "";

    /// <summary>
    /// The fence must sit at the start of its own lines, and the lazy match ends each block at the
    /// first closing fence, so one message can hold several blocks.
    /// </summary>
    static readonly Regex Block = new("```steps[ \\t]*\\n(?<json>.*?)\\n[ \\t]*```",
        RegexOptions.Singleline | RegexOptions.Compiled);

    static int IndexIn(IReadOnlyList<StepList> lists, StepList list)
    {
        for (var i = 0; i < lists.Count; i++)
            if (ReferenceEquals(lists[i], list)) return i;
        return -1;
    }

    // Pasteable text in a fence that backticks inside it can't close.
    static string Fenced(string text, string indent)
    {
        // If the text holds triple backticks, a tilde fence is used so the paste cannot close its
        // own fence early.
        var fence = text.Contains("```", StringComparison.Ordinal) ? "~~~~" : "```";
        return $"{indent}{fence}paste\n{string.Join("\n", text.Split('\n').Select(l => indent + l))}\n{indent}{fence}\n";
    }

    /// <summary>
    /// Keys are lower-cased and whitespace is collapsed, so changes in case or spacing keep a tick.
    /// </summary>
    static string Norm(string text) => Regex.Replace(text.Trim().ToLowerInvariant(), "\\s+", " ");
    static string OneLine(string text) => Regex.Replace(text.Trim(), "\\s+", " ");
    /// <summary>
    /// Names and titles are compared ignoring case and surrounding spaces, while Norm also
    /// collapses spaces inside.
    /// </summary>
    static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    static string E(string text) => WebUtility.HtmlEncode(text);
}
