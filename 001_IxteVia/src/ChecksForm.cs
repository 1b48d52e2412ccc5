/*
 * Edits the saved checks held by a Checks store and hands one back to run. Selecting a list entry
 * loads that check into the editor fields through Show, which records its id in _editing. Save and
 * Run now both go through SaveShown, which builds a Check from the fields, stores it, rebuilds the
 * list with Fill and reselects the saved entry by id. Run now also sets ToRun and closes with
 * DialogResult.OK, so the caller reads ToRun after the dialog returns. List positions are taken to
 * match the order of _checks.All.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static IxteVia.Checks;

namespace IxteVia;

/// <summary>Saved checks: a message put to Claude, Gemini or both, run on request or by a reminder.</summary>
internal sealed class ChecksForm : Form
{
    /// <summary>
    /// Set only by Run now after SaveShown succeeds; it stays null when the form is closed with
    /// Close.
    /// </summary>
    public Check? ToRun { get; private set; }

    private readonly Checks _checks;
    private readonly Palette _p = Palette.Current;

    private readonly ListBox _list;
    private readonly TextBox _name, _message, _sites, _commands;
    private readonly ComboBox _runner;
    private readonly CheckBox _notify, _log, _onlyChanged;
    private readonly Label _lastRun;
    /// <summary>
    /// Id of the check on screen; empty means the fields describe a new, unsaved check, and Delete
    /// then does nothing.
    /// </summary>
    private string _editing = "";
    private readonly ToolTip _lastRunTip = new() { AutoPopDelay = 30000 };

    public ChecksForm(Checks checks)
    {
        _checks = checks;
        Text = "Checks";
        Font = new Font("Segoe UI", 10f);
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Takes 90% of the working area under the cursor, capped at 1120×860; a 1280×720 area
        // gives 1152 capped to 1120 wide and 648 high.
        ClientSize = new Size(Math.Min(1120, area.Width * 9 / 10), Math.Min(860, area.Height * 9 / 10));
        MinimumSize = new Size(760, 620);
        StartPosition = FormStartPosition.CenterParent;
                BackColor = _p.Window;
        ForeColor = _p.Text;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(14, 10, 14, 10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label
        {
            Text = "A check is a saved message for Claude, Gemini or both, run on request or by a reminder. It never changes files. The websites and exact commands listed are used without asking; anything else still asks.",
            AutoSize = true,
            MaximumSize = new Size(860, 0),
            ForeColor = _p.Muted,
            Margin = new Padding(0, 0, 0, 8),
        }, 0, 0);
        // Fetches the intro label just placed at cell (0,0) so it can span both columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);

        _list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, IntegralHeight = false };
        // The list index maps straight into _checks.All because Fill adds names in that order; -1
        // (no selection) shows a blank form.
        _list.SelectedIndexChanged += (_, _) => Show(_list.SelectedIndex >= 0 ? _checks.All[_list.SelectedIndex] : null);
        layout.Controls.Add(_list, 0, 1);

        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10, 0, 0, 0) };
        // One style per control added below, in the same order; the 50, 15 and 35 percent rows are
        // the message, sites and commands boxes, which share the spare height.
        foreach (var p in new float[] { 0, 0, 0, 0, 50, 0, 15, 0, 35, 0, 0 }) form.RowStyles.Add(p > 0 ? new RowStyle(SizeType.Percent, p) : new RowStyle(SizeType.AutoSize));

        _name = Box(false);
        _message = Box(true);
        _sites = Box(true);
        _commands = Box(true);
        _runner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = _p.Surface, ForeColor = _p.Text, Width = 220, Margin = new Padding(0, 0, 0, 8) };
        _runner.Items.AddRange(new object[] { "Claude", "Gemini", "Both (they compare)" });
        _runner.SelectedIndex = 0;
        _notify = Tick("Windows notification");
        _log = Tick("Add to today's log");
        _onlyChanged = Tick("Only tell me if something changed");
        _lastRun = new Label { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Height = Font.Height + 6, ForeColor = _p.Muted, Margin = new Padding(0, 4, 0, 0) };

        form.Controls.Add(Caption("Name"));                                                          form.Controls.Add(_name);
        form.Controls.Add(Row(Caption("Who runs it"), _runner));
        form.Controls.Add(Caption("What it's asked"));                                              form.Controls.Add(_message);
        form.Controls.Add(Caption("Websites it may read without asking (one per line, e.g. addons.mozilla.org)")); form.Controls.Add(_sites);
        form.Controls.Add(Caption("Commands it may run without asking: exactly as written, one per line (others still ask)")); form.Controls.Add(_commands);
        var options = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 0) };
        options.Controls.Add(Caption("When it's done:"));
        options.Controls.AddRange(new Control[] { _notify, _log, _onlyChanged });
        form.Controls.Add(options);
        form.Controls.Add(_lastRun);

        layout.Controls.Add(form, 1, 1);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
        var close = Button("Close", false);
        close.DialogResult = DialogResult.Cancel;
        var run = Button("Run now", true);
        // A failed check of the fields returns null, so the dialog stays open and ToRun is left
        // unchanged.
        run.Click += (_, _) => { var check = SaveShown(); if (check != null) { ToRun = check; DialogResult = DialogResult.OK; } };
        var save = Button("Save", false);
        save.Click += (_, _) => SaveShown();
        var delete = Button("Delete", false);
        // Show(null) clears _editing after the delete, so the next Save stores a new check rather
        // than reusing the deleted id.
        delete.Click += (_, _) => { if (_editing.Length > 0) { _checks.Delete(_editing); Fill(); Show(null); } };
        var add = Button("New", false);
        // Clearing _editing through Show(null) makes the next Save create a check instead of
        // overwriting the one that was selected.
        add.Click += (_, _) => { _list.ClearSelected(); Show(null); _name.Focus(); };
        buttons.Controls.AddRange(new Control[] { close, run, save, delete, add });
        layout.Controls.Add(buttons, 0, 2);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        CancelButton = close;

        // Title bar styling needs the window handle, so it waits for HandleCreated.
        HandleCreated += delegate { _p.StyleTitleBar(this); };
        Fill();
        // Selecting the first entry fires SelectedIndexChanged, which loads it into the fields.
        if (_checks.All.Count > 0) _list.SelectedIndex = 0;
    }

    private Check? SaveShown()
    {
        // Splits a box into trimmed, non-blank lines; "a.com\r\n\r\n  b.org " becomes ["a.com",
        // "b.org"].
        List<string> Lines(TextBox box) => box.Text.Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        if (_name.Text.Trim().Length == 0 || _message.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "A check needs a name and what it's asked.", "Checks", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        // The stored version's LastResult and LastRun are carried into the new Check so that
        // editing keeps the last run's outcome.
        var existing = _checks.Find(_editing);
        // Index-to-name mapping must stay in step with the switch in Show.
        var runner = _runner.SelectedIndex == 1 ? "Gemini" : _runner.SelectedIndex == 2 ? "Both" : "Claude";
        var saved = _checks.Save(new Check(_editing, _name.Text.Trim(), _message.Text.Trim(), Lines(_sites), runner,
            Lines(_commands), _notify.Checked, _log.Checked, _onlyChanged.Checked, existing?.LastResult, existing?.LastRun));
        Fill();
        // Setting SelectedIndex fires Show, reloading the fields from the stored check; if the id
        // is not found, FindIndex gives -1 and the selection clears.
        _list.SelectedIndex = _checks.All.ToList().FindIndex(c => c.Id == saved.Id);
        return saved;
    }

    /// <summary>Null shows a blank form for a new check.</summary>
    private void Show(Check? check)
    {
        _editing = check?.Id ?? "";
        _name.Text = check?.Name ?? "";
        // Stored line breaks are turned into Environment.NewLine so the multiline box shows them
        // as separate lines.
        _message.Text = check?.Message.Replace("\n", Environment.NewLine) ?? "";
        _sites.Text = string.Join(Environment.NewLine, check?.Sites ?? Array.Empty<string>());
        _commands.Text = string.Join(Environment.NewLine, check?.AllowedCommands ?? Array.Empty<string>());
        _runner.SelectedIndex = check?.Runner switch { "Gemini" => 1, "Both" => 2, _ => 0 };
        _notify.Checked = check?.Notify ?? false;
        _log.Checked = check?.Log ?? false;
        _onlyChanged.Checked = check?.OnlyIfChanged ?? false;
        // The one-line label gets the result with line breaks turned into spaces and cut to 200
        // characters; the tooltip below keeps the line breaks and allows up to 1500.
        _lastRun.Text = check?.LastRun is { } ago ? $"Last run {ago:ddd d MMM, HH:mm}: {Shorten(check.LastResult?.Replace("\n", " ") ?? "", 200)}" : "Not run yet.";
        _lastRunTip.SetToolTip(_lastRun, check?.LastRun is { } full ? $"Last run {full:ddd d MMM, HH:mm}:\n{Shorten(check.LastResult ?? "", 1500)}" : "");
    }

    /// <summary>
    /// Cuts text to max characters and adds an ellipsis; with 205 characters and max 200, the
    /// result is 201 characters long.
    /// </summary>
    private static string Shorten(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    private CheckBox Tick(string text) => new() { Text = text, AutoSize = true, ForeColor = _p.Text, Margin = new Padding(8, 2, 4, 0) };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        return row;
    }

    private void Fill()
    {
        // Clearing Items can raise SelectedIndexChanged and reset _editing through Show(null), so
        // the id is saved first and restored afterwards.
        var selected = _editing;
        _list.Items.Clear();
        foreach (var c in _checks.All) _list.Items.Add(c.Name);
        _editing = selected;
    }

    /// <summary>
    /// Multiline boxes take Enter as a new line instead of passing it to the form, and they scroll
    /// vertically.
    /// </summary>
    private TextBox Box(bool multiline) => new()
    {
        Dock = DockStyle.Fill,
        Multiline = multiline,
        AcceptsReturn = multiline,
        ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = _p.Surface,
        ForeColor = _p.Text,
        Margin = new Padding(0, 0, 0, 8),
    };

    private Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 2) };

    /// <summary>
    /// The accent colour with white text marks the main action, Run now; all other buttons use the
    /// alternate surface colour.
    /// </summary>
    private Button Button(string text, bool accent) => new()
    {
        Text = text,
        AutoSize = true,
        FlatStyle = FlatStyle.Flat,
        BackColor = accent ? _p.Accent : _p.SurfaceAlt,
        ForeColor = accent ? Color.White : _p.Text,
        Margin = new Padding(3),
        Padding = new Padding(8, 2, 8, 2),
        MinimumSize = new Size(0, 30),
                Cursor = Cursors.Hand,
    };
}
