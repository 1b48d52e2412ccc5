namespace IxteVia;

/// <summary>The right panel's tab: the step lists at the top, then the referee's synthesis board.</summary>
internal sealed class RefereeView : UserControl
{
    /// <summary>
    /// _ready stays false until the first navigation completes. Until then, Render stores its
    /// output in _pending instead of running script.
    /// </summary>
    readonly Palette _p;
    bool _ready;
    string? _pending;
    RefereeBoard? _board;
    bool _updating;
    ChangeReview? _review;

    /// <summary>
    /// The colours for agreement, dispute and ok are fixed and do not come from the palette, so
    /// they look the same under every theme.
    /// </summary>
    const string Style =
        "main{padding:10px 14px 16px 14px}" +
        ".head{display:flex;align-items:baseline;gap:2px 8px;margin:0 0 10px 0;flex-wrap:wrap}" +
        ".head h2{white-space:nowrap}" +
        ".head span{order:3;flex-basis:100%}" +
        ".head h2{font-size:12px;letter-spacing:.08em;text-transform:uppercase;color:var(--muted);margin:0}" +
        ".head span{color:var(--muted);font-size:12px}" +
        ".refresh{margin-left:auto;background:var(--alt);color:var(--text);border:1px solid var(--border);border-radius:6px;padding:2px 10px;font:inherit;font-size:12px;cursor:pointer}" +
        ".refresh:disabled{opacity:.5;cursor:default}" +
        ".empty{color:var(--muted)}" +
        ".card{background:var(--surface);border:1px solid var(--border);border-radius:8px;padding:8px 10px;margin:0 0 10px 0}" +
        ".card h3{font-size:11.5px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted);margin:0 0 6px 0}" +
        ".q{font-size:14.5px;font-weight:600}" +
        "table{width:100%;border-collapse:collapse;font-size:13px}" +
        "td{padding:5px 4px;border-top:1px solid var(--border);vertical-align:top}" +
        "tr:first-child td{border-top:0}" +
        "td.n{font-weight:700;white-space:nowrap;width:1%}" +
        "ul{margin:0;padding-left:16px;font-size:13px}li{margin:4px 0}" +
        ".tag{display:inline-block;font-size:10.5px;font-weight:700;border-radius:999px;padding:0 7px;margin-right:6px}" +
        // Agreement in green, dispute in amber.
        ".agree{background:color-mix(in srgb,#3fb26b 22%,transparent);color:#3fb26b}" +
        ".dispute{background:color-mix(in srgb,#d9a521 22%,transparent);color:#c99512}" +
        "a.src{display:inline-block;color:var(--accent);text-decoration:none;font-size:13px;font-weight:600;line-height:18px;margin-left:5px;padding:0 7px;border:1px solid var(--border);border-radius:999px;background:var(--alt);cursor:pointer;white-space:nowrap}" +
        "a.src:hover{border-color:var(--accent)}" +
        ".wait{border-color:var(--accent)}" +
        ".dq{font-size:13.5px;margin:2px 0 4px 0}" +
        ".muted{color:var(--muted);font-size:13px}" +
        ".choices{display:flex;flex-wrap:wrap;gap:6px;margin:4px 0 8px 0}" +
        ".choices button{background:var(--alt);color:var(--text);border:1px solid var(--border);border-radius:6px;padding:4px 9px;font:inherit;font-size:12.5px;cursor:pointer;text-align:left}" +
        ".choices button.rec{border-color:var(--accent)}" +
        ".choices button span{color:var(--muted)}" +
        ".foot{color:var(--muted);font-size:11.5px;margin:4px 0 0 0}" +
        ".review.concern{border-color:#c99512}" +
        ".undo{margin:8px 0 2px 0;background:var(--alt);color:var(--text);border:1px solid var(--border);border-radius:6px;padding:4px 10px;font:inherit;font-size:12.5px;cursor:pointer}" +
        ".undo:hover{border-color:var(--accent)}" +
        ".state{text-transform:none;letter-spacing:0;font-weight:400}" +
        "td.f{font:12px Consolas,monospace;word-break:break-all;width:42%}" +
        ".k{font:11px 'Segoe UI',sans-serif;color:var(--muted)}" +
        ".steps{border-color:var(--accent)}" +
        ".steps.done{opacity:.7}" +
        "ol.steplist{margin:0;padding-left:0;list-style:none;counter-reset:s;font-size:13px}" +
        "ol.steplist li{counter-increment:s;margin:6px 0;display:grid;grid-template-columns:auto 1fr;column-gap:6px;align-items:start}" +
        "ol.steplist li .do::before{content:counter(s) \". \";color:var(--muted)}" +
        "ol.steplist li.ticked .do{color:var(--muted);text-decoration:line-through}" +
        ".tick{background:none;border:0;color:var(--accent);font-size:16px;line-height:18px;padding:0;cursor:pointer}" +
        "span.tick{cursor:default}" +
        ".paste{grid-column:2;display:flex;gap:6px;align-items:flex-start;margin-top:3px}" +
        ".paste pre{flex:1;margin:0;background:var(--alt);border:1px solid var(--border);border-radius:6px;padding:4px 7px;font:12px Consolas,monospace;white-space:pre-wrap;word-break:break-word;max-height:140px;overflow:auto}" +
        // Copy has a minimum width, so switching to "Copied" does not shift it.
        ".copy{min-width:64px;text-align:center}" +
        ".copy,.mini{background:var(--alt);color:var(--text);border:1px solid var(--border);border-radius:6px;padding:2px 9px;font:inherit;font-size:12px;cursor:pointer}" +
        ".copy:hover,.mini:hover{border-color:var(--accent)}" +
        ".stepbar{display:flex;gap:6px;align-items:center;margin-top:6px;flex-wrap:wrap}" +
        ".stepbar a.src{margin-left:0}" +
        ".ok{color:#3fb26b;font-weight:700}.bad{color:#c99512;font-weight:700}.wait{color:var(--muted)}";

    // Clicks in the page go back to the host as messages.
    const string Script =
        "const board=document.getElementById('board');" +
        // The panel keeps its scroll position while it is updated in place.
        "function show(html){const y=window.scrollY;board.innerHTML=html;window.scrollTo(0,y);}" +
        "document.addEventListener('click',e=>{" +
          "const t=e.target.closest('[data-ref],[data-opt],[data-act]');" +
          "if(t&&t.dataset.step!==undefined){e.preventDefault();const p=t.dataset.step.split(':');window.chrome.webview.postMessage(t.dataset.act+':'+p[0]+':'+p[1]);if(t.dataset.act==='copy'){t.textContent='Copied';setTimeout(()=>t.textContent='Copy',1200);}return;}" +
          // An action on a whole list: the line index is -1.
          "if(t&&t.dataset.list!==undefined){e.preventDefault();window.chrome.webview.postMessage(t.dataset.act+':'+t.dataset.list+':-1');return;}" +
          "if(!t)return;" +
          "e.preventDefault();" +
          "if(t.dataset.ref!==undefined)window.chrome.webview.postMessage('ref:'+t.dataset.ref);" +
          "else if(t.dataset.opt!==undefined)window.chrome.webview.postMessage('opt:'+t.dataset.opt);" +
          "else if(t.dataset.act==='refresh')window.chrome.webview.postMessage('refresh');" +
          "else if(t.dataset.act==='undo')window.chrome.webview.postMessage('undo');" +
        "});";

    /// <summary>A step action (tick, copy, again or clear) on a list index and a line index; the line is -1 for the whole list.</summary>
    public event Action<string, int, int>? StepAction;
    /// <summary>The author picked source reference <paramref name="index"/>.</summary>
    public event Action<int>? SourceClicked;
    /// <summary>The author chose an option: the question's text, and the option's.</summary>
    public event Action<string, string>? OptionChosen;
    /// <summary>The author pressed Update.</summary>
    public event Action? RefreshClicked;
    /// <summary>The author pressed Undo.</summary>
    public event Action? UndoClicked;
    /// <summary>The rendered panel may have changed; the caller re-fits it.</summary>
    public event Action? Changed;

    /// <summary>
    /// The page lives in one WebView2 that fills the control.
    /// </summary>
    readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new() { Dock = DockStyle.Fill };
    string _referee = "";
    IReadOnlyList<StepList> _steps = [];
    string _person = "";

    public RefereeView(Palette palette)
    {
        _p = palette;
        BackColor = _p.Window;
        _web.DefaultBackgroundColor = _p.Window;
        Controls.Add(_web);
        // Start-up waits for the window handle, because WebView2 needs one before its core can be
        // created.
        HandleCreated += async (_, _) => await StartAsync();
    }

    async Task StartAsync()
    {
        // A failed start is retried once after 2 seconds. If the retry also fails, the page is
        // never loaded, so every render stays pending and nothing shows.
        try { await _web.EnsureCoreWebView2Async(await Web.Environment); }
        catch (Exception) { try { await Task.Delay(2000); await _web.EnsureCoreWebView2Async(await Web.Environment); } catch (Exception) { return; } }
        var core = _web.CoreWebView2;
        Web.Lock(core);
        // Requests to open new windows are swallowed, so the panel never spawns a separate browser
        // window.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // NavigateToString itself raises NavigationStarting while _ready is still false, so the
        // first load goes through and only later navigations are cancelled.
        core.NavigationStarting += (_, e) => { if (_ready) e.Cancel = true; }; // Once loaded, the page never navigates away.
        core.WebMessageReceived += (_, e) =>
        {
            // Messages come from the page script: "refresh", "undo", "act:list:line", "ref:n" or
            // "opt:" followed by JSON.
            var msg = e.TryGetWebMessageAsString();
            if (msg == "refresh") { RefreshClicked?.Invoke(); return; }
            if (msg == "undo") { UndoClicked?.Invoke(); return; }
            // A step message must split into exactly three parts, name one of the four acts, and
            // carry two integers. For example, "tick:2:-1" is accepted with a=2 and b=-1; anything
            // else falls through.
            if (msg?.Split(':') is [var act, var outer, var line] && act is "tick" or "copy" or "again" or "clear" && int.TryParse(outer, out var a) && int.TryParse(line, out var b)) { StepAction?.Invoke(act, a, b); return; }
            // The text after "ref:" must parse as an integer. For example, "ref:7" raises
            // SourceClicked with 7, and anything unparseable is ignored.
            if (msg is not null && msg.StartsWith("ref:", StringComparison.Ordinal) && int.TryParse(msg[4..], out var n)) { SourceClicked?.Invoke(n); return; }
            // An option must be a JSON array of exactly two strings, question then option.
            // Malformed JSON or another length is dropped silently.
            if (msg is not null && msg.StartsWith("opt:", StringComparison.Ordinal))
                try { if (System.Text.Json.JsonSerializer.Deserialize<string[]>(msg[4..]) is { Length: 2 } o) OptionChosen?.Invoke(o[0], o[1]); } catch (System.Text.Json.JsonException) { }
        };
        // A render that came before the page was loaded is held and replayed here.
        core.NavigationCompleted += (_, _) =>
        {
            // _ready is set before the replay, so any Render from here on goes straight to the
            // page.
            _ready = true;
            // Only the latest render before loading survives, because each Render overwrites
            // _pending.
            if (_pending is { } pending) core.ExecuteScriptAsync("show(" + Web.Json(pending) + ")");
            _pending = null;
        };
        // The board element starts empty. Its content always arrives through show(), both on the
        // first load and on every later update.
        core.NavigateToString(Web.Page(_p, Style, "<main id=\"board\"></main>", Script, ""));
    }

    /// <summary>Show the referee board and its synthesis text.</summary>
    public void Show(RefereeBoard board, string referee) { _board = board; _referee = referee; Render(); }

    /// <summary>Show the step lists, and whose panel this is.</summary>
    public void ShowSteps(IReadOnlyList<StepList> steps, string person) { _steps = steps; _person = person; Render(); }

    /// <summary>Show the change review; null takes it away.</summary>
    public void SetReview(ChangeReview? review) { _review = review; Render(); }

    /// <summary>Mark whether an update of the board is running.</summary>
    public void SetUpdating(bool updating) { _updating = updating; Render(); }

    /// <summary>
    /// Html is rebuilt from all stored state, so each setter can change one field and re-render
    /// everything.
    /// </summary>
    void Render()
    {
        var html = Html();
        // The page's show() keeps the scroll position, so frequent updates do not jump the panel
        // to the top.
        if (_ready) _web.CoreWebView2.ExecuteScriptAsync("show(" + Web.Json(html) + ")");
        else _pending = html;
        // Changed fires even while the render is only pending, so the caller may re-fit before the
        // page shows anything.
        Changed?.Invoke();
    }

    /// <summary>The panel as the guest <paramref name="person"/> sees it; see <see cref="Steps.Html(IReadOnlyList{StepList},string,string?)"/>.</summary>
    public string GuestHtml(string person) => Html(person);

    /// <summary>Whether there is a synthesis, or steps for any of the guests.</summary>
    public bool HasGuestContent(IEnumerable<string> guests) => _referee.Length > 0 || _steps.Any(l => guests.Any(g => string.Equals(l.For, g, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The board: the step lists at the top, then the referee's synthesis. Null guest is the author's view.</summary>
    string Html(string? guest = null)
    {
        // A guest's view leaves out the lists meant for this panel's own person.
        var stepsHtml = guest is null ? Steps.Html(_steps, _person, null) : Steps.Html(_steps.Where(l => !string.Equals(l.For, _person, StringComparison.OrdinalIgnoreCase)).ToList(), _person, guest);
        // The synthesis part appears only when the referee text is non-empty. A name's colour is
        // the palette's colour for that AI, passed as hex.
        return stepsHtml + (_referee.Length > 0 ? RefereeBoardHtml.Build(_board, _referee, _updating, _review, guest, name => Web.Hex(_p.For(name, MessageKind.Agent))) : "");
    }
}
