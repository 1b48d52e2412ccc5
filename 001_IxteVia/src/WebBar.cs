using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net;
using System.Text.Json;

namespace IxteVia;

/// <summary>The bars that live on top of Dorvevex (the tools bar and the status bar).
/// They look and behave the same on both surfaces, so they're drawn with the web's
/// tokens through small WebView2 pages.</summary>
internal abstract class WebBar : UserControl
{
    /// <summary>Mono's WinForms has no per-monitor DPI: the bar is laid out at 96 dpi.</summary>
    private int DeviceDpi => 96;

    protected readonly Palette _p;
    private readonly string _style;
    private bool _ready;
    private string? _pending;

    /// <summary>A tool or action was clicked. Fires with the screen rectangle of the
    /// thing that was clicked so a popup can be anchored to it without relaying out
    /// (and therefore without flickering) the bar.</summary>
    public event Action<string, Rectangle>? Clicked;

    /// <summary>Raised with the height the bar needs whenever its content changes size.</summary>
    public event Action<int>? HeightNeeded;

    private const string Base = """
        html,body{overflow:hidden;user-select:none}
        button{font:inherit;color:inherit;cursor:pointer}
        .dis{opacity:.45;cursor:default}
        """;

    private const string Script = """
        const page=document.getElementById('page');
        function show(html){page.innerHTML=html;report();}
        function report(){window.chrome.webview.postMessage(JSON.stringify({height:page.getBoundingClientRect().height}));}
        new ResizeObserver(report).observe(page);
        document.addEventListener('click',e=>{
          const t=e.target.closest('[data-act]');
          if(!t||t.classList.contains('dis'))return;
          e.preventDefault();
          const r=t.getBoundingClientRect();
          window.chrome.webview.postMessage(JSON.stringify({act:t.dataset.act,x:r.left,y:r.top,w:r.width,h:r.height}));
        });
        """;

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    protected WebBar(Palette palette, string style, Color background)
    {
        _p = palette;
        _style = style;
        BackColor = background;
        _web.DefaultBackgroundColor = background;
        Controls.Add(_web);
        // WebView2 needs a window handle, so startup waits until the handle exists.
        HandleCreated += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // If WebView2 cannot start, the bar stays empty and never becomes ready, so ShowHtml keeps
        // only the last HTML and Find always returns null.
        try { await _web.EnsureCoreWebView2Async(await Web.Environment); }
        catch (Exception) { return; }
        var core = _web.CoreWebView2;
        Web.Lock(core);
        core.Settings.IsZoomControlEnabled = false;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Once the bar's page has loaded, any further navigation is cancelled, so content only
        // ever changes through show() and the page is never reloaded or led away.
        core.NavigationStarting += (_, e) => { if (_ready) e.Cancel = true; };

        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var msg = JsonDocument.Parse(e.TryGetWebMessageAsString() ?? "");
                var root = msg.RootElement;
                // The page reports sizes in device-independent pixels; at 144 DPI the scale is
                // 1.5, so a reported height of 28 becomes 42.
                var scale = DeviceDpi / 96f;
                Rectangle Rect() => new(D("x"), D("y"), D("w"), D("h"));
                int D(string name) => (int)Math.Round(root.GetProperty(name).GetDouble() * scale);

                // A message with a height is a size report and is never also treated as a click.
                if (root.TryGetProperty("height", out var _)) { HeightNeeded?.Invoke(D("height")); return; }
                if (root.TryGetProperty("act", out var act) && act.GetString() is { } a)
                    Clicked?.Invoke(a, Rect());
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) { }
        };

        core.NavigationCompleted += (_, _) =>
        {
            _ready = true;
            // Content handed to ShowHtml before the page finished loading is replayed here; only
            // the latest call survives, since each one overwrites the pending value.
            if (_pending is { } html) core.ExecuteScriptAsync($"show({Web.Json(html)})");
            _pending = null;
        };
        core.NavigateToString(Web.Page(_p, Base + _style, "<div id=\"page\"></div>", Script + PageScript));
    }

    /// <summary>Replaces the page's content. Echoes become a swap of a fragment instead
    /// of a reload of the page, so the bar doesn't flicker while it's open.</summary>
    protected void ShowHtml(string html)
    {
        // The HTML is JSON-encoded so it reaches show() as a single string literal.
        if (_ready) _web.CoreWebView2.ExecuteScriptAsync($"show({Web.Json(html)})");
        else _pending = html;
    }

    /// <summary>Where an element is right now, in the bar's client coordinates, so an
    /// overlay can be pinned to it. The page returns device-independent pixels and this
    /// converts them. Null when the rectangle can't be found or is off-surface.</summary>
    public async Task<Rectangle?> Find(string selector)
    {
        if (!_ready) return null;
        try
        {
            // Only elements with layout boxes count; the first is scrolled into view, and the
            // result is the union of all matches, returned as [x, y, width, height].
            var result = await _web.CoreWebView2.ExecuteScriptAsync(
                "(()=>{const l=[...document.querySelectorAll(" + Web.Json(selector) + @")].filter(e=>e.getClientRects().length);if(!l.length)return null;l[0].scrollIntoView({block:'nearest'});const r=l.map(e=>e.getBoundingClientRect());const x=Math.min(...r.map(b=>b.left)),y=Math.min(...r.map(b=>b.top));return [x,y,Math.max(...r.map(b=>b.right))-x,Math.max(...r.map(b=>b.bottom))-y];})()");
            using var doc = JsonDocument.Parse(result);
            // The script returns null when nothing matches, which parses to a non-array.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var scale = DeviceDpi / 96f;
            var b = doc.RootElement.EnumerateArray().Select(n => (int)Math.Round(n.GetDouble() * scale)).ToArray();
            // Clipping to the client area keeps an overlay from being pinned outside the bar; a
            // box entirely outside clips to empty and yields null.
            var view = Rectangle.Intersect(new Rectangle(b[0], b[1], b[2], b[3]), ClientRectangle);
            return view.Width > 0 && view.Height > 0 ? view : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IndexOutOfRangeException) { return null; }
    }

    /// <summary>The script appended to the page.</summary>
    protected virtual string PageScript => "";

    /// <summary>HTML-encodes text for the bar's pages.</summary>
    protected static string E(string text) => WebUtility.HtmlEncode(text);

    /// <summary>A stroked 24×24 icon, matching the web's glyphs (Lucide).</summary>
    protected static string Icon(string path, int size = 16)
        => $"<svg width=\"{size}\" height=\"{size}\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
           $"stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{path}</svg>";
}
