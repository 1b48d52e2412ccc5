namespace IxteVia;

/// <summary>Who the next message is for, as logos: one chip an AI switches per message, <c>@all</c> when several should answer,
/// and, when one that should answer is left out of the message, the chain that says so and how to bring them in.</summary>
sealed class MentionBar(Palette palette) : WebBar(palette, Style, palette.Surface)
{
    // The chips share one height so the row reads as a row; the logos carry the agents' colours.
    private const string Style = """
        html,body{background:var(--surface)}
        #page{padding:6px 12px 2px 12px}
        .row{display:flex;align-items:center;gap:6px;flex-wrap:wrap}
        .chip{height:30px;display:inline-flex;align-items:center;gap:7px;padding:0 12px 0 5px;border-radius:15px;border:1px solid var(--border);background:var(--alt);color:var(--c);font-weight:600}
        .chip:hover{border-color:var(--c)}
        .chip img{width:20px;height:20px;border-radius:5px;display:block}
        .chip.off{opacity:.5}
        .chip.all{--c:var(--text)}
        .chip.all:hover{border-color:var(--accent)}
        .family{display:inline-flex}
        .family img{width:20px;height:20px;border-radius:50%;border:2px solid var(--alt);margin-left:-7px;background:var(--alt)}
        .family img:first-child{margin-left:0}
        .keys{color:var(--muted);font-size:12.5px;margin-left:8px}
        .left{color:var(--warntext);font-size:12.5px;margin-left:8px}
        button:focus-visible{outline:2px solid var(--accent);outline-offset:1px}
        """;

    /// <summary>
    /// Every name and tooltip passes through E before it goes into the HTML, since agent names and
    /// the left-out text go into attributes and text.
    /// </summary>
    public void Render(IReadOnlyList<RoomChip> agents, string leftOut, string leftOutTip)
    {
        var html = new System.Text.StringBuilder("<div class=\"row\">");
        foreach (RoomChip a in agents)
            html.Append($"<button class=\"chip{(a.On ? "" : " off")}\" style=\"--c:{Web.Hex(a.Color)}\" data-act=\"mention:{E(a.Name)}\" ")
                .Append($"title=\"{E((a.On ? $"Ask {a.Name}: puts @{a.Name} at the start of your message" : a.Name + " is left out (click its name at the top to bring it in)") + Maker(a.Name))}\">")
                .Append(Logo(a.Name)).Append($"@{E(a.Name)}</button>");

        // The @all chip stacks only the logos of the AIs that are on, so it shows who will
        // actually answer.
        string pack = string.Concat(agents.Where(a => a.On).Select(a => Logo(a.Name)));
        html.Append($"<button class=\"chip all\" data-act=\"mention:all\" title=\"Ask everyone in the room: puts @all at the start of your message\">")
            .Append($"<span class=\"family\">{pack}</span>@all</button>");

        html.Append("<span class=\"keys\">Enter sends · Shift+Enter for a new line · paste or drop pictures and files</span>");
        // The notice is shown only when something is left out; an empty string adds nothing.
        if (leftOut.Length > 0)   // naming who is left out, and which chip to click, is too important to tuck into a tooltip
            html.Append($"<span class=\"left\" title=\"{E(leftOutTip)}\">{E(leftOut)}</span>");
        html.Append("</div>");

        ShowHtml(html.ToString());
    }

    /// <summary>Codex comes from OpenAI: say so where its button is, for anyone meeting it for the first time.</summary>
    private static string Maker(string agent) => agent.StartsWith("Codex", StringComparison.OrdinalIgnoreCase)
        ? ". Codex is OpenAI's AI, on your ChatGPT plan."
        : "";

    /// <summary>The brand mark in a chip, drawn the way the messages draw it; nothing when an agent has no mark.</summary>
    private static string Logo(string agent)
    {
        string? uri = Brands.DataUri(agent);
        // alt is empty because the @name text beside the logo already labels the chip.
        return uri is null ? "" : $"<img src=\"{uri}\" alt=\"\">";
    }
}
