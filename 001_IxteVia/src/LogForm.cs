using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.Json;

namespace IxteVia;

/// <summary>Shows today's summary and lets the user check it before it's added to the dated log.</summary>
internal sealed class LogForm : Form
{
    private readonly TextBox _entry;
    private readonly Palette _p = Palette.Current;

    public LogForm(string file, bool exists, string draft)
    {
        Text = "Today's log";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(960, 760);
        MinimumSize = new Size(600, 420);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        // The file is spelled out first, since nobody's file names are already in their head.
        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(14, 10, 14, 10)
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the middle row stretches, so the text box grows with the window while the note and
        // the buttons keep their own height.
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(new Label
        {
            Text = "To be added to " + file + (exists ? "" : " (a new file for today)")
                + ". Read it, change anything that's wrong, then Add to log. Nothing is written until you do.",
            AutoSize = true,
            MaximumSize = new Size(920, 0),
            ForeColor = _p.Muted,
            Margin = new Padding(0, 0, 0, 6)
        });
        _entry = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            MaxLength = 0,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _p.Surface,
            ForeColor = _p.Text,
            // The model sends its lines with bare \n (it writes them that way). A Win32 multiline box only
            // shows a break as \r\n, so the lines would all run together. Convert here, and on the way out.
            Text = draft.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        };
        body.Controls.Add(_entry);

        FlowLayoutPanel buttons = new()
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 8, 0, 0)
        };
        Button cancel = Button("Cancel", accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        Button add = Button("Add to log", accent: true);
        add.Click += (_, _) =>
        {
            // Text made only of spaces counts as empty. The dialog stays open and nothing is
            // written.
            if (_entry.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "There's nothing to add.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // OK is set only after the check above, so a caller that gets OK always has a
            // non-empty Entry.
            DialogResult = DialogResult.OK;
        };
        buttons.Controls.AddRange([cancel, add]);
        body.Controls.Add(buttons);

        Controls.Add(body);
        CancelButton = cancel;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        Shown += (_, _) =>
        {
            // Read from the top rather than with the end already selected.
            _entry.SelectionStart = 0;
            _entry.SelectionLength = 0;
            _entry.Focus();
        };
    }

    /// <summary>
    /// Line breaks go back to bare \n and the ends are trimmed, so the log gets the same line
    /// endings whatever the box used.
    /// </summary>
    public string Entry => _entry.Text.Replace("\r\n", "\n").Trim();

    private Button Button(string text, bool accent)
    {
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt,
            ForeColor = accent ? Color.White : _p.Text,
            Margin = new Padding(3),
            Padding = new Padding(8, 2, 8, 2),
            MinimumSize = new Size(0, 30),
            Cursor = Cursors.Hand
        };
        // The border matches the fill colour on the accent button and uses the border colour on
        // the other, so both flat buttons show a defined edge.
        button.FlatAppearance.BorderColor = accent ? _p.Accent : _p.Border;
        return button;
    }
}
