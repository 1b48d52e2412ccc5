/*
 * Lets the user choose which AIs to move into a new room and give the room an optional name. The
 * constructor filters the symposium's agents into _choices and lists each one along with the room
 * it is in now. When Open room is pressed, the ticked indices are mapped back through _choices,
 * and at least one must be ticked. The handler then fills Chosen and RoomName and closes with OK.
 * The caller reads those two properties after OK; on Cancel, Chosen stays empty and RoomName stays
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxteVia;

/// <summary>
/// Picks some of the AIs to take out into a room of their own, with an optional name for it.
/// The referee and AIs that can't connect aren't listed; the referee stays in the main room.
/// </summary>
internal sealed class NewRoomForm : Form
{
    private readonly Palette _p;
    private readonly CheckedListBox _ais;
    private readonly TextBox _name;
    private readonly Label _problem;
    /// <summary>
    /// Kept in the same order as the list box items, so item i in _ais is always _choices[i].
    /// Adding, removing or sorting items in only one of the two would break that mapping.
    /// </summary>
    private readonly List<Agent> _choices;

    public NewRoomForm(Symposium symposium)
    {
        _p = Palette.Current;
        Text = "New room";
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(520, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        // Leaves out the referee and every agent whose Connector.Problem is non-null. If none
        // remain, the list is empty and Open room can only show the "tick at least one" message.
        _choices = symposium.Agents.Where(a => a != symposium.Referee && a.Connector.Problem == null).ToList();

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
        body.Controls.Add(new Label
        {
            Text = @"Which AIs go into the room? They leave the room they're in, start fresh there, and see only that room. Nothing crosses between rooms unless you share it.",
            AutoSize = true, MaximumSize = new Size(488, 0), ForeColor = _p.Muted, Margin = new Padding(0, 0, 0, 6),
        });

        _ais = new CheckedListBox { Width = 488, Height = 96, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text };
        foreach (var ai in _choices)
        {
            // A null result from BreakoutOf means the AI is in the main room; otherwise the room's
            // name is shown, as in "Echo   (now in "Debate")".
            var inRoom = symposium.Rooms.BreakoutOf(ai.Name);
            _ais.Items.Add(inRoom is null ? ai.Name + "   (now in the main room)" : $"{ai.Name}   (now in \"{inRoom.Name}\")");
        }
        body.Controls.Add(_ais);

        var referee = symposium.Referee;
        // The note about staying behind appears only when the symposium has a referee.
        if (referee is not null)
            body.Controls.Add(new Label { Text = $"{referee.Name} is the referee, and stays in the main room.", AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 4, 0, 0) });

        body.Controls.Add(new Label { Text = @"Name (optional):", AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 10, 0, 4) });
        // MaxLength caps what can be typed in the name box at 60 characters.
        _name = new TextBox { Width = 488, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, MaxLength = 60 };
        body.Controls.Add(_name);

        _problem = new Label { AutoSize = true, ForeColor = _p.WarningText, Margin = new Padding(0, 4, 0, 0) };
        body.Controls.Add(_problem);

        var footer = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12),
        };
        var cancel = Button("Cancel", accent: false);
        cancel.DialogResult = DialogResult.Cancel;
        var create = Button("Open room", accent: true);
        create.Click += (_, _) =>
        {
            // CheckedIndices yields untyped objects, so each one is cast to int before it is used
            // as an index into _choices.
            var chosen = _ais.CheckedIndices.Cast<int>().Select(i => _choices[i]).ToList();
            if (chosen.Count == 0)
            {
                _problem.Text = "Tick at least one AI.";
                return;
            }
            Chosen = chosen;
            // A blank or whitespace-only name becomes null, and any other name is trimmed, so "
            // Lab " is stored as "Lab".
            RoomName = string.IsNullOrWhiteSpace(_name.Text) ? null : _name.Text.Trim();
            DialogResult = DialogResult.OK;
        };
        footer.Controls.AddRange(new Control[] { cancel, create });

        Controls.Add(body);
        Controls.Add(footer);
        AcceptButton = create;
        CancelButton = cancel;
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
    }

    /// <summary>
    /// Starts as an empty list, not null, so a caller that reads it after Cancel gets no agents.
    /// </summary>
    public IReadOnlyList<Agent> Chosen { get; private set; } = Array.Empty<Agent>();
    public string? RoomName { get; private set; }

    private Button Button(string text, bool accent) => new()
    {
        Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
        BackColor = accent ? _p.Accent : _p.SurfaceAlt, ForeColor = accent ? Color.White : _p.Text,
        Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 30),
        Cursor = Cursors.Hand,
    };
}
