namespace IxteVia;

/// <summary>How the AIs discuss: the postures and reply styles the discussion menu offers, by the
/// ids Symposium words its prompts by.</summary>
internal static class DiscussionControls
{
    /// <summary>One entry of a menu: the id kept in the settings, the name shown and its tip.</summary>
    public sealed record Choice(string Id, string Name, string Tip);

    public static IReadOnlyList<Choice> Postures { get; } =
    [
        new("explore", "Explore", "Thinking out loud: questions, alternatives, hunches and what they're unsure of. No push for a plan."),
        new("balanced", "Balanced", "Reasons and a recommendation, as the question needs."),
        new("plan", "Plan", "Deciding: the recommendation first, then the steps, who does each and by when."),
    ];

    /// <summary>
    /// Free is the empty id, Symposium's own default: no wording about the form of a reply.
    /// </summary>
    public static IReadOnlyList<Choice> ReplyStyles { get; } =
    [
        new("", "Free", "Each AI answers in the form it thinks best."),
        new("grid", "Grid", "Several points in a compact table."),
        new("bullets", "Bullets", "Short bullet points, one point each."),
        new("prose", "Prose", "A few short paragraphs, no tables or headings."),
        new("verdict", "Verdict first", "The answer in one line, then the reasons, briefly."),
    ];

    /// <summary>A saved posture, or balanced when the id is none of them.</summary>
    public static string Posture(string? id) => Postures.Any(c => c.Id == id) ? id! : "balanced";

    /// <summary>A saved reply style, or free when the id is none of them.</summary>
    public static string ReplyStyle(string? id) => ReplyStyles.Any(c => c.Id == id) ? id! : "";

    /// <summary>The name the header shows for a posture.</summary>
    public static string PostureName(string id) => Postures.First(c => c.Id == Posture(id)).Name;

    /// <summary>Puts the discussion in a posture; false, and nothing changed, for an id that is none.</summary>
    public static bool SetPosture(Symposium symposium, string id)
    {
        if (Postures.All(c => c.Id != id)) return false;
        symposium.Posture = id;
        return true;
    }
}
