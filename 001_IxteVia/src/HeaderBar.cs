/*
 * Builds the header strip's HTML from one HeaderState snapshot and passes it to ShowHtml,
 * inherited from WebBar. Render rebuilds the whole markup on every call, in a fixed order: the
 * discussion name, the project, access, invite and help row, and then the room row. The room row
 * holds the room pill, one chip per agent, a referee chip outside breakouts, and the posture chip.
 * Each clickable element carries a data-act value naming its action, and the classes it gets
 * choose its look in Style. Hint text appears only while Help is on.
 */
using System.Text;

namespace IxteVia;

// The header above the discussion, drawn by the browser: the title, the project folder and access,
// the invite, and who is in the room, with its layout, colours, the live pulse and the logos.
internal sealed record HeaderState(
    string Discussion, IReadOnlyList<RoomChip> Room, RoomChip? Referee, bool RefereeEnabled,
    string Folder, string FolderTip, bool FolderEnabled,
    string Access, string AccessKind, string AccessTip, bool AccessEnabled,
    string Invite, string InviteKind, string InviteTip,
    bool Help, string Posture, string RoomName, string RoomTip, bool RoomEnabled, bool InBreakout);

/// <summary>
/// Keeps no state of its own beyond what the base holds, so the header shows only what the latest
/// HeaderState contains.
/// </summary>
internal sealed class HeaderBar : WebBar
{
    /// <summary>
    /// SVG path data passed to Icon with a pixel size: 16 in the project row and 14 in the room
    /// row.
    /// </summary>
    const string FolderIcon = "<path d=\"M3 6h7l2 2h9v11H3z\"/>";
    const string ShieldIcon = "<path d=\"M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z\"/>";
    const string FlagIcon = "<path d=\"M5 21V4h11l-2 4 2 4H5\"/>";
    const string RoomIcon = "<path d=\"M4 20V6l8-3 8 3v14M9 20v-6h6v6\"/>";
    const string InviteIcon = "<path d=\"M9 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM3 20c0-3 3-5 6-5s6 2 6 5M19 8v6M16 11h6\"/>";

    /// <summary>
    /// Every chip sets the custom property --c inline, and its border, text and dot take that
    /// colour. Kind strings become class names, so access kinds ask, free and all, and invite kinds
    /// wait and live, each get their own colours.
    /// </summary>
    const string Style = """
        #page{padding:8px 16px 10px 16px;border-bottom:1px solid var(--border)}
        .bar{display:flex;align-items:flex-start;gap:16px}
        .grp{display:flex;flex-direction:column;gap:4px;min-width:0;flex:none}
        .grp.main{flex:1 1 auto}
        .row{display:flex;gap:6px;align-items:center}
        .row.wrap{flex-wrap:wrap}
        .room{display:flex;align-items:center;gap:12px;margin-top:8px}
        .room .cap{flex:none}
        .room .hint{margin-left:6px}
        .cap{font-size:11px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted)}
        .hint{font-size:12px;color:var(--muted);max-width:330px;line-height:1.35}
        .name{height:32px;padding:0 4px;margin-left:-4px;border:1px solid transparent;border-radius:6px;background:none;font-size:15px;font-weight:600;max-width:100%;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;text-align:left}
        .name:hover{border-color:var(--border)}
        .chip{height:32px;display:inline-flex;align-items:center;border-radius:16px;border:1px solid var(--c);color:var(--c);background:transparent;font-weight:600;padding:0}
        .chip .who{height:100%;display:inline-flex;align-items:center;gap:7px;padding:0 12px 0 5px;border:0;background:none;color:inherit;font-weight:600;border-radius:16px}
        .chip.ref .who{padding-left:10px}
        .logo{width:22px;height:22px;border-radius:6px;display:block}
        .off .logo{filter:grayscale(1);opacity:.5}
        .logo.live{animation:pulse 1s ease-in-out infinite}
        .chip .model{height:100%;padding:0 10px 0 4px;border:0;background:none;color:var(--muted);font-weight:400;border-radius:0 16px 16px 0}
        .chip.off{border-color:var(--border);color:var(--muted)}
        .chip.off .who{text-decoration:line-through}
        .chip.ref{border-style:dashed}
        .chip.none{gap:6px;padding:0 12px;border-color:var(--border);color:var(--muted)}
        .roompill{color:var(--text);font-weight:600}
        .roompill.away{border-style:solid;border-color:var(--accent);color:var(--accent);background:color-mix(in srgb,var(--accent) 12%,transparent)}
        .dot{width:8px;height:8px;border-radius:4px;background:var(--c);border:1px solid var(--c)}
        .off .dot{background:transparent;border-color:var(--muted)}
        .dot.live{animation:pulse 1s ease-in-out infinite}
        @keyframes pulse{0%,100%{opacity:1;transform:scale(1)}50%{opacity:.35;transform:scale(1.35)}}
        .box,.access{height:32px;display:inline-flex;align-items:center;gap:8px;padding:0 12px;border-radius:8px;border:1px solid var(--border);background:var(--alt);white-space:nowrap}
        .box span{max-width:230px;overflow:hidden;text-overflow:ellipsis}
        .access{font-weight:600}
        .access.ask{border-color:var(--accent);background:color-mix(in srgb,var(--accent) 18%,transparent);color:var(--text)}
        .access.free{border-color:var(--warntext);background:var(--warnback);color:var(--warntext)}
        .access.all{border-color:var(--error);background:color-mix(in srgb,var(--error) 16%,transparent);color:var(--error)}
        .invite{height:32px;display:inline-flex;align-items:center;gap:8px;padding:0 12px;border-radius:8px;border:1px solid var(--border);background:var(--alt);white-space:nowrap;font-weight:600}
        .invite.wait{border-color:var(--accent);color:var(--accent)}
        .invite.live{border-color:#3fb26b;background:color-mix(in srgb,#3fb26b 18%,transparent)}
        .invite .dot{--c:#3fb26b}
        .help{width:32px;height:32px;flex:none;margin-left:4px;border-radius:16px;border:1px solid var(--border);background:var(--alt);font-weight:700}
        .help.on{background:var(--accent);border-color:var(--accent);color:#fff}
        button:focus-visible{outline:2px solid var(--accent);outline-offset:1px}
        """;

    /// <summary>
    /// Hands the palette, the shared Style sheet and palette.Window to the WebBar base.
    /// </summary>
    public HeaderBar(Palette palette) : base(palette, Style, palette.Window) { }

    public void Render(HeaderState s)
    {
        // The bar div opened here closes at the end of the project group, so the room row that
        // follows sits beneath it.
        var sb = new StringBuilder("<div class=\"bar\">");

        // The name is a button, so clicking it raises the rename action, and the tooltip repeats
        // the full name where the text is cut off.
        sb.Append("<div class=\"grp main\"><span class=\"cap\">Discussion</span>")
          .Append($"<button class=\"name\" data-act=\"rename\" title=\"{E(s.Discussion)}: click to rename it\">{E(s.Discussion)}</button>")
          .Append(Help(s, "Saved as you go, in Documents\\ZenrilioAI. New, Open and Find are in the rail."))
          .Append("</div>");

        sb.Append("<div class=\"grp\"><span class=\"cap\">Project and access</span><div class=\"row\">")
          .Append($"<button class=\"box{(s.FolderEnabled ? "" : " dis")}\" data-act=\"folder\" title=\"{E(s.FolderTip)}\">{Icon(FolderIcon, 16)}<span>{E(s.Folder)}</span></button>")
          .Append($"<button class=\"access {s.AccessKind}{(s.AccessEnabled ? "" : " dis")}\" data-act=\"access\" title=\"{E(s.AccessTip)}\">{Icon(ShieldIcon, 16)}<span>{E(s.Access)}</span> ▾</button>")
          .Append($"<button class=\"invite {s.InviteKind}\" data-act=\"invite\" title=\"{E(s.InviteTip)}\">{(s.InviteKind == "live" ? "<span class=\"dot live\"></span>" : Icon(InviteIcon, 16))}<span>{E(s.Invite)}</span></button>")
          .Append($"<button class=\"help{(s.Help ? " on" : "")}\" data-act=\"help\" title=\"{(s.Help ? "Hide what each part does" : "What ZenrilioAI does, and a tour of the window")}\">?</button>")
          .Append("</div>")
          .Append(Help(s, "Who may change files in this folder, and nowhere else. Only you choose; every discussion starts read-only. Invite brings people on your local network in."))
          .Append("</div></div>");

        sb.Append("<div class=\"room\"><span class=\"cap\">In the room</span><div class=\"row wrap\">");

        // The room pill borrows the chip, ref and none classes for its shape, and away tints it
        // with the accent while in a breakout.
        sb.Append($"<button class=\"chip ref none roompill{(s.InBreakout ? " away" : "")}{(s.RoomEnabled ? "" : " dis")}\" data-act=\"rooms\" title=\"{E(s.RoomTip)}\">")
          .Append($"{Icon(RoomIcon, 14)}{E(s.RoomName)} ▾</button>");

        foreach (var chip in s.Room)
        {
            // A Problem message wins over the on/off text. With no problem and On false, a chip
            // named X reads "X is left out. Click to bring it in."
            var hint = chip.Problem ?? (chip.On ? $"{chip.Name} is in the room. Click to leave it out." : $"{chip.Name} is left out. Click to bring it in.");
            // A chip with a Problem gets dis on both the span and its button.
            sb.Append($"<span class=\"chip{(chip.On ? "" : " off")}{(chip.Problem == null ? "" : " dis")}\" style=\"--c:{Web.Hex(chip.Color)}\">")
              .Append($"<button class=\"who{(chip.Problem == null ? "" : " dis")}\" data-act=\"agent:{E(chip.Name)}\" title=\"{E(hint)}\">{Mark(chip)}{E(chip.Name)}</button>")
              .Append(Model(chip))
              .Append("</span>");
        }

        // During a breakout no referee chip is drawn, neither the chosen one nor the placeholder.
        if (!s.InBreakout)
        {
            // The property pattern only matches a non-null Referee and binds it as referee.
            if (s.Referee is { } referee)
                sb.Append($"<span class=\"chip ref\" style=\"--c:{Web.Hex(referee.Color)}\">")
                  .Append($"<button class=\"who{(s.RefereeEnabled ? "" : " dis")}\" data-act=\"referee\" title=\"{E(referee.Name)} referees: it leaves the discussion and keeps the board beside it. Click to choose another referee, or none.\">")
                  .Append($"{Icon(FlagIcon, 14)}{Mark(referee)}{E(referee.Name)} referees</button>")
                  .Append(Model(referee))
                  .Append("</span>");
            else
                sb.Append($"<button class=\"chip ref none{(s.RefereeEnabled ? "" : " dis")}\" data-act=\"referee\" title=\"No referee. Choose one to keep a board beside the discussion: what's on the table, where each AI stands, what they agree and disagree on.\">")
                  .Append($"{Icon(FlagIcon, 14)}No referee ▾</button>");
        }

        // The posture chip always comes last, after the agents and any referee.
        sb.Append($"<button class=\"chip ref none posture\" data-act=\"discussion\" title=\"How the AIs discuss: posture ({E(s.Posture)}), reply style, who goes first, and 'Nothing to add'. Click to change; your own words still win.\">")
          .Append($"{E(s.Posture)} ▾</button>");

        // This hint sits inside the wrapping row, so it flows after the last chip.
        sb.Append(Help(s, "Click a name to bring it in or leave it out. The referee doesn't talk; it keeps the board. The last chip sets how the AIs discuss."))
          .Append("</div></div>");

        ShowHtml(sb.ToString());
    }

    // The agent's own logo when there is one, falling back to a plain dot.
    static string Mark(RoomChip chip)
    {
        // A null DataUri means no logo for this name. Speaking adds live to either the dot or the
        // image, and both then pulse through the pulse keyframes.
        var src = IxteVia.Brands.DataUri(chip.Name);
        return src == null
            ? "<span class=\"dot" + (chip.Speaking ? " live" : "") + "\"></span>"
            : $"<img class=\"logo{(chip.Speaking ? " live" : "")}\" src=\"{src}\" alt=\"\">";
    }

    /// <summary>
    /// Returns nothing when the chip has no Model or has a Problem, so a chip with a problem shows
    /// only its name and offers no model choice.
    /// </summary>
    static string Model(RoomChip chip)
    {
        var m = chip.Model;
        if (m == null || chip.Problem != null) return "";
        return $"<button class=\"model\" data-act=\"model:{E(chip.Name)}\" title=\"Which {E(chip.Name)} answers. Click to change it.\">{E(m)} ▾</button>";
    }

    /// <summary>
    /// Gives an empty string while Help is off, so Render can append hints without checking the
    /// flag itself.
    /// </summary>
    static string Help(HeaderState s, string text)
        => s.Help ? "<span class=\"hint\">" + E(text) + "</span>" : "";
}
