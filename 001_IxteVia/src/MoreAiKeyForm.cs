/*
 * Walks the user through getting a key for one extra AI, pasting it, and having it checked before
 * it is saved. The constructor lays out numbered steps in a one-column table, masks the key box by
 * default, and wires the save button, which is also the Accept button, to CheckAndSaveAsync. That
 * method trims the key and asks MoreAis.CheckKeyAsync for an error message. Only when no error
 * comes back does it pass the key to MoreAiKeys.Save and set DialogResult to OK. Each failure it
 * handles is written to the shared _result label, and the dialog stays open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxteVia;

/// <summary>Paste, check and save a key for one of the extra AIs.</summary>
internal sealed class MoreAiKeyForm : Form
{
    /// <summary>
    /// Read once in the constructor, so every colour this form sets comes from the same palette.
    /// </summary>
    private readonly Palette _p;
    private readonly MoreAi _ai;
    private readonly TextBox _key;
    /// <summary>
    /// One status line shared by the page-opening failure, the check and the save. AutoSize is off
    /// with a fixed 560×46 box, so long messages wrap inside it.
    /// </summary>
    private readonly Label _result;
    private readonly Button _save;

    public MoreAiKeyForm(MoreAi ai, bool replacing)
    {
        _p = Palette.Current;
        _ai = ai;
        // For example, replacing set to true with a Name of "Echo" gives the title "Replace Echo's
        // key".
        Text = (replacing ? "Replace " : "Add ") + ai.Name + "'s key";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(600, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        _result = new Label { AutoSize = false, Size = new Size(560, 46), Margin = new Padding(0, 6, 0, 0) };

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 12, 16, 8) };
        body.Controls.Add(Step("1. Get a key from " + ai.Vendor));
        body.Controls.Add(Words(
            $"On {ai.Vendor}'s page, sign in, create an API key and copy it. " +
            $"Usage is billed by {ai.Vendor}, so the account needs credit. {ai.Note}"));

        var openPage = Button("Open " + ai.Vendor + "'s key page", accent: false);
        openPage.Click += (_, _) =>
        {
            // UseShellExecute hands the address to the shell to open. If anything throws, the
            // address is shown so it can be typed by hand.
            try { Process.Start(new ProcessStartInfo(ai.KeyPage) { UseShellExecute = true }); }
            catch (Exception) { _result.ForeColor = _p.WarningText; _result.Text = "The page didn't open. In your browser, go to " + ai.KeyPage; }
        };
        body.Controls.Add(openPage);

        body.Controls.Add(Step("2. Paste it here"));
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
        _key = new TextBox { Width = 440, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, UseSystemPasswordChar = true, Margin = new Padding(0, 4, 8, 0) };
        var show = new CheckBox { Text = "Show", AutoSize = true, ForeColor = _p.Text, Margin = new Padding(0, 6, 0, 0) };
        // While Show is unticked, the key stays masked.
        show.CheckedChanged += (_, _) => _key.UseSystemPasswordChar = !show.Checked;
        row.Controls.AddRange(new Control[] { _key, show });
        body.Controls.Add(row);
        body.Controls.Add(Words(
            $"QuaveRio checks it with {ai.Vendor}, then keeps it encrypted for your Windows account on this PC. It's only sent to {ai.Vendor}."));
        body.Controls.Add(_result);

        var footer = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12),
        };
        var cancel = Button("Cancel", accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        _save = Button("3. Check and save", accent: true);
        _save.Click += async (_, _) => await CheckAndSaveAsync();
        footer.Controls.AddRange(new Control[] { cancel, _save });

        Controls.Add(body);
        Controls.Add(footer);
        // Enter runs the check and save, and Escape presses Cancel, whose DialogResult closes the
        // dialog.
        AcceptButton = _save;
        CancelButton = cancel;
        // Styling the title bar needs a window handle, so it waits for HandleCreated.
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) => _key.Focus();
    }

    private async System.Threading.Tasks.Task CheckAndSaveAsync()
    {
        // Trimming keeps stray whitespace from a paste out of the check and the save. A key that
        // is empty after trimming stops here, before any call to the vendor.
        string key = _key.Text.Trim();
        if (key.Length == 0)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = "Paste the key first.";
            _key.Focus();
            return;
        }
        // The button is disabled so it can't be clicked again while a check is pending.
        _save.Enabled = false;
        _result.ForeColor = _p.Muted;
        _result.Text = "Checking with " + _ai.Vendor + "…";

        string? error = await MoreAis.CheckKeyAsync(_ai, key);
        // The dialog may have been closed during the await, for example by Cancel, and its
        // controls must not be touched after that.
        if (IsDisposed) return;
        // The button is re-enabled before the result is looked at, so a failed key can be
        // corrected and tried again.
        _save.Enabled = true;
        if (error != null)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = error;
            _key.Focus();
            return;
        }
        // Only these three exception types are shown to the user; any other exception from Save is
        // not caught here.
        try { MoreAiKeys.Save(_ai, key); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _result.ForeColor = _p.WarningText;
            _result.Text = "The key works, but it couldn't be kept: " + e.Message;
            return;
        }
        // OK is set only after both the check and the save succeeded, and setting DialogResult
        // closes a modal form.
        DialogResult = DialogResult.OK;
    }

    private Label Step(string text) => new()
    {
        Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), ForeColor = _p.Text,
        Margin = new Padding(0, 6, 0, 2),
    };

    /// <summary>
    /// A maximum height of 0 leaves the height unlimited, so the text wraps at 560 pixels and grows
    /// downward.
    /// </summary>
    private Label Words(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = _p.Muted,
        Margin = new Padding(0, 0, 0, 6),
    };

    /// <summary>
    /// The accent style, white text on the palette's accent colour, marks the main action; other
    /// buttons use SurfaceAlt.
    /// </summary>
    private Button Button(string text, bool accent) => new()
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
        BackColor = accent ? _p.Accent : _p.SurfaceAlt, ForeColor = accent ? Color.White : _p.Text,
        Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 30),
        Cursor = Cursors.Hand,
    };
}
