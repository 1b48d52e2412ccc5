/*
 * Collects a Gemini API key, confirms that it works and stores it before the dialog reports
 * success. One button opens the key page in the browser. The check-and-save button passes the
 * trimmed key to GeminiKey.CheckAsync and, only when that returns no problem, calls GeminiKey.Save
 * and closes with OK. An empty key, a failed check or a failed save is shown in the result line,
 * and the dialog stays open. Cancel or Escape closes it with Cancel.
 */
using System.Diagnostics;

namespace IxteVia;

/// <summary>
/// Asks for Gemini's API key: a button to get one from Google, one box to put it in, and a
/// check with Google before the window closes, so a wrong key is caught now rather than in
/// the middle of a meeting.
/// </summary>
internal sealed class GeminiKeyForm : Form
{
    /// <summary>
    /// Read on every use, so the address follows whatever content is current.
    /// </summary>
    static string KeyPage => Content.Current.GeminiKeyPage;
    readonly Palette _p;
    readonly TextBox _key;
    readonly Label _result;
    readonly Button _save;

    /// <summary>
    /// replacing only picks the title; the layout is the same either way.
    /// </summary>
    public GeminiKeyForm(bool replacing)
    {
        _p = Palette.Current;
        Text = replacing ? Content.Current.GeminiKeyReplaceTitle : Content.Current.GeminiKeyAddTitle;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(600, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 12, 16, 8)
        };

        body.Controls.Add(Step(Content.Current.GeminiKeyStepGoogle));
        body.Controls.Add(Words(Content.Current.GeminiKeyInstruction));
        var open = Button("Open Google's key page", accent: false);
        open.Click += (_, _) => Open();
        body.Controls.Add(open);

        body.Controls.Add(Step(Content.Current.GeminiKeyStepPaste));
        var box = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6)
        };
        // Masked by default; the Show box toggles the masking.
        _key = new TextBox
        {
            Width = 440, BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface, ForeColor = _p.Text,
            UseSystemPasswordChar = true, Margin = new Padding(0, 4, 8, 0)
        };
        var show = new CheckBox
        {
            Text = "Show", AutoSize = true, ForeColor = _p.Text,
            Margin = new Padding(0, 6, 0, 0)
        };
        show.CheckedChanged += (_, _) => _key.UseSystemPasswordChar = !show.Checked;
        box.Controls.AddRange([_key, show]);
        body.Controls.Add(box);
        body.Controls.Add(Words(Content.Current.GeminiKeyPrivacy));

        // Fixed size with auto-size off, so messages of different lengths wrap inside the same
        // space instead of resizing the layout.
        _result = new Label { AutoSize = false, Size = new Size(560, 46), Margin = new Padding(0, 6, 0, 0) };
        body.Controls.Add(_result);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12)
        };
        var cancel = Button(Content.Current.CancelButton, accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        _save = Button(Content.Current.CheckAndSaveButton, accent: true);
        _save.Click += async (_, _) => await CheckAndSaveAsync();
        buttons.Controls.AddRange([cancel, _save]);

        Controls.Add(body);
        Controls.Add(buttons);
        AcceptButton = _save;
        CancelButton = cancel;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) => _key.Focus();
    }

    async Task CheckAndSaveAsync()
    {
        // Trimmed so stray spaces or line breaks from pasting are not sent. A key of only
        // whitespace counts as empty.
        var key = _key.Text.Trim();
        if (key.Length == 0)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = "Paste the key first.";
            _key.Focus();
            return;
        }
        // Disabled during the check so Enter or a second click cannot start another check at the
        // same time.
        _save.Enabled = false;
        _result.ForeColor = _p.Muted;
        _result.Text = "Checking with Google…";

        // CheckAsync returns the problem as text, or null when the key is accepted.
        var problem = await GeminiKey.CheckAsync(key);
        // The window may have been closed while waiting; in that case its controls are left alone.
        if (IsDisposed) return;
        _save.Enabled = true;
        if (problem is not null)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = problem;
            _key.Focus();
            return;
        }
        // Only file-access and invalid-operation failures are shown here; other exceptions
        // propagate.
        try { GeminiKey.Save(key); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = "The key works, but it couldn't be kept: " + e.Message;
            return;
        }
        // OK closes the dialog only after both the check and the save have succeeded.
        DialogResult = DialogResult.OK;
    }

    Label Step(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold),
        ForeColor = _p.Text, Margin = new Padding(0, 6, 0, 2)
    };

    /// <summary>
    /// A maximum height of 0 sets no height limit, so the text wraps at 560 px and grows downward.
    /// </summary>
    Label Words(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(560, 0),
        ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 6)
    };

    Button Button(string text, bool accent) => new()
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
        BackColor = accent ? _p.Accent : _p.SurfaceAlt,
        ForeColor = accent ? Color.White : _p.Text,
        Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2),
        MinimumSize = new Size(0, 30), Cursor = Cursors.Hand
    };

    void Open()
    {
        // UseShellExecute lets the system open the address in the default browser. Any failure
        // shows the address so it can be typed in by hand.
        try { Process.Start(new ProcessStartInfo(KeyPage) { UseShellExecute = true }); }
        catch (Exception)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = "The page didn't open. In your browser, go to " + KeyPage;
        }
    }
}
