using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using IxteVia;

namespace IxteVia;

/// <summary>The window: AI chat first, with settings and a purpose-built help view.</summary>
sealed partial class MainForm : Form
{
    /// <summary>
    /// A chat link opens only if it is an absolute http or https URL, a log page, or a decision
    /// record. Anything else is reported in the chat and dropped, so nothing from a reply reaches
    /// the shell unchecked.
    /// </summary>
    private void OpenLink(string link)
    {
        // From the chat, only web pages (and the log pages QuaveRio itself wrote, for a reply that referred to one).
        bool web = Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        if (!web
            && !LogPages.IsLogPage(link, LogFolder)     // .zenrilio in the project
            && !IsDecisionRecord(link))   // a record in a settings folder, or in QuaveRio-HQ
        {
            _symposium.Note("That link wasn't opened: from the chat, only web pages, the log's pages, the HQ pages beside it and decision records open (" + link + ").");
            return;
        }
        // Web links go to the shell as AbsoluteUri, the parsed and normalised form. Log pages and
        // records are passed as written, since they were already matched against known folders.
        try { Process.Start(new ProcessStartInfo(web ? uri!.AbsoluteUri : link) { UseShellExecute = true }); }
        catch (Exception) { /* nothing to open the page; don't crash over a link */ }
    }

    /// <summary>Whether a link from the chat is a record QuaveRio kept: a .md file in one of the folders the
    /// settings name, or the HQ decisions folder itself. It opens in the default program for .md, nothing else.</summary>
    private bool IsDecisionRecord(string link)
    {
        // Only file: URIs count here; any other scheme is refused before the disk is touched.
        if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) || !uri.IsFile) return false;
        try
        {
            // GetFullPath resolves ".." segments first, so a path that only looks as if it sits in
            // a record folder is compared by where it really is.
            string file = Path.GetFullPath(uri.LocalPath);
            if (!string.Equals(Path.GetExtension(file), ".md", StringComparison.OrdinalIgnoreCase)) return false;
            if (!File.Exists(file)) return false;
            string? folder = Path.GetDirectoryName(file);
            // The match is on the file's own folder, not any ancestor, so a .md file in a
            // subfolder of a record folder does not open. Both sides are trimmed of trailing
            // separators so "C:\x\" equals "C:\x".
            return _settings.DecisionFolders.Values.Append(DecisionFolder(_symposium.Folder))
                .Any(f => string.Equals(folder, Path.TrimEndingDirectorySeparator(Path.GetFullPath(f)),
                    StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }

    /// <summary>Open a folder from Preferences. If it isn't there yet (the Plans folder before a Plan exists), make
    /// it: the point is to reach it, not to discover it missing.</summary>
    private static void OpenFolder(string path)
    {
        try
        {
            if (Directory.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        }
        catch (Exception) { }
    }

    /// <summary>Point FileSquirrelAI at the turn that just ended, or explain itself once if it isn't here. FileSquirrelAI
    /// is another program; without it nothing changes, and the transcript is the record instead.</summary>
    private async Task TellFileSquirrelAsync(Agent agent, DateTime fromUtc)
    {
        // The discussion is captured before the await. If the user switches discussions while the
        // turn is looked up, the result is dropped instead of landing in the wrong chat.
        string discussion = _symposium.Discussion;
        // When the tool is missing, the tip is shown once per settings file. The flag is saved
        // before the note so that a crash afterwards cannot repeat the tip.
        if (!FileSquirrelLink.Installed)
        {
            if (_settings.FileSquirrelTip) return;
            _settings.FileSquirrelTip = true;
            _settings.Save();
            _symposium.Note("Tip (shown once): " + agent.Name + " can change files when it edits. "
                + "FileSquirrelAI, from the makers of QuaveRio, keeps a record of every file an AI changes on this PC, "
                + "in any folder, and can undo a whole turn.");
            _chat.AddButton("fs:site", "Learn more", "https://turn-history.example/");
            return;
        }
        FileSquirrelLink.Turn? turn = await FileSquirrelLink.TurnAsync(fromUtc);
        // A null turn means nothing was recorded. IsDisposed covers the window closing during the
        // await.
        if (turn is null || IsDisposed || _symposium.Discussion != discussion) return; // a quiet turn, or you moved on
        _symposium.Note($"FileSquirrelAI recorded {turn.Files} {(turn.Files == 1 ? "file" : "files")} changed during {agent.Name}'s turn.");
        _chat.AddButton($"fs:{turn.Session}", "Review or undo in FileSquirrelAI", "Opens this session in FileSquirrelAI: every file, before and after, with Undo");
    }

    /// <summary>Run on the window's own thread, whatever thread the work finished on. If the window is
    /// already closed, there is nothing to update, and doing it would throw on every future close.</summary>
    private void OnUi(Action action)
    {
        // After disposal, BeginInvoke would throw because the handle is gone, so the action is
        // dropped instead.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action); else action();
    }

    /// <summary>One plain button in the AIs' colours; accent marks the one that moves you forward.</summary>
    private Button Flat(string text, Action click, bool accent = false)
    {
        var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt, ForeColor = accent ? Color.White : _p.Text,
            Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 32),
            Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = accent ? _p.Accent : _p.Border;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>The first name Windows holds for you; "You" when the name is missing.</summary>
    private static string UserFirstName()
    {
        string name = Environment.UserName;
        // Only the first letter is upper-cased and the rest is kept, so "jdoe" becomes "Jdoe". An
        // empty user name gives "You".
        return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : "You";
    }

    /// <summary>The "More AIs" in their switchable form: a connector over the owner's key, the model they last picked
    /// carried back when they do. None speak until a key is added.</summary>
    private IEnumerable<Agent> MoreAgents() => MoreAis.All.Select(ai =>
    {
        var api = MoreAis.Connector(ai, () => MoreAiKeys.Get(ai), null);
        // A saved model is applied only if the AI still offers it. An id no longer in its list
        // leaves the connector's default model in place.
        if (_settings.MoreModels.TryGetValue(ai.Id, out string? chosen) && ai.Models.Any(m => m.Id == chosen)) api.Model = chosen;
        return new Agent { Name = ai.Name, Connector = api };
    });

    /// <summary>Whether an AI that works over a key has none that works yet.</summary>
    private static bool NotAdded(Agent agent) => agent.Connector is ApiConnector api && api.Problem is not null;

    /// <summary>The name of the model an API AI uses, when it has more than one to choose from; null otherwise.</summary>
    private static string? ApiModelName(Agent agent)
    {
        // With zero or one choice there is nothing to name, so this returns null. An unknown model
        // id falls back to the raw id.
        if (agent.Connector is not ApiConnector { Choices.Count: > 1 } api) return null;
        return api.Choices.FirstOrDefault(m => m.Id == api.Model)?.Name ?? api.Model;
    }

    /// <summary>The "More AIs" rows of Preferences: each AI's company across, its model when HQ knows more than one, Add which Replaces and Remove which a key turns into.</summary>
    private List<SettingRow> MoreAiRows()
    {
        List<SettingRow> rows = [new("note", "Your own keys, billed by each company", "Each of these AIs joins the room once you add an API key from its company. Usage is billed by them, not by QuaveRio. Over an API they answer and review, but never change files, run commands or read the folder themselves.", "", null, false, null, null, null, true, null, false)];
        foreach (MoreAi ai in MoreAis.All)
        {
            Agent? agent = _symposium.Agents.FirstOrDefault(a => a.Name == ai.Name);
            // "Added" means the connector reports no problem, not merely that a key is stored.
            bool added = agent?.Connector is { Problem: null };
            // The referee cannot be removed; the row is disabled with a reason until another
            // referee is chosen.
            bool isReferee = agent is not null && agent == _symposium.Referee;
            rows.Add(added
                ? new SettingRow("button", ai.Name, ai.Note + " Your key is kept encrypted for your Windows account on this PC.",
                    "more:key:" + ai.Id, "Added", false, "Replace…", "more:remove:" + ai.Id, "Remove",
                    !_busy && !isReferee, _busy ? "Wait until the AIs have finished (or Stop them)." : isReferee ? ai.Name + " is the referee: choose another first." : null, false)
                : new SettingRow("button", ai.Name, ai.Note, "more:key:" + ai.Id, "Not added", false, "Add key…", null, null, !_busy, null, false));
            if (added && agent!.Connector is ApiConnector api && api.Choices is { Count: > 1 } choices)
                rows.Add(new SettingRow("choice", ai.Name + " model",
                    string.Join(" ", api.Choices.Select(m => m.Name + ": " + m.Tip)) + " Also on " + ai.Name + "'s chip at the top.",
                    "more:model:" + ai.Id, ApiModelName(agent), false, null, null, null, true, null, false));
        }
        return rows;
    }

    private void MoreAiClicked(string act, Point under)
    {
        // Actions look like "more:key:ID", "more:remove:ID" or "more:model:ID". Anything with a
        // different number of colon-separated parts is ignored.
        string[] parts = act.Split(':');
        if (parts.Length != 3) return;
        MoreAi? ai = MoreAis.Find(parts[2]);
        Agent? agent = ai is null ? null : _symposium.Agents.FirstOrDefault(a => a.Name == ai.Name);
        if (ai is null || agent is null) return;
        switch (parts[1])
        {
            case "key":
                // Keys are not changed while the AIs are busy. The UI disables the row, and this
                // check covers a click that arrives anyway.
                if (_busy) return;
                using (var form = new MoreAiKeyForm(ai, agent.Connector.Problem is null))
                    if (form.ShowDialog(this) == DialogResult.OK) MoreAiChanged(agent, true);
                break;
            case "remove":
                // Removal is refused while busy or for the referee, and again if the user cancels
                // the confirmation.
                if (_busy || agent == _symposium.Referee
                    || MessageBox.Show(this, $"Remove {ai.Name}'s key from QuaveRio? {ai.Name} leaves the room until a key is added again.",
                        "Remove " + ai.Name + "'s key", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                MoreAiKeys.Remove(ai);
                MoreAiChanged(agent, false);
                break;
            case "model":
                if (agent.Connector is ApiConnector api) ShowPageMenu(under, ApiModelMenu(agent, api));
                // The model case returns without re-showing settings: its menu saves and refreshes
                // the header itself.
                return;
        }
        // The settings view is rebuilt so that the row shows the new Added or Not added state.
        ShowSettings(false); // the row re-reads itself
    }

    /// <summary>A "more" AI's key was added or removed: take it into, or out of, the room as the team changes; used at once.</summary>
    private void MoreAiChanged(Agent agent, bool added)
    {
        // An AI is enabled only if its key works and the user has not disabled it by name.
        agent.Enabled = agent.Connector.Problem is null && !_settings.Disabled.Contains(agent.Name);
        FindChoices();            // the chip list: gone while there's no key, back when there is
        _symposium.Note(added
            ? $"{agent.Name} is set up: its key works, and it's in the room (its chip at the top takes it out). @{agent.Name} asks it alone."
            : $"{agent.Name}'s key was removed from QuaveRio, so {agent.Name} has left the room.");
        ShowHeader();
        ShowIntro();              // Colour, Compare and Adopt offer exactly who is at the table
    }

    private ContextMenuStrip ApiModelMenu(Agent agent, ApiConnector api)
    {
        ContextMenuStrip menu = NewMenu();
        foreach (ModelChoice model in api.Choices)
            Add(menu.Items, model.Name, () => {
                // Picking the current model does nothing, so no note is posted and nothing is
                // saved.
                if (api.Model == model.Id) return;
                api.Model = model.Id;
                MoreAi? ai = MoreAis.Find(agent.Name);
                // The choice is stored under the AI's id, so MoreAgents can restore it at the next
                // start.
                if (ai is not null) _settings.MoreModels[ai.Id] = model.Id;
                _settings.Save();
                _symposium.Note($"{agent.Name} now uses {model.Name}. {model.Tip}");
                ShowHeader();
            }, api.Model == model.Id, true, model.Tip + " Takes effect from " + agent.Name + "'s next turn.");
        return menu;
    }

    private void WindowClosing(object? sender, FormClosingEventArgs e)
    {
        // The window is hidden first so the slow shutdown below is not visible.
        Hide();
        _symposium.Stop();
        // Each dispose waits a bounded time (3 s, then 6 s), so closing never hangs on a stuck
        // share or browser.
        _share?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        _share = null;
        _symposium.Browser?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(6)); // the AIs' Chrome, with its profile
        _symposium.Browser = null;
    }
}
