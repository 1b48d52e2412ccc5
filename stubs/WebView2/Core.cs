// A STAND-IN for Microsoft's WebView2, not the real thing. WebView2 is a browser engine that needs
// Microsoft Edge, which can't run here, so this plain library takes its place with only the members
// the program calls. It runs no script and draws no page: it raises the navigation events in order,
// answers every script with JSON null, and shows the page's text and the text each script hands it
// as plain text, tags removed, so the screen shows what the page would say.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Where a browser would keep its profile. Here there is nothing to keep.</summary>
public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

/// <summary>The page's switches. They are kept and change nothing here.</summary>
public sealed class CoreWebView2Settings
{
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
{
    public string TryGetWebMessageAsString() => message;
}

public sealed class CoreWebView2InitializationCompletedEventArgs(Exception? error) : EventArgs
{
    public bool IsSuccess => InitializationException is null;
    public Exception? InitializationException { get; } = error;
}

/// <summary>The page in a <see cref="WinForms.WebView2"/>, as text.</summary>
public sealed class CoreWebView2
{
    private readonly Action<string> _show;
    private string _page = "";
    /// <summary>The text scripts handed over, under the call that handed it: "show(…)", "setPart('live',…)".</summary>
    private readonly List<(string Call, string Text)> _parts = [];

    internal CoreWebView2(Action<string> show) => _show = show;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // never raised here: no page asks for a window
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Loads a page: NavigationStarting, and unless that cancels it, the page's text and
    /// NavigationCompleted.</summary>
    public void NavigateToString(string html)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs("about:blank");
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        _page = Plain(html);
        _parts.Clear();
        Show();
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
    }

    /// <summary>Runs nothing. A script that calls one function with plain arguments
    /// (<c>show("…")</c>, <c>setPart('live',"…")</c>) has the text of its string arguments shown in
    /// place of what the same call showed before; <c>add(…)</c> adds to it, like a log, and a call
    /// with no arguments (<c>clearAll()</c>) takes away what scripts showed. Every script answers
    /// JSON null.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (Call.Match(javaScript) is { Success: true } call)
        {
            var name = call.Groups[1].Value;
            var args = call.Groups[2].Value;
            var texts = new List<string>();
            foreach (Match literal in Literal.Matches(args)) texts.Add(Plain(Unquote(literal.Value)));
            var key = name + "(" + Literal.Replace(args, "").Trim() + ")";
            if (args.Trim().Length == 0) _parts.Clear();
            else if (texts.Count > 0)
            {
                var i = _parts.FindIndex(p => p.Call == key);
                var text = string.Join("\r\n", texts);
                if (i < 0) _parts.Add((key, text));
                else _parts[i] = (key, name == "add" ? _parts[i].Text + "\r\n" + text : text);
            }
            Show();
        }
        return Task.FromResult("null");
    }

    /// <summary>Folders are served to no page here.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

    /// <summary>Not in the real WebView2: what the page's <c>window.chrome.webview.postMessage(message)</c>
    /// would do, for a test or a try to act as the page.</summary>
    public void PostWebMessageFromPage(string message) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));

    private void Show()
    {
        var all = new List<string> { _page };
        foreach (var part in _parts) all.Add(part.Text);
        _show(string.Join("\r\n", all.FindAll(t => t.Length > 0)));
    }

    private static readonly Regex Call = new(
        @"^\s*([A-Za-z_$][\w$]*)\(((?:\s*(?:""(?:\\.|[^""\\])*""|'[^'\\]*'|-?\d+(?:\.\d+)?|true|false|null)\s*,?)*)\)\s*;?\s*$",
        RegexOptions.Singleline);
    private static readonly Regex Literal = new(@"""(?:\\.|[^""\\])*""");
    private static readonly Regex Hidden = new(@"<(script|style|head)\b[\s\S]*?</\1\s*>", RegexOptions.IgnoreCase);
    private static readonly Regex Break = new(@"<(br|/p|/div|/section|/header|/nav|/li|/tr|/h[1-6]|/pre|/button|/label)\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new("<[^>]*>");

    /// <summary>Markup as the text a reader would see: no scripts, styles or tags, a line per block.</summary>
    private static string Plain(string html)
    {
        var text = WebUtility.HtmlDecode(Tag.Replace(Break.Replace(Hidden.Replace(html, ""), "\n"), " "));
        var lines = new List<string>();
        foreach (var line in text.Split('\n'))
            if (Regex.Replace(line, @"\s+", " ").Trim() is { Length: > 0 } kept) lines.Add(kept);
        return string.Join("\r\n", lines);
    }

    /// <summary>A JSON string literal's text.</summary>
    private static string Unquote(string literal)
    {
        var s = new StringBuilder();
        for (int i = 1; i < literal.Length - 1; i++)
        {
            if (literal[i] != '\\') { s.Append(literal[i]); continue; }
            char c = literal[++i];
            switch (c)
            {
                case 'n': s.Append('\n'); break;
                case 'r': s.Append('\r'); break;
                case 't': s.Append('\t'); break;
                case 'b': s.Append('\b'); break;
                case 'f': s.Append('\f'); break;
                case 'u': s.Append((char)Convert.ToInt32(literal.Substring(i + 1, 4), 16)); i += 4; break;
                default: s.Append(c); break;
            }
        }
        return s.ToString();
    }
}
