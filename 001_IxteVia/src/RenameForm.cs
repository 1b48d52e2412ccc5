namespace IxteVia;

/// <summary>
/// A new name for the discussion. The name is also the transcript's file name, so it has to be one
/// a file can have.
/// </summary>
internal sealed class RenameForm : Form
{
    private readonly Palette _p = Palette.Current;
    private readonly TextBox _name;
    private readonly Label _problem;

    public RenameForm(string current)
    {
        Text = "Rename discussion";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(520, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
        body.Controls.Add(new Label
        {
            Text = "The discussion's new name. Its transcript, rooms and Analyses move to it; the AIs carry on as before.",
            AutoSize = true, MaximumSize = new Size(488, 0), ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 8),
        });
        _name = new TextBox { Width = 488, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, Text = current };
        body.Controls.Add(_name);
        _problem = new Label { AutoSize = true, ForeColor = _p.WarningText, Margin = new Padding(0, 4, 0, 0) };
        body.Controls.Add(_problem);

        var footer = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12),
        };
        var cancel = _p.Button("Cancel", accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        var rename = _p.Button("Rename", accent: true);
        rename.Click += (_, _) =>
        {
            // The name becomes a file name in the transcripts folder, so an empty one, or one with a
            // character a file name can't hold, keeps the dialog open with the reason.
            if (NewName.Length == 0) { _problem.Text = "Give the discussion a name."; return; }
            if (NewName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || NewName.EndsWith(".", StringComparison.Ordinal))
            {
                _problem.Text = "A name can't hold any of \\ / : * ? \" < > | or end with a dot.";
                return;
            }
            DialogResult = DialogResult.OK;
        };
        footer.Controls.AddRange(new Control[] { cancel, rename });

        Controls.Add(body);
        Controls.Add(footer);
        AcceptButton = rename;
        CancelButton = cancel;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        // The old name is selected, so typing replaces it.
        Shown += (_, _) => { _name.SelectAll(); _name.Focus(); };
    }

    /// <summary>The name as typed, trimmed.</summary>
    public string NewName => _name.Text.Trim();
}
