// A STAND-IN for Microsoft's WebView2 control, not the real thing (see Core.cs): the page shows as
// plain text in a read-only box.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>A control that shows a page's text.</summary>
public class WebView2 : Control
{
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
        ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
    };

    public WebView2() => Controls.Add(_text);

    /// <summary>Null until <see cref="EnsureCoreWebView2Async"/>.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

    /// <summary>Under the page: the box's colour, with text that reads on it.</summary>
    public Color DefaultBackgroundColor
    {
        get => _text.BackColor;
        set
        {
            BackColor = _text.BackColor = value;
            _text.ForeColor = value.GetBrightness() < 0.5f ? Color.White : Color.Black;
        }
    }

    /// <summary>Makes the page, once, and says so.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(text => _text.Text = text);
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }
        return Task.CompletedTask;
    }

    public void NavigateToString(string htmlContent) => CoreWebView2.NavigateToString(htmlContent);
}
