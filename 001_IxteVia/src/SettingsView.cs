/*
 * Builds the HTML for a settings page and an about page, then passes each finished string to
 * ShowHtml. Showing records which page is up: "settings", "about", or empty after Clear. The page
 * script swaps in new markup while keeping the main pane's scroll position across redraws, unless
 * the markup carries data-fresh. It also makes each nav button scroll to the section whose id it
 * names. Controls carry data-act values that name the action a click asks for.
 */
using System.Text;
using System.Text.Json;

namespace IxteVia;

/// <summary>Settings and About pages.</summary>
internal sealed class SettingsView : WebBar
{
    /// <summary>
    /// Set only by ShowSettings, ShowAbout and Clear, so it is "settings", "about" or "" and
    /// nothing else.
    /// </summary>
    public string Showing { get; private set; } = "";

    /// <summary>
    /// The Style sheet below is handed to the base together with the palette and its Window value.
    /// </summary>
    public SettingsView(Palette palette) : base(palette, Style, palette.Window) { }

    /// <summary>
    /// With fresh set, the wrapper gets data-fresh. The page script then skips restoring the old
    /// scroll offset, so the new main pane starts at its top.
    /// </summary>
    public void ShowSettings(IReadOnlyList<SettingSection> sections, bool fresh = false)
    {
        Showing = "settings";
        // Every section appears twice: once as a nav button here and once as a section block
        // further down.
        var h = new StringBuilder("<div class=\"wrap\"" + (fresh ? " data-fresh" : "") + "><nav class=\"nav\"><div class=\"cap\">Settings</div>");
        foreach (var s in sections)
            h.Append($"<button data-nav=\"{E(s.Id)}\">{E(s.Title)}</button>");
        h.Append("<div class=\"grow\"></div><span class=\"foot\">Each change is saved as you make it.</span></nav><main>");
        // The sticky top bar holds the back button, whose data-act is "back", the same value as
        // the About page's Close button.
        h.Append("<div class=\"top\"><button class=\"btn\" data-act=\"back\">" + Icon("<path d=\"M15 6l-6 6 6 6\"/>", 16) +
            "Back to the discussion</button><h1>Settings</h1>" +
            "<span class=\"sub\">What you rarely change. Who's in the room and who may edit stay in the header, per discussion.</span></div>");
        foreach (var g in sections)
        {
            // The heading text and the nav button text both come from Title, so they always match.
            h.Append($"<section id=\"{E(g.Id)}\"><div class=\"title\">{E(g.Title)}</div>");
            // Rows are rendered in list order inside their section, each through Row.
            foreach (var r in g.Rows) h.Append(Row(r));
            h.Append("</section>");
        }
        h.Append("</main></div>");
        ShowHtml(h.ToString());
    }

    /// <summary>
    /// Kind selects the layout. "toggle" and "tick" make the whole row clickable. "choice" and
    /// "button" put the action on buttons. Any other kind, including null, gives a row with just
    /// the label and help text. The four action kinds read Act with ! and expect it to be set.
    /// </summary>
    static string Row(SettingRow r)
    {
        // The " dis" class removes the hover highlight on rows and buttons.
        var off = r.Enabled ? "" : " dis";
        // A null Tip leaves out the title attribute entirely instead of emitting an empty one.
        string tip = r.Tip == null ? "" : $" title=\"{E(r.Tip)}\"";
        var words = $"<div class=\"words\"><span class=\"label\">{E(r.Label)}</span>" +
                    $"<span class=\"help{(r.Warn ? " warn" : "")}\">{E(r.Help)}</span></div>";
        // For example, a toggle with On true gets "switch on". The style then colours the track
        // and uses justify-content:flex-end to push the knob to the right.
        return r.Kind switch
        {
            "toggle" => $"<div class=\"row click{off}\" data-act=\"{E(r.Act!)}\"{tip}>{words}" +
                        $"<span class=\"switch{(r.On ? " on" : "")}\"><i></i></span></div>",
            // an on/off tick, through the whole row
            "tick" => $"<div class=\"row tickrow click{off}\" data-act=\"{E(r.Act!)}\"{tip}>" +
                      $"<span class=\"tick{(r.On ? " on" : "")}\">{(r.On ? Icon("<path d=\"M5 12l5 5 9-10\"/>", 14) : "")}</span>{words}</div>",
            "choice" => $"<div class=\"row\">{words}<button class=\"btn{off}\" data-act=\"{E(r.Act!)}\"{tip}>" +
                        $"{E(r.Value ?? "")} <span class=\"dim\">▾</span></button></div>",
            "button" => $"<div class=\"row\">{words}<span class=\"value\" title=\"{E(r.Value ?? "")}\">{E(r.Value ?? "")}</span>" +
                        (r.Action2 == null ? "" : $"<button class=\"btn{off}\" data-act=\"{E(r.Act2 ?? "")}\">{E(r.Action2)}</button>") +
                        $"<button class=\"btn{off}\" data-act=\"{E(r.Act!)}\"{tip}>{E(r.Action ?? "")}</button></div>",
            _ => $"<div class=\"row\">{words}</div>",
        };
    }

    /// The About page.
    public void ShowAbout(Content content)
    {
        // Set before ShowHtml runs, so Showing already names the new page when the markup arrives.
        Showing = "about";
        var h = new StringBuilder("<div class=\"about\"><div class=\"hero\"><span class=\"logo\">" +
            "<i></i><i></i><i></i></span><div>" +
            $"<h1>{E(content.AboutTitle)}</h1><p>{E(content.AboutSubtitle)}</p></div></div><div class=\"cards\">");
        // The prefix ++n numbers the cards from 1. With three cards, the badges read 1, 2, 3.
        int n = 0;
        foreach (var c in content.AboutCards)
            h.Append($"<div class=\"card\"><span class=\"n\">{++n}</span><div><b>{E(c.Title)}</b>" +
                     $"<p>{E(c.Text)}</p></div></div>");
        // The `is { } d` pattern matches only a non-null BuildDateUtc. That value is shown in
        // local time as day, short month, year and 24-hour time; without it the footer says it is
        // a development build.
        var built = BetaExpiry.BuildDateUtc is { } d ? $", built {d.ToLocalTime():d MMM yyyy, HH:mm}" : ", a development build";
        h.Append($"</div><div class=\"end\"><span class=\"dim\">{E(content.AboutFooter)} · " +
                 $"Version {E(BetaExpiry.Version)}{E(built)}</span><span class=\"grow\"></span>" +
                 "<button class=\"btn\" data-act=\"notices\" title=\"The licences of the open-source and third-party parts QuaveRio includes\">Third-party notices</button>" +
                 "<button class=\"btn\" data-act=\"tour\" title=\"A one-minute tour of the window, one part at a time. Esc ends it.\">Show me around</button>" +
                 "<button class=\"btn primary\" data-act=\"back\">Close</button></div></div>");
        // The footer holds three buttons: notices, tour, and a primary Close that sends "back".
        ShowHtml(h.ToString());
    }

    /// Forget that we were showing the settings: the window is leaving this WebBar.
    public void Clear() => Showing = "";

    /// A nav button scrolls to its section.
    protected override string PageScript => @"function show(html){
  const old=page.querySelector('main');const y=old?old.scrollTop:0;
  page.innerHTML=html;
  const now=page.querySelector('main');
  if(now&&!page.querySelector('[data-fresh]'))now.scrollTop=y;
  report();
}
document.addEventListener('click',e=>{
  const n=e.target.closest('[data-nav]');
  if(n)document.getElementById(n.dataset.nav)?.scrollIntoView({behavior:'smooth',block:'start'});
});";

    /// <summary>
    /// scroll-margin-top on sections keeps the sticky top bar from covering a section's title after
    /// a nav jump. The first logo dot spans both grid columns, so the three dots form a triangle.
    /// Below 820px wide, the nav column is hidden and padding shrinks.
    /// </summary>
    const string Style = @"html,body{overflow:hidden;height:100%}
#page{height:100%}
.wrap{display:flex;height:100%}
.nav{width:220px;flex:none;box-sizing:border-box;display:flex;flex-direction:column;gap:2px;padding:16px 12px;background:var(--surface);border-right:1px solid var(--border)}
.nav .cap{font-size:11px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted);padding:4px 8px}
.nav button{border:0;background:none;text-align:left;padding:7px 8px;border-radius:7px;color:var(--muted)}
.nav button:hover{background:var(--alt);color:var(--text)}
.nav .foot{font-size:12px;color:var(--muted);padding:0 8px}
.grow{flex:1}
main{flex:1;min-width:0;overflow-y:auto;padding:0 28px 28px 28px}
.top{position:sticky;top:0;z-index:1;display:flex;align-items:center;gap:14px;flex-wrap:wrap;padding:14px 0;background:var(--window);border-bottom:1px solid var(--border);margin-bottom:18px}
h1{margin:0;font-size:18px;font-weight:600}
.sub,.dim{color:var(--muted)}
section{max-width:900px;border:1px solid var(--border);border-radius:12px;background:var(--surface);margin-bottom:18px;scroll-margin-top:72px}
.title{padding:12px 18px 6px;font-size:12px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted)}
.row{display:flex;align-items:center;gap:14px;padding:10px 18px;border-top:1px solid var(--alt)}
.row.click{cursor:pointer}
.row.click:hover:not(.dis){background:var(--alt)}
.tickrow{padding-left:34px}
.words{flex:1;min-width:0;display:flex;flex-direction:column;gap:2px}
.label{font-weight:600}
.help{font-size:13px;color:var(--muted);line-height:1.4}
.help.warn{color:var(--warntext)}
.value{font-size:13px;color:var(--muted);max-width:320px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.btn{height:32px;display:inline-flex;align-items:center;gap:6px;padding:0 12px;border-radius:8px;border:1px solid var(--border);background:var(--alt);white-space:nowrap;flex:none}
.btn:hover:not(.dis){border-color:var(--accent)}
.btn.primary{background:var(--accent);border-color:var(--accent);color:#fff;font-weight:600;padding:0 20px}
.switch{width:40px;height:22px;flex:none;border-radius:11px;background:var(--border);display:flex;align-items:center;padding:2px;box-sizing:border-box}
.switch i{width:18px;height:18px;border-radius:9px;background:#fff}
.switch.on{background:var(--accent);justify-content:flex-end}
.tick{width:18px;height:18px;flex:none;border-radius:4px;border:1.5px solid var(--muted);box-sizing:border-box;display:flex;align-items:center;justify-content:center;color:#fff}
.tick.on{background:var(--accent);border-color:var(--accent)}
button:focus-visible{outline:2px solid var(--accent);outline-offset:1px}
.about{height:100%;overflow-y:auto;box-sizing:border-box;max-width:1000px;margin:0 auto;padding:36px 44px;display:flex;flex-direction:column;gap:22px}
.hero{display:flex;align-items:center;gap:16px}
.hero h1{font-size:26px;font-weight:700}
.hero p{margin:4px 0 0;color:var(--muted);font-size:15px}
.logo{width:48px;height:48px;flex:none;border-radius:12px;background:var(--accent);display:grid;grid-template-columns:1fr 1fr;place-items:center;padding:10px;box-sizing:border-box}
.logo i{width:10px;height:10px;border-radius:5px;background:#fff}
.logo i:first-child{grid-column:1/3}
.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:14px}
.card{display:flex;gap:14px;padding:16px 18px;border-radius:12px;border:1px solid var(--border);background:var(--surface)}
.card .n{width:34px;height:34px;flex:none;border-radius:9px;background:var(--alt);color:var(--accent);display:flex;align-items:center;justify-content:center;font-weight:700}
.card b{font-size:15px}
.card p{margin:4px 0 0;color:var(--muted);line-height:1.45}
.end{display:flex;align-items:center;gap:12px;flex-wrap:wrap;font-size:13px}
.end .btn{font-size:14px;height:36px}
@media (max-width:820px){.nav{display:none}main{padding:0 16px 16px}.about{padding:24px 16px}}";
}
