using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace IxteVia;

/// <summary>What the window's web pages share: one browser environment, the locks on each page,
/// and the page itself, drawn in the palette's colours.</summary>
internal static class Web
{
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>The one browser environment every page runs in, made on first use, its profile
    /// kept in this PC's own settings folder.</summary>
    public static Task<CoreWebView2Environment> Environment =>
        _environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.LocalData, "WebView2"));

    /// <summary>A page of the window is no browser: no developer tools, no browser menu, no status
    /// bar, and no keys that reload, print or find in it. Copy and paste still work.</summary>
    public static void Lock(CoreWebView2 core)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
    }

    /// <summary>Text as a JavaScript string literal, quotes included. Quotes, backslashes, line
    /// breaks and every character outside plain ASCII are escaped, and so are &lt; and &gt;, so the
    /// literal can't end a script element it sits in.</summary>
    public static string Json(string text) => "\"" + JsonEncodedText.Encode(text) + "\"";

    /// <summary>A colour as CSS writes it, #rrggbb.</summary>
    public static string Hex(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";

    /// <summary>The message box's page: the pictures and files attached, a note line, the 📎 button
    /// and the box itself, with the script's ACCEPTED, MAXPICS and MAXBYTES filled in.</summary>
    public static string Page(Palette palette, string css, string script) =>
        Page(palette, css,
            "<div id=\"wrap\"><div id=\"pics\"></div><div id=\"note\"></div><div id=\"row\">" +
            "<button id=\"clip\" title=\"Attach pictures or files\">📎</button>" +
            "<textarea id=\"box\" placeholder=\"Write your message…\"></textarea></div></div>",
            script.Replace("ACCEPTED", Json(string.Join(",", Attachments.Accepted)))
                  .Replace("MAXPICS", Attachments.MaxPerMessage.ToString())
                  .Replace("MAXBYTES", Attachments.MaxBytes.ToString()));

    /// <summary>A whole page: the palette as CSS variables (--window, --surface, --alt, --border,
    /// --text, --muted, --accent, --warntext, --warnback, --error, --claude, --codex, --gemini), the
    /// page's own style, its body and its script. Nothing from outside loads but pictures from
    /// <paramref name="pictureHost"/>, when there is one.</summary>
    public static string Page(Palette palette, string css, string body, string script, string pictureHost = "")
    {
        var p = palette;
        var variables =
            $"--window:{Hex(p.Window)};--surface:{Hex(p.Surface)};--alt:{Hex(p.SurfaceAlt)};--border:{Hex(p.Border)};" +
            $"--text:{Hex(p.Text)};--muted:{Hex(p.Muted)};--accent:{Hex(p.Accent)};--warntext:{Hex(p.WarningText)};" +
            $"--warnback:{Hex(p.WarningBack)};--error:{Hex(p.Error)};--claude:{Hex(p.For("Claude", MessageKind.Agent))};" +
            $"--codex:{Hex(p.For("Codex", MessageKind.Agent))};--gemini:{Hex(p.For("Gemini", MessageKind.Agent))}";
        var pictures = pictureHost.Length > 0 ? " " + pictureHost : "";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
               $"<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; " +
               $"script-src 'unsafe-inline'; img-src data:{pictures}\">" +
               $"<style>:root{{{variables};color-scheme:{(p.Dark ? "dark" : "light")}}}" +
               "html,body{margin:0;background:var(--window);color:var(--text);font:14px/1.45 \"Segoe UI\",sans-serif}" +
               css + "</style></head><body>" + body + "<script>" + script + "</script></body></html>";
    }
}
