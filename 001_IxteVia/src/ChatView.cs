namespace IxteVia;

using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>The discussion, as one live web page (<see cref="Web"/>). The agent's writing is
/// Markdown and is drawn that way, selectable, and a clicked link or picture is reported
/// here rather than navigating this window. Draws the conversation and nothing else:
/// what the app does about an action, the window does.</summary>
internal sealed partial class ChatView : UserControl
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Palette _p;
    private readonly string _attachments;
    private const string PictureHost = "https://symposium.attachments/";

    /// <summary>Raised with the target of a link the user activates.</summary>
    public event Action<string>? LinkClicked;

    /// <summary>Raised with a small data-act button clicked under a message — "undo" or
    /// "changes" under the note that ends a turn, or "share:N".</summary>
    public event Action<string>? ActionClicked;

    /// <summary>The document on a page, done once: colours (CSS variables), fonts, and the
    /// shapes.</summary>
    private const string Style = """
        main{padding:8px 18px 14px 18px}
        .msg{margin:0 0 14px 0}
        .msg.quiet{opacity:.55;margin-bottom:8px}.msg.quiet .body{font-size:.92em}
        .msg header{display:flex;gap:12px;align-items:baseline}
        .msg header span{color:var(--muted);font-size:12.5px}
        .body{margin-top:2px;overflow-wrap:anywhere}
        .body>:first-child{margin-top:0}.body>:last-child{margin-bottom:0}
        .body p{margin:0 0 6px 0}
        .system .body{color:var(--muted)}
        .error .body{color:var(--error)}
        h1,h2,h3,h4{margin:10px 0 4px 0;line-height:1.25}h1{font-size:18px}h2{font-size:16px}h3,h4{font-size:14.5px}
        ul,ol{margin:2px 0 6px 0;padding-left:22px}li{margin:1px 0}
        table{border-collapse:collapse;margin:4px 0 8px 0;font-size:13px}
        th,td{border:1px solid var(--border);padding:3px 8px;text-align:left;vertical-align:top}
        th{background:var(--alt);font-weight:600}
        tr:nth-child(even) td{background:var(--surface)}
        code{font:12.5px Consolas,monospace;background:var(--surface);border:1px solid var(--border);border-radius:3px;padding:0 3px}
        pre{background:var(--surface);border:1px solid var(--border);border-radius:4px;padding:8px 10px;overflow-x:auto}
        pre code{border:0;padding:0;background:none}
        pre:has(code.language-paste){white-space:pre-wrap;overflow-wrap:anywhere}
        blockquote{margin:4px 0 6px 0;padding:2px 10px;border-left:3px solid var(--border);color:var(--muted)}
        a{color:var(--accent)}
        .body img{display:block;max-width:min(100%,520px);max-height:320px;margin:4px 0;border:1px solid var(--border);border-radius:4px;cursor:zoom-in}
        hr{border:0;border-top:1px solid var(--border);margin:10px 0}
        .msg header .sh{display:none;margin-left:auto;font:inherit;font-size:12px;color:var(--muted);background:none;border:1px solid transparent;border-radius:6px;padding:0 8px;cursor:pointer}
        body.rooms .msg:hover header .sh{display:inline-block}
        .msg header .sh:hover{border-color:var(--border);color:var(--text)}
        .msg.hit{outline:2px solid var(--accent);outline-offset:4px;border-radius:4px}
        .acts{display:flex;gap:6px;margin-top:6px}
        .acts button,.live button{font:inherit;font-size:12.5px;color:var(--text);background:var(--alt);border:1px solid var(--border);border-radius:6px;padding:2px 10px;cursor:pointer}
        .acts button:hover,.live button:hover{border-color:var(--accent)}
        #intro:empty,#live:empty{display:none}
        .card{max-width:760px;margin:6px 0 18px 0;padding:14px 16px;border:1px solid var(--border);border-radius:12px;background:var(--surface)}
        .card h3{margin:0 0 8px 0;font-size:15px}
        .card .line{display:flex;gap:10px;align-items:flex-start;margin:5px 0}
        .card .line svg{flex:none;margin-top:3px;color:var(--muted)}
        .card .warn{color:var(--warntext)}
        .card .go{display:flex;gap:10px;align-items:center;margin-top:10px;color:var(--muted);font-size:13px}
        .card .go button{font:inherit;font-size:13px;font-weight:600;color:#fff;background:var(--accent);border:1px solid var(--accent);border-radius:6px;padding:3px 12px;cursor:pointer}
        .card .go button:hover{filter:brightness(1.1)}
        .card .badge{display:inline-flex;gap:7px;align-items:center;margin-top:8px;padding:3px 10px;border-radius:14px;background:var(--alt);color:var(--muted);font-size:13px}
        .live{display:flex;align-items:center;gap:10px;margin:2px 0 8px 0;padding:8px 12px;border:1px solid var(--border);border-radius:10px;background:var(--surface);width:fit-content;max-width:100%}
        .live img{width:22px;height:22px;border-radius:6px;animation:pulse 1s ease-in-out infinite}
        .live .who{font-weight:600}
        .live .t{color:var(--muted);font-variant-numeric:tabular-nums}
        .live.wait{border-color:var(--warntext);background:var(--warnback);color:var(--warntext)}
        .live.wait .t{color:inherit}
        @keyframes pulse{0%,100%{opacity:1;transform:scale(1)}50%{opacity:.4;transform:scale(1.2)}}
        """;

    /// <summary>The page's behaviour, done once: the log, the live panel, and the clicks.
    /// A click on a link, a picture or a data-act button never acts in the page itself; it
    /// is sent here, and from here the code decides what it opens — a link, an attachment
    /// in its own viewer, or an action.</summary>
    private const string Script = """
        const log=document.getElementById('log');
        function bottom(){return window.innerHeight+window.scrollY>=document.body.scrollHeight-40;}
        function add(html){
          if(html.includes('class="acts"'))log.querySelectorAll('.acts').forEach(a=>a.remove()); // only the newest change note keeps Undo
          log.insertAdjacentHTML('beforeend',html);window.scrollTo(0,document.body.scrollHeight);}
        function setPart(id,html){const at=bottom(),el=document.getElementById(id);if(el.innerHTML===html)return;el.innerHTML=html;if(at&&id==='live')window.scrollTo(0,document.body.scrollHeight);}
        function clearAll(){log.replaceChildren();document.getElementById('live').replaceChildren();}
        function goTo(i){const el=log.querySelector('[data-n="'+i+'"]');if(!el)return;el.scrollIntoView({block:'center'});el.classList.add('hit');setTimeout(()=>el.classList.remove('hit'),1800);}
        function hand(e){const b=e.target.closest('[data-act]');if(b){e.preventDefault();window.chrome.webview.postMessage('act:'+b.dataset.act);return;}
          const a=e.target.closest('a,img');if(!a)return;e.preventDefault();window.chrome.webview.postMessage(a.getAttribute(a.tagName==='IMG'?'src':'href')||'');}
        document.addEventListener('click',hand);
        document.addEventListener('auxclick',hand);
        """;

    /// <summary>Scripts sent before the page finished loading; they run in order once it
    /// has.</summary>
    private readonly List<string> _waiting = [];
    /// <summary>
    /// This becomes true only after the page has loaded, and it decides whether Run executes a
    /// script or queues it.
    /// </summary>
    private bool _ready;

    public ChatView(Palette palette, string attachmentFolder)
    {
        _p = palette;
        _attachments = attachmentFolder;
        BackColor = _p.Window;
        // This colour shows before the page paints, so the window does not flash a different
        // background.
        _web.DefaultBackgroundColor = _p.Window;   // under the page
        Controls.Add(_web);
        // The WebView2 core needs a window handle, so start-up waits for HandleCreated instead of
        // running in the constructor.
        HandleCreated += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            await _web.EnsureCoreWebView2Async(await Web.Environment);
        }
        catch (Exception ex)
        {
            // If WebView2 fails to start, the web control is replaced by an explanatory label.
            // None of the handlers below are attached, and _ready stays false, so later scripts
            // only queue.
            Controls.Clear();
            Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = _p.Error, Padding = new Padding(10),
                Text = "The discussion can't be shown: Microsoft Edge WebView2 didn't start (" + ex.Message +
                       "). Install the WebView2 Runtime from Microsoft, then restart QuaveRio." });
            return;
        }
        var core = _web.CoreWebView2;
        Web.Lock(core);
        // The folder is created first, so the host mapping below always has a folder to serve.
        Directory.CreateDirectory(_attachments);
        // Pictures are embedded by their own name, from a host that serves the attachments folder.
        core.SetVirtualHostNameToFolderMapping(new Uri(PictureHost).Host, _attachments,
            CoreWebView2HostResourceAccessKind.DenyCors);
        core.NewWindowRequested += (_, e) =>
        {
            // Setting Handled stops WebView2 from opening its own popup window; the target is
            // reported as a link instead.
            e.Handled = true;                               // never a window of WebView2's own
            LinkClicked?.Invoke(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // The first navigation is the page itself from NavigateToString, so it must go
            // through. Once the page has loaded, every navigation is cancelled and reported
            // instead, which keeps this window on the chat page.
            if (!_ready) return;                            // the page's own first navigation
            e.Cancel = true;                                // a link
            LinkClicked?.Invoke(e.Uri);
        };
        core.WebMessageReceived += (_, e) =>
        {
            var m = e.TryGetWebMessageAsString();
            // hand() posts an empty string when the link or picture has no href or src; that is
            // ignored here.
            if (m is not { Length: > 0 }) return;
            // "act:" is the prefix hand() adds for data-act buttons. m[4..] strips it, so
            // "act:share:3" raises "share:3".
            if (m.StartsWith("act:", StringComparison.Ordinal)) ActionClicked?.Invoke(m[4..]);
            else if (m.StartsWith(PictureHost, StringComparison.OrdinalIgnoreCase))
                OpenPicture(m[PictureHost.Length..]);
            else LinkClicked?.Invoke(m);
        };
        // Scripts sent before the page was ready run now, in order.
        core.NavigationCompleted += (_, _) =>
        {
            _ready = true;
            // ExecuteScriptAsync is not awaited, but the scripts are queued here in the order they
            // were sent, so add() calls still land in conversation order. Running them before the
            // page loaded would fail, because the functions in Script don't exist yet.
            foreach (var s in _waiting) core.ExecuteScriptAsync(s);
            _waiting.Clear();
        };
        // The ids intro, log and live are the ones Script and setPart() look up, so they must stay
        // as they are. The picture host is passed without its trailing slash.
        core.NavigateToString(Web.Page(_p, Style, "<main><div id=\"intro\"></div><div id=\"log\"></div><div id=\"live\"></div></main>", Script,
            PictureHost.TrimEnd('/')));
    }

    /// <summary>Opens an attachment the page asked for: text in Notepad, anything else the
    /// OS's own way. Only a plain name, in the attachments folder, can be asked for.</summary>
    private void OpenPicture(string name)
    {
        name = Uri.UnescapeDataString(name);
        var file = Path.Combine(_attachments, name);
        // The unescaped name is checked, not the raw one, so "%2F" or "%5C" cannot smuggle in a
        // separator. A name with no separator keeps Path.Combine inside the attachments folder. An
        // empty name fails the "+" in SafeName and opens nothing.
        if (!SafeName().IsMatch(name) || !File.Exists(file)) return;
        var kind = Attachments.Of(file);
        if (kind == Attachments.Kind.Other) return;
        try
        {
            // ArgumentList passes the path as a single quoted argument, so a path with spaces
            // reaches Notepad whole.
            if (kind == Attachments.Kind.Text) Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { file } });
            else Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Letters, digits, dot, underscore and hyphen only; no slash, backslash, colon or space.
    /// </summary>
    private static readonly Regex SafeNameRegex = new(@"^[A-Za-z0-9._-]+$");
    private static partial Regex SafeName();
    private static partial Regex SafeName() => SafeNameRegex;

    public void Append(ChatMessage m, int index, bool live = false) =>
        Run($"add({Web.Json(Html(m, index, live && m.Kind == MessageKind.System && ChangeNote().IsMatch(m.Text)))})");

    /// <summary>Whether this window can carry a message elsewhere — shows each message's
    /// "Share into…" control when true.</summary>
    public void SetRooms(bool shareable) => Run($"document.body.classList.toggle('rooms',{(shareable ? "true" : "false")})");

    /// <summary>A button under the last message, reporting back through
    /// <see cref="ActionClicked"/> with the button's tag. The label is text, the tag is
    /// ours; nothing from the message reaches either.</summary>
    public void AddButton(string act, string label, string title) =>
        Run($"(function(){{const s=log.lastElementChild;if(!s)return;const d=document.createElement('div');d.className='acts';" +
            $"const b=document.createElement('button');b.dataset.act={Web.Json(act)};b.textContent={Web.Json(label)};b.title={Web.Json(title)};" +
            "d.appendChild(b);s.appendChild(d);})()");

    /// <summary>Takes off the Undo button once the change has been undone, so there is no
    /// second press to make.</summary>
    public void Undone() => Run("log.querySelectorAll('.acts [data-act=undo]').forEach(b=>b.remove())");

    /// <summary>Everything that is not the conversation itself, as one block above it,
    /// replaced whenever the window recomputes it. Trusted markup from our own formatting;
    /// nothing from the conversation reaches it.</summary>
    public void SetIntro(string html) => Run($"setPart('intro',{Web.Json(html)})");

    /// <summary>The live panel under the log: messages still being written, replaced as one
    /// unit as they grow, and never kept.</summary>
    public void SetLive(string html) => Run($"setPart('live',{Web.Json(html)})");

    /// <summary>A turn's closing note: the message that gets the Undo and See changes
    /// buttons.</summary>
    private static readonly Regex ChangeNoteRegex = new(@"^\S+ changed \d+ files? this turn:");
    private static partial Regex ChangeNote();
    private static partial Regex ChangeNote() => ChangeNoteRegex;

    /// <summary>Brings the message with this number — its data-n attribute — on screen and
    /// highlights it briefly. Nothing when no such message is shown.</summary>
    public void GoTo(int index) => Run($"goTo({index})");

    public void Clear()
    {
        // Dropping the queue first means that, before the page is ready, only clearAll() is left
        // waiting. No message from the old conversation gets drawn after it.
        _waiting.Clear();                                   // nothing queued for the old conversation
        Run("clearAll()");
    }

    private void Run(string script)
    {
        // Until NavigationCompleted has set _ready, scripts are held in _waiting rather than run.
        if (_ready) _web.CoreWebView2.ExecuteScriptAsync(script);
        else _waiting.Add(script);
    }

    private string Html(ChatMessage m, int index, bool changes = false)
    {
        // These class names select the .system, .error and .quiet rules in Style. "quiet" is added
        // only to agent messages that Symposium.NothingNew accepts.
        var role = m.Kind switch
        {
            MessageKind.System => "system",
            MessageKind.Error => "error",
            MessageKind.User => "user",
            _ => "agent",
        } + (m.Kind == MessageKind.Agent && Symposium.NothingNew(m.Text) ? " quiet" : "");
        // For an error message this text follows the time in the header, as in "3:05 PM   didn't
        // answer".
        var didntAnswer = m.Kind == MessageKind.Error ? "   didn't answer" : "";
        var share = m.Kind is MessageKind.User or MessageKind.Agent
            ? $"<button class=\"sh\" data-act=\"share:{index}\" title=\"Share this message into another room\">Share into…</button>"
            : "";
        // The speaker name is HTML-encoded, since it is written straight into the markup. data-n
        // carries the index that goTo() looks up.
        return $"<section class=\"msg {role}\" data-n=\"{index}\"><header><b style=\"color:{Web.Hex(_p.For(m.Speaker, m.Kind))}\">" +
               $"{WebUtility.HtmlEncode(m.Speaker)}</b><span>{m.At:h:mm tt}{didntAnswer}</span>{share}</header>" +
               $"<div class=\"body\">{Body(m.Kind == MessageKind.Agent ? Steps.ForChat(m.Text, "") : m.Text)}</div>" +
               (changes
                   ? "<div class=\"acts\"><button data-act=\"undo\" title=\"Put these files back as they were before this turn (you see the list first)\">↶ Undo</button>" +
                     "<button data-act=\"changes\" title=\"See exactly what changed, file by file\">See changes</button></div>"
                   : "") +
               "</section>";
    }

    /// <summary>A Markdown rendering of a message — headings, lists, emphasis, tables and
    /// code. <see cref="FileLink"/> marks a bare file link first so it becomes openable, and
    /// an attachment's link is pointed at the page's own picture host. Raw HTML never reaches
    /// the log: <see cref="MarkdownExtensions.DisableHtml"/>.</summary>
    private static string Body(string text) => Markdig.Markdown.ToHtml(
        FileLink().Replace(text, "<$0>").Replace("](attachments/", $"]({PictureHost}", StringComparison.Ordinal), Markdown);

    private static readonly Regex FileLinkRegex = new(@"(?<![<(\[])\bfile:///[^\s<>)]+");
    private static partial Regex FileLink();
    private static partial Regex FileLink() => FileLinkRegex;

    /// <summary>
    /// DisableHtml makes raw HTML in a message show as text. Soft line breaks become hard ones, so
    /// a single newline in a message starts a new line on the page.
    /// </summary>
    private static readonly MarkdownPipeline Markdown = new MarkdownPipelineBuilder()
        .UsePipeTables().UseAutoLinks().UseSoftlineBreakAsHardlineBreak().DisableHtml().Build();
}
