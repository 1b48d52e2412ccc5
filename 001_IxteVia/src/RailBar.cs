using System.Text;

namespace IxteVia;

/// <summary>The strip at the window's left: the brand, the New meeting button, the grouped items, and Settings at the bottom.
/// Narrow, only the icons show; the tooltips stay.</summary>
internal sealed class RailBar : WebBar
{
    /// <summary>
    /// Wide leaves the labels in; it sits above the 120px breakpoint in Style, so the full layout
    /// applies.
    /// </summary>
    public const int Wide = 224;   // labels visible
    /// <summary>
    /// Narrow sits below the 120px breakpoint, so at this width the media query hides words, help
    /// lines and captions without any host code.
    /// </summary>
    public const int Narrow = 60;  // labels hidden, tooltips stay

    /// <summary>
    /// The layout switch depends only on the control's width. Any new width constant must stay on
    /// the intended side of the 120px media query.
    /// </summary>
    const string Style = "html,body{background:var(--surface)}" +
                         "#page{height:100vh}" +
                         // The rail scrolls on its own when it overflows.
                         ".rail{height:100%;box-sizing:border-box;display:flex;flex-direction:column;gap:2px;padding:14px 10px 12px 10px;overflow-y:auto;scrollbar-width:thin;scrollbar-color:var(--border) transparent}" +
                         // When there's more above or below, a soft shadow at that edge says so (it goes once scrolled to the end).
                         ".rail{background:linear-gradient(var(--surface) 30%,transparent) center top,linear-gradient(transparent,var(--surface) 70%) center bottom," +
                            "radial-gradient(farthest-side at 50% 0,rgba(0,0,0,.45),transparent) center top,radial-gradient(farthest-side at 50% 100%,rgba(0,0,0,.45),transparent) center bottom;" +
                            "background-repeat:no-repeat;background-size:100% 40px,100% 40px,100% 16px,100% 16px;background-attachment:local,local,scroll,scroll}" +
                         ".brand{display:flex;align-items:center;gap:10px;padding:0 6px 12px 6px}" +
                         ".logo{width:26px;height:26px;flex:none;border-radius:7px;background:var(--accent);display:grid;grid-template-columns:1fr 1fr;place-items:center;padding:5px;box-sizing:border-box}" +
                         ".logo i{width:6px;height:6px;border-radius:3px;background:#fff}.logo i:first-child{grid-column:1/3}" +
                         ".words{display:flex;flex-direction:column;min-width:0}.words b{font-size:15px}.words span{font-size:11.5px;color:var(--muted);line-height:1.3}" +
                         ".cap{font-size:11px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted);padding:14px 8px 4px 8px}" +
                         ".item,.new{display:flex;align-items:center;gap:10px;min-height:32px;padding:4px 8px;border:0;border-radius:7px;background:none;text-align:left;position:relative}" +
                         ".item:hover:not(.dis){background:var(--alt)}.item svg{flex:none;color:var(--muted)}.item.quiet{color:var(--muted)}.item.cur{background:var(--alt);color:var(--text)}" +
                         // The new meeting is coloured, the rest of the items are not.
                         ".new{justify-content:center;min-height:36px;background:var(--accent);color:#fff;font-weight:600;margin-bottom:4px}" +
                         ".t{flex:1;display:flex;flex-direction:column;min-width:0}.d{font-size:12px;color:var(--muted);line-height:1.35;margin-top:1px}" +
                         ".badge{font-size:11.5px;padding:0 7px;border-radius:9px;background:var(--alt);color:var(--muted);white-space:nowrap}" +
                         ".badge.accent{background:var(--accent);color:#fff}.badge.warn{background:var(--warnback);color:var(--warntext)}" +
                         ".grow{flex:1;min-height:12px}" +
                         "button:focus-visible{outline:2px solid var(--accent);outline-offset:1px}" +
                         // Narrow, the words, help lines and captions go, and the badges shrink to dots; the tooltips stay.
                         "@media (max-width:120px){.rail{padding:14px 8px;align-items:stretch;scrollbar-width:none}.brand{justify-content:center;padding:0 0 12px 0}.words,.t,.cap{display:none}.cap+.item{margin-top:14px}.item,.new{justify-content:center;padding:0;min-height:38px}.badge{position:absolute;top:4px;right:6px;width:8px;height:8px;padding:0;font-size:0}}";

    /// <summary>
    /// Keyed by an item's Act. An Act with no entry here still renders, just without an icon.
    /// </summary>
    static readonly Dictionary<string, string> Icons = new()
    {
        ["new"] = "<path d=\"M12 5v14M5 12h14\"/>",
        ["open"] = "<path d=\"M3 6h7l2 2h9v11H3z\"/>",
        ["find"] = "<circle cx=\"11\" cy=\"11\" r=\"6\"/><path d=\"M20 20l-4.5-4.5\"/>",
        ["rename"] = "<path d=\"M4 20h4L19 9l-4-4L4 16z\"/>",
        ["reminders"] = "<circle cx=\"12\" cy=\"13\" r=\"7\"/><path d=\"M12 10v3l2 2M5 4L3 6M19 4l2 2\"/>",
        ["log"] = "<path d=\"M6 3h9l4 4v14H6z\"/><path d=\"M9 12h7M9 16h5\"/>",
        ["catchup"] = "<path d=\"M4 12a8 8 0 1 0 2.5-5.8\"/><path d=\"M4 4v4h4\"/>",
        ["checks"] = "<path d=\"M4 12l5 5L20 6\"/>",
        ["context"] = "<path d=\"M5 4h14v16H5z\"/><path d=\"M9 8h6M9 12h6M9 16h3\"/>",
        ["record"] = "<path d=\"M9 4h6l1 2h3v14H5V6h3z\"/><path d=\"M9 13l2 2 4-4\"/>",
        ["commit"] = "<circle cx=\"12\" cy=\"12\" r=\"3.5\"/><path d=\"M3 12h5.5M15.5 12H21\"/>",
        ["undo"] = "<path d=\"M9 14L4 9l5-5\"/><path d=\"M4 9h10a6 6 0 0 1 0 12h-3\"/>",
        ["bringin"] = "<path d=\"M12 3v12M7 10l5 5 5-5\"/><path d=\"M4 21h16\"/>",
        ["settings"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><path d=\"M12 2v3M12 19v3M2 12h3M19 12h3M5 5l2 2M17 17l2 2M5 19l2-2M17 7l2-2\"/>",
    };

    /// <summary>
    /// The palette's Surface colour is passed as the background, matching the rail's
    /// var(--surface), so no other colour shows around it.
    /// </summary>
    public RailBar(Palette palette) : base(palette, Style, palette.Surface) { }

    /// <summary>What to show: the groups the items are in, the New meeting button on its own at the top, and Settings
    /// on its own at the bottom. Help lines can be left off for a quiet look.</summary>
    public void Render(IReadOnlyList<(string Group, IReadOnlyList<RailItem> Items)> groups, RailItem newItem, RailItem settings, bool help)
    {
        // The whole rail is rebuilt and replaced on each call, so every item's state comes from
        // the arguments alone.
        var h = new StringBuilder("<nav class=\"rail\">");
        // The title on the brand keeps the name readable as a tooltip when narrow mode hides the
        // words.
        h.Append("<div class=\"brand\" title=\"ZenrilioAI: a meeting room for your AI agents\"><span class=\"logo\"><i></i><i></i><i></i></span>")
         .Append("<div class=\"words\"><b>ZenrilioAI</b><span>a meeting room for your AI agents</span></div></div>");
        // New meeting gets the .new styling, not .item, so the item hover rule does not apply to
        // it.
        h.Append(Item(newItem, "new primary", help));
        foreach (var (name, items) in groups)
        {
            // Group names are escaped like all other text. When narrow, the caption is hidden, and
            // the .cap+.item margin keeps the gap between groups.
            h.Append($"<div class=\"cap\">{E(name)}</div>");
            // Items keep the order they are given in within each group.
            foreach (var it in items) h.Append(Item(it, "item", help));
        }
        // The grow spacer pushes Settings to the bottom. Its 12px minimum keeps a gap when the
        // rail overflows and scrolls.
        h.Append("<div class=\"grow\"></div>").Append(Item(settings, "item quiet", help)).Append("</nav>");
        ShowHtml(h.ToString());
    }

    static string Item(RailItem i, string cls, bool help)
    {
        // Icons are drawn at 16px.
        var ic = Icons.TryGetValue(i.Act, out var p) ? Icon(p, 16) : "";
        // A null Badge renders no badge. Kind is added as a class, so "accent" or "warn" pick
        // a colour and any other value gets the plain style.
        var b = i.Badge is { } bd ? $"<span class=\"badge {i.Kind}\">{E(bd)}</span>" : "";
        // With help off, no help line is rendered, not just hidden.
        var d = help ? $"<span class=\"d\">{E(i.Help)}</span>" : "";
        // A disabled item gets "dis", which only turns off the hover background. The data-act
        // value is what the click handling receives.
        return $"<button class=\"{cls}{(i.Enabled ? "" : " dis")}{(i.Current ? " cur" : "")}\" data-act=\"{E(i.Act)}\" title=\"{E(i.Tip)}\">{ic}<span class=\"t\">{E(i.Text)}{d}</span>{b}</button>";
    }
}
