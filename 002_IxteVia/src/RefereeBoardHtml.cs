/*
 * Builds one HTML fragment string from a referee board snapshot and an optional per-turn change
 * review. ForGuests and Build share one path: a header, then either an empty-state paragraph or
 * cards for the open question, positions, agreed and disputed points and pending decisions, then
 * the review card. A null guest gives the owner's view with Refresh, Undo and clickable decision
 * buttons; a guest name gives a read-only view. Board and review text passes through E before it
 * enters the markup, and the caller's color function picks each name's CSS color.
 */
using System.Net;
using System.Text.Json;

namespace IxteVia;

/// <summary>
/// Renders the Referee panel contents as HTML. Shared by the terminal UI and the website,
/// so the text on the other screen comes from the same code, with the same colors and
/// centered columns.
/// </summary>
public static class RefereeBoardHtml
{
    /// <summary>The board as one guest sees it; "source N" links jump to that transcript line.</summary>
    public static string ForGuests(RefereeBoard? board, string referee, bool updating, string guest,
        ChangeReview? review = null) =>
        Build(board, referee, updating, review, guest, GuestColor);

    /// <summary>Name color like the terminal's (Claude orange, Gemini blue, Codex green).</summary>
    public static string GuestColor(string name)
    {
        // The prefix checks ignore case and run in order, so the first match wins; a name matching
        // no prefix gets the plain text color.
        if (name.StartsWith("Claude", StringComparison.OrdinalIgnoreCase)) return "var(--claude)";
        if (name.StartsWith("Codex", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("GPT", StringComparison.OrdinalIgnoreCase)) return "var(--codex)";
        return name.StartsWith("Gemini", StringComparison.OrdinalIgnoreCase)
            ? "var(--gemini)"
            : "var(--text)";
    }

    /// <summary>The shared build; <paramref name="color"/> decides how each guest name is colored.</summary>
    public static string Build(RefereeBoard? board, string referee, bool updating,
        ChangeReview? review, string? guest, Func<string, string> color)
    {
        var sb = new System.Text.StringBuilder();
        // "Updating" takes precedence. With no board the text says a summary follows the next
        // round; otherwise it shows the board's referee and time in 12-hour form, e.g. 3:07 PM.
        var when = updating ? $"{E(referee)} is updating…"
                 : board is null ? $"{E(referee)} · after the next round"
                 : $"{E(board.Referee)} · updated {board.At:h:mm tt}";
        // Only the owner's view gets Refresh, and it is disabled while an update runs.
        sb.Append($"<div class=\"head\"><h2>Referee board</h2><span>{when}</span>"
                  + (guest is null ? $"<button class=\"refresh\" data-act=\"refresh\" {(updating ? "disabled" : "")}>Refresh</button>" : "")
                  + "</div>");

        var who = guest is null ? "you" : E(guest);
        // With no board yet, the review card still renders above the explanatory paragraph, so an
        // editor turn can be reviewed before any summary exists.
        if (board is null)
        {
            sb.Append(ReviewCard(review, guest is not null, color));
            sb.Append($"<p class=\"empty\">{E(referee)} sums up the discussion here after each round: what's on the table, where each AI stands, what they agree and disagree on, and what's waiting for {who}.</p>");
            return sb.ToString();
        }

        sb.Append($"<section class=\"card\"><h3>On the table</h3><div class=\"q\">{E(board.OnTheTable)}</div></section>");

        // Empty Positions or Agreed/Disputed lists drop their whole card, while the Waiting card
        // always renders, with "Nothing right now" when empty.
        if (board.Positions.Count > 0)
        {
            sb.Append("<section class=\"card\"><h3>Positions</h3><table>");
            foreach (var p in board.Positions)
                sb.Append($"<tr><td class=\"n\" style=\"color:{color(p.Who)}\">{E(p.Who)}</td><td>{E(p.Text)}{Refs(p.Refs)}</td></tr>");
            sb.Append("</table></section>");
        }

        if (board.Agreed.Count + board.Disputed.Count > 0)
        {
            sb.Append("<section class=\"card\"><h3>Agreed / Disputed</h3><ul>");
            foreach (var a in board.Agreed)
                sb.Append($"<li><span class=\"tag agree\">Agreed</span>{E(a.Text)}{Refs(a.Refs)}</li>");
            foreach (var d in board.Disputed)
                sb.Append($"<li><span class=\"tag dispute\">Disputed</span>{E(d.Text)}{Refs(d.Refs)}</li>");
            sb.Append("</ul></section>");
        }

        sb.Append($"<section class=\"card wait\"><h3>Waiting on {who}</h3>");
        if (board.Waiting.Count == 0) sb.Append("<div class=\"muted\">Nothing right now.</div>");
        foreach (var d in board.Waiting)
        {
            sb.Append($"<div class=\"dq\">{E(d.Question)}{Refs(d.Refs)}</div>");
            // Guests get inert spans and the owner gets buttons. Recommended is compared by index,
            // so a value outside the option range marks no option as suggested.
            if (d.Options.Count > 0 && guest is not null)
                sb.Append("<div class=\"choices\">" + string.Concat(d.Options.Select((o, i) =>
                    $"<span class=\"opt{(i == d.Recommended ? " rec" : "")}\">{E(o)}{(i == d.Recommended ? " <span>(suggested)</span>" : "")}</span>")) + "</div>");
            else if (d.Options.Count > 0)
            {
                sb.Append("<div class=\"choices\">");
                for (var i = 0; i < d.Options.Count; i++)
                {
                    // JSON payload inside a double-quoted attribute: HTML-encoded so a
                    // decision option containing a quote can't escape the attribute and
                    // inject markup/handlers; the client JSON.parses the decoded value.
                    var payload = E(JsonSerializer.Serialize([d.Question, d.Options[i]],
                        ZenrilioJson.Default.StringArray));
                    sb.Append($"<button data-opt=\"{payload}\" class=\"{(i == d.Recommended ? "rec" : "")}\" " +
                        "title=\"Puts this answer in your message box; nothing is sent until you send it\">" +
                        $"{E(d.Options[i])}{(i == d.Recommended ? " <span>(suggested)</span>" : "")}</button>");
                }
                sb.Append("</div>");
            }
        }
        sb.Append("</section>");

        sb.Append(ReviewCard(review, guest is not null, color));
        sb.Append("<p class=\"foot\">The referee only sums up; it doesn't take part. Click ↗ to see where a line comes from in the discussion.</p>");
        return sb.ToString();
    }

    private static string E(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Emits one ↗ link per reference with the transcript line number in data-ref; an empty list
    /// adds nothing.
    /// </summary>
    private static string Refs(IReadOnlyList<int> refs) =>
        string.Concat(refs.Select(i => $"<a class=\"src\" data-ref=\"{i}\" title=\"Show where this comes from in the discussion\">↗</a>"));

    /// <summary>The per-turn review: status, each file, how each AI reviewed it.</summary>
    private static string ReviewCard(ChangeReview? review, bool forGuest, Func<string, string> color)
    {
        // A null review yields no card, so callers can pass null freely.
        if (review is null) return "";
        var sb = new System.Text.StringBuilder();
        // Status precedence: undone, then review switched off, then pending, then concerns; e.g. a
        // reviewed, finished turn with concerns shows "concerns raised".
        var status = review.Turn?.Undone == true ? "undone"
            : !review.Reviewed ? "not reviewed"
            : review.Pending ? "reviewing…"
            : review.Concerns ? "concerns raised" : "all OK";
        sb.Append($"<section class=\"card review{(review.Concerns ? " concern" : "")}\"><h3>Changes to review " +
                  $"<span class=\"state\">· {E(review.Editor)} · {review.At:h:mm tt} · {status}</span></h3><table>");
        foreach (var file in review.Files)
        {
            // For each file, every listed reviewer gets a verdict. It is "…" until their review
            // arrives and "couldn't review" on failure. Otherwise it is a concern with its note
            // when that file's verdict has Ok false, and OK in all other cases, including when the
            // file has no verdict.
            var verdicts = !review.Reviewed ? "<span class=\"wait\">second opinion is off (Settings)</span>"
                : review.Reviewers.Count == 0 ? "<span class=\"wait\">nobody to review</span>"
                : string.Join(" · ", review.Reviewers.Select(name =>
                {
                    var tag = $"<span style=\"color:{color(name)}\">{E(name)}</span>";
                    var r = review.Reviews.FirstOrDefault(x => x.Reviewer == name);
                    if (r is null) return tag + " <span class=\"wait\">…</span>";
                    // A negative Note means there is no transcript line to link, so no link is
                    // added.
                    var note = r.Note >= 0 ? $"<a class=\"src\" data-ref=\"{r.Note}\" title=\"Show the review in the discussion\">review ↗</a>" : "";
                    if (r.Failed) return tag + " <span class=\"bad\">couldn't review</span>" + note;
                    var v = r.Files.FirstOrDefault(x => x.File == file.Path);
                    return v is { Ok: false } ? tag + " <span class=\"bad\">Concern:</span> " + E(v.Note) + note
                                              : tag + " <span class=\"ok\">OK</span>" + note;
                }));
            sb.Append($"<tr><td class=\"f\">{E(file.Path)}<div class=\"k\">{E(file.Kind)}</div></td><td>{verdicts}</td></tr>");
        }
        sb.Append("</table>");
        // Undo is shown only in the owner's view and only for a turn not yet undone; a null Turn
        // shows no button.
        if (review.Turn is { Undone: false } && !forGuest)
            sb.Append("<button class=\"undo\" data-act=\"undo\" title=\"Put these files back as they were just before this turn (you confirm first)\">↶ Undo this turn</button>");
        sb.Append("<div class=\"foot\">The other AIs review each editor turn before you commit; Commit… asks first if there's a concern.</div></section>");
        return sb.ToString();
    }
}
