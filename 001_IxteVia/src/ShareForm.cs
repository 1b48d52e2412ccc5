/*
 * Shows a dialog for turning guest sharing on and off and for telling guests how to reach it. The
 * form keeps no sharing state of its own: the delegates passed in supply the running host (or
 * null), start and stop it, count and forget joined devices, and list and remove guests. ShowState
 * rereads all of them after every action and on each tick of a 2-second timer, then updates the
 * labels, buttons and guest rows and resizes the window to fit. Guest rows are rebuilt only when
 * the guest list or the sharing state has changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxteVia;

/// <summary>Invites other people to follow (and take part in) the discussion from their own computers.</summary>
internal sealed class ShareForm : Form
{
    private readonly Palette _p = Palette.Current;
    /// <summary>
    /// Returns the running host or null; null means sharing is off, and every method checks this
    /// instead of keeping its own flag.
    /// </summary>
    private readonly Func<GuestHost?> _server;
    /// <summary>
    /// Resolves to a problem message, or to null when sharing started; ToggleAsync shows a non-null
    /// message in a warning box.
    /// </summary>
    private readonly Func<Task<string?>> _start;
    private readonly Func<Task> _stop;
    private readonly Func<int> _devices;
    private readonly Action _forgetAll;
    private readonly Label _what;
    private readonly Label _address;
    private readonly Label _code;
    private readonly Label _joinedCap;
    private readonly TableLayoutPanel _layout;
    private readonly FlowLayoutPanel _buttons;
    private readonly TableLayoutPanel _joined;
    private readonly Func<IReadOnlyList<(string Name, bool HereNow)>> _guests;
    private readonly Action<string> _remove;
    /// <summary>
    /// Polls every 2000 ms so joins, departures and device counts show up without any click; it
    /// starts on Shown and is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };
    private readonly Button _toggle;
    private readonly Button _forget;
    private readonly Button _copy;
    private readonly FlowLayoutPanel _send;
    /// <summary>
    /// Fingerprint of the guest rows last drawn. A real fingerprint always starts with "on:" or
    /// "off:", so the empty start value forces the first ShowGuests to build the rows.
    /// </summary>
    private string _shownGuests = "";

    public ShareForm(Func<GuestHost?> server, Func<Task<string?>> start, Func<Task> stop, Func<int> devices,
        Action forget, Func<IReadOnlyList<(string Name, bool HereNow)>> guests, Action<string> remove)
    {
        _guests = guests;
        _remove = remove;
        _devices = devices;
        _forgetAll = forget;
        _server = server;
        _start = start;
        _stop = stop;

        Text = "Invite guests";
        Font = new Font("Segoe UI", 10);
        ClientSize = new Size(620, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        _layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(22, 18, 17, 0) };
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _what = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(580, 0),
            Margin = new Padding(0, 0, 0, 14),
        };
        _address = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            ForeColor = _p.Accent,
            Margin = new Padding(0, 0, 0, 4),
        };
        _code = new Label
        {
            AutoSize = true,
            Font = new Font("Consolas", 22, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 6),
        };
        // The -3 left margin cancels the 3-pixel margin every Button gets, so the two send buttons
        // line up with the labels' left edge.
        _send = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(-3, 0, 0, 12) };
        _copy = Button("Copy link and code", false);
        _copy.Click += (_, _) => Copy();
        Button email = Button("Email an invite…", false);
        email.Click += (_, _) => Email();
        _send.Controls.AddRange(new Control[] { _copy, email });
        Label guideline = new()
        {
            Text = "Each guest types their name when they join, sees the discussion live and can write messages; the AIs answer them as they do yours. Nothing else: no folder, editor, approvals, commits, checks, reminders or settings, and attachments show by name only. Only computers on your local network (or a private VPN) can reach it. Sharing is off each time ZenrilioAI starts.",
            AutoSize = true,
            MaximumSize = new Size(580, 0),
            Margin = new Padding(0, 0, 0, 4),
            ForeColor = _p.Muted,
        };
        _joinedCap = new Label
        {
            AutoSize = true,
            Text = "JOINED",
            ForeColor = _p.Muted,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Margin = new Padding(0, 4, 0, 4),
        };
        _joined = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 14),
        };
        _joined.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _joined.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Array order sets the top-to-bottom order of the single-column layout.
        Control[] rows = [_what, _address, _code, _send, _joinedCap, _joined, guideline];
        _layout.RowCount = rows.Length;
        for (int i = 0; i < rows.Length; i++)
        {
            _layout.Controls.Add(rows[i], 0, i);
        }

        // Because of RightToLeft flow, the first control added (Close) sits at the right edge,
        // with the toggle and the forget button to its left.
        FlowLayoutPanel buttons = new()
        {
            AutoSize = true,
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(17, 10, 17, 18),
        };
        _buttons = buttons;
        Button closeButton = Button("Close", false);
        // Together with CancelButton below, this lets both the Close button and Escape end the
        // dialog.
        closeButton.DialogResult = DialogResult.OK;
        // The toggle's text is set by ShowState to match whether sharing is on.
        _toggle = Button("", true);
        _toggle.Click += async (_, _) => await ToggleAsync();
        _forget = Button("Forget joined devices", false);
        _forget.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Every browser that has joined will need a new code. Carry on?", Text,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                _forgetAll();
                ShowState();
            }
        };
        buttons.Controls.AddRange(new Control[] { closeButton, _toggle, _forget });

        Controls.Add(_layout);
        Controls.Add(buttons);
        CancelButton = closeButton;

        // HandleCreated fires once the native window exists, so the title bar is styled then and
        // not during construction.
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        _refresh.Tick += (_, _) => ShowState();
        Shown += (_, _) => _refresh.Start();
        FormClosed += (_, _) => _refresh.Dispose();
        // Draws the first state before the form is shown; _layout and _buttons are assigned by
        // this point, so Fit can size the window.
        ShowState();
    }

    private async Task ToggleAsync()
    {
        // Disabling the toggle during the await stops a second click from starting or stopping
        // twice. The finally block re-enables it and refreshes the view even if start or stop
        // throws.
        _toggle.Enabled = false;
        try
        {
            // Whether to start or to stop is decided from the live host, not from the button text.
            if (_server() is null)
            {
                var problem = await _start();
                if (problem is not null)
                {
                    MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                await _stop();
            }
        }
        finally
        {
            _toggle.Enabled = true;
            ShowState();
        }
    }

    private void ShowState()
    {
        GuestHost? server = _server();
        if (server is not null)
        {
            // The host's Here names are joined with ", ", so two present guests produce "Here now:
            // X, Y." in the message.
            _what.Text = server.Here.Count == 0
                ? "Sharing is on. On each guest's computer, open Safari (or any browser) and go to:"
                : $"Sharing is on. Here now: {string.Join(", ", server.Here)}. Others can open Safari (or any browser) and go to:";
            _address.Text = server.Address;
            _address.Visible = true;
            // The code is split after its third character, so 123456 shows as "123 456". The code
            // needs at least three characters, or the range throws.
            _code.Text = $"Code: {server.Code[..3]} {server.Code[3..]}";
            _code.Visible = _send.Visible = true;
            _toggle.Text = "Stop sharing";
        }
        else
        {
            _what.Text = "Sharing is off. Start it to let people on your local network follow this discussion from their own computers and join in.";
            _address.Text = "";
            _address.Visible = _code.Visible = _send.Visible = false;
            _toggle.Text = "Start sharing";
        }
        // Devices and guests are refreshed first so that Fit measures the final text.
        ShowDevices();
        ShowGuests();
        Fit();
    }

    /// <summary>
    /// Returns null while sharing is off; Copy and Email then do nothing.
    /// </summary>
    private string? Invite()
    {
        var server = _server();
        if (server is null)
        {
            return null;
        }
        return $"Join my ZenrilioAI discussion: on a computer on the same network, open {server.Address} in any browser and enter the code {server.Code[..3]} {server.Code[3..]}.";
    }

    private void Copy()
    {
        var text = Invite();
        if (text is null)
        {
            return;
        }
        try
        {
            // Clipboard.SetText throws ExternalException when another program holds the clipboard;
            // the method then returns quietly and the label stays unchanged.
            Clipboard.SetText(text);
        }
        catch (ExternalException)
        {
            return;
        }
        _copy.Text = "Copied ✓";
        // One-shot timer: it disposes itself on its first tick. The IsDisposed check covers the
        // form closing within the 1.5 s.
        var back = new System.Windows.Forms.Timer { Interval = 1500 };
        back.Tick += (_, _) =>
        {
            back.Dispose();
            if (!_copy.IsDisposed)
            {
                _copy.Text = "Copy link and code";
            }
        };
        back.Start();
    }

    private void Email()
    {
        var text = Invite();
        if (text is null)
        {
            return;
        }
        // EscapeDataString percent-encodes spaces, colons and ampersands so the subject and body
        // survive as mailto query values; no recipient is filled in.
        var url = "mailto:?subject=" + Uri.EscapeDataString("Join my ZenrilioAI discussion") + "&body=" + Uri.EscapeDataString(text);
        try
        {
            // UseShellExecute hands the mailto URL to the default handler; a Win32Exception means
            // no handler is registered.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this, "No mail app is set up on this PC. Use Copy link and code, and paste it into a message instead.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>One row per name that has joined, with who is online: a name and its own Remove,
    /// normal text while they're there and muted once they've gone.</summary>
    private void ShowGuests()
    {
        var list = _guests();
        bool sharing = _server() is not null;
        // A single string captures the sharing state, guest order, names and presence. For
        // example, sharing on with guest A present and guest B gone gives "on:A+|B"; any
        // difference triggers a rebuild.
        string fingerprint = (sharing ? "on:" : "off:") + string.Join("|", list.Select(r => r.Name + (r.HereNow ? "+" : "")));
        if (fingerprint == _shownGuests)
        {
            return;
        }
        _shownGuests = fingerprint;
        // SuspendLayout keeps the table from laying out again after each control is added.
        _joined.SuspendLayout();
        _joined.Controls.Clear();
        _joined.RowCount = 0;
        // With two columns, each label and its Remove button fill one row.
        foreach (var (name, here) in list)
        {
            var label = new Label
            {
                AutoSize = true,
                Text = name + (here ? "   · here now" : ""),
                ForeColor = here ? _p.Text : _p.Muted,
                Margin = new Padding(0, 7, 0, 0),
            };
            var remove = Button("Remove", false);
            // The handler captures this row's name, so each Remove button acts only on its own
            // guest.
            remove.Click += (_, _) =>
            {
                if (MessageBox.Show(this, $"Remove {name}? Their page closes now and their devices are forgotten. The code changes too, so they can't join again with the one they know; everyone else stays.",
                        Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    _remove(name);
                    // Refreshing right away updates the rows, the device count and the code shown
                    // after the removal.
                    ShowState();
                }
            };
            _joined.Controls.Add(label);
            _joined.Controls.Add(remove);
        }
        if (list.Count == 0)
        {
            // The placeholder occupies the first cell only while the list is empty.
            _joined.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "Nobody yet. Guests appear here as they join.",
                ForeColor = _p.Muted,
                Margin = new Padding(0, 2, 0, 0),
            });
        }
        _joined.ResumeLayout();
        _joinedCap.Visible = list.Count > 0;
        // The caption shows only when someone has joined; the panel also shows while sharing so
        // the placeholder is visible.
        _joined.Visible = list.Count > 0 || sharing;
        Fit();
    }

    private void Fit()
    {
        // Returns early if either panel has not been built yet.
        if (_layout is null || _buttons is null)
        {
            return;
        }
        int width = ClientSize.Width;
        // Width available inside the layout's padding: 620 - (22 + 17) = 581 at the starting size.
        // Setting it as both minimum and maximum stretches the guest table across it, so the 100%
        // name column pushes the Remove buttons to the right.
        int wrap = width - _layout.Padding.Horizontal;
        _joined.MaximumSize = _joined.MinimumSize = new Size(wrap, 0);
        // Only the height changes: the layout's preferred height at the fixed width plus the
        // button strip's. It is applied only when it differs, to avoid needless resizes.
        var height = _layout.GetPreferredSize(new Size(width, 0)).Height + _buttons.GetPreferredSize(new Size(width, 0)).Height;
        if (height != ClientSize.Height)
        {
            ClientSize = new Size(width, height);
        }
    }

    private void ShowDevices()
    {
        int count = _devices();
        _forget.Text = $"Forget joined devices ({count})";
        // There is nothing to forget at zero, so the button is disabled.
        _forget.Enabled = count > 0;
    }

    /// <summary>
    /// Shared styling for every button; only the toggle uses the accent colours.
    /// </summary>
    private Button Button(string text, bool accent)
    {
        return new Button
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
}
