/*
 * Builds the window's header, the left rail and their menus, and runs the banner through which an
 * AI asks the person to approve an action. ShowHeader and ShowRail rebuild their whole state from
 * the discussion, the settings and the sharing session on every call, so any change just calls
 * them again. Clicks on either come back as short action strings that HeaderClicked and
 * RailClicked map to menus, pages or commands. Settings and About replace the discussion view with
 * a page until ClosePage restores it. AskPersonAsync lets only one approval be open at a time and
 * always hides the banner again, whether it was answered or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxteVia;

/// <summary>The app, in a window: a header, the room, a message box.</summary>
sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows the request in the approval banner and waits for the person's answer. If the wait on
    /// the semaphore is cancelled, the exception leaves before the try, so nothing is released that
    /// was never taken. Once inside, the finally always hides the banner and frees the slot,
    /// whether the answer came, the token fired or an exception escaped.
    /// </summary>
    async Task<Answer> AskPersonAsync(Agent agent, ApprovalRequest request,
        CancellationToken cancel)
    {
        await _oneQuestion.WaitAsync(cancel);      // asking two things of you at once would garble them
        try
        {
            // Completed by the banner, and cancelled with the discussion: a hung
            // approval must not keep an AI waiting.
            var answer = new TaskCompletionSource<Answer>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the registration at the end of the try stops a later cancellation from
            // touching an answer that has already been used.
            using var withdrawn = cancel.Register(() => answer.TrySetCanceled(cancel));
            OnUi(() =>
            {
                // The field is how the banner's buttons find the pending answer; it is cleared
                // again in the finally.
                _answer = answer;
                ClosePage();
                // Only a request marked InFolder names the discussion's folder; others name just
                // the agent and the action.
                _approvalTitle.Text = !request.InFolder ? $"{agent.Name} wants to {request.Action}:"
                    : $"{agent.Name} wants to {request.Action} in {_symposium.Folder}:";
                _approvalTitle.ForeColor = _p.For(agent.Name, MessageKind.Agent);
                // CRLF is folded to LF first so the second replace cannot double it. For example
                // "a\r\nb" becomes "a\nb" and then "a\r\nb" on Windows; without the first step it
                // would become "a\r\r\nb".
                _approvalDetail.Text = request.Detail.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                _allowHere.Visible = request.Repeat != null;      // nothing to remember for a one-off ask
                // The tooltip is set to an empty string when the request has no RepeatMeans text,
                // which also clears any tip left from an earlier request.
                _tips.SetToolTip(_allowHere, request.RepeatMeans is string means
                    ? "Allow this, and " + means + " for the rest of this discussion without asking "
                      + "(until you start another discussion or choose another folder)."
                    : "");
                _approval.Visible = true;
                _allow.Focus();
                // The waiting line is set before ShowSpeaking is called so the refresh picks it
                // up; the finally clears it and refreshes again.
                _waiting = $"Waiting for you: {agent.Name} wants to {request.Action}. "
                    + "Allow or Deny above.";
                ShowSpeaking(_speaking);
                // Guests get a status line only while sharing is on.
                _share?.Status($"Waiting for {_symposium.UserName}: {agent.Name} asked to {request.Action}.");
                Alert(agent.Name + " needs your OK",
                    agent.Name + " wants to " + request.Action + ". Allow or Deny in ZenrilioAI.");
            });
            // Cancellation surfaces here as an exception out of the method, after the finally has
            // run.
            return await answer.Task;
        }
        finally
        {
            OnUi(() =>
            {
                _answer = null;
                _waiting = null;
                _approval.Visible = false;
                ShowSpeaking(_speaking);
            });
            _oneQuestion.Release();
        }
    }

    /// <summary>
    /// Called after the editors or the ask-first mode change, since both the header's access chip
    /// and the commit button depend on them.
    /// </summary>
    void ShowAccess()
    {
        ShowHeader();
        ShowCommitButton();
    }

    void FitRail()
    {
        // The rail is 224 logical units wide when the client area is at least 1100 logical units
        // wide, and 60 otherwise. At 150% scaling that means 336 or 90 pixels, with the switch at
        // 1650 pixels.
        int width = LogicalToDeviceUnits(ClientSize.Width >= LogicalToDeviceUnits(1100) ? 224 : 60);
        // Width is only set when it differs, which avoids relayouts on every resize.
        if (_rail.Width != width) _rail.Width = width;
    }

    /// <summary>
    /// Rebuilds the whole header from current state: one chip per AI, the referee chip, folder,
    /// access, invite, posture and room. It then refreshes the mention chips and the intro that
    /// depend on the same state.
    /// </summary>
    void ShowHeader()
    {
        Agent? referee = _symposium.Referee;
        var editors = _symposium.Editors;
        string editorsText = string.Join(" and ", editors.Select(a => a.Name));
        // Reviewers are every agent that is not an editor, and that includes the referee.
        List<string> reviewers = _symposium.Agents
            .Where(a => !editors.Contains(a)).Select(a => a.Name).ToList();
        // One reviewer gives " B reviews.", two give " B and C review.", none gives an empty
        // string.
        string others = reviewers.Count > 0
            ? $" {string.Join(" and ", reviewers)} {(reviewers.Count == 1 ? "reviews" : "review")}." : "";
        // With no editors this reads "Read-only". With several it reads "All edit (ask)" or "All
        // edit (free)". With a single editor A in ask-first mode it reads "A edits (asks)".
        string access = editors.Count == 0 ? "Read-only"
            : editors.Count > 1 ? $"All edit ({(_symposium.AskFirst ? "ask" : "free")})"
            : _symposium.AskFirst ? (editorsText + " edits (asks)")
                                  : (editorsText + " edits (free)");
        // A short kind key for the access chip, parallel to the label above: read, all, ask or
        // free.
        string accessKind = editors.Count == 0 ? "read" : editors.Count > 1 ? "all"
            : _symposium.AskFirst ? "ask" : "free";
        string accessTip = editors.Count == 0
            ? "Read-only: the AIs read the folder and change nothing. Click to choose who may change "
              + "files here (and nowhere else), and whether they ask first. Only you choose: an @mention never does."
            : (editors.Count > 1
                ? $"{editorsText} all edit {_symposium.Folder}, one at a time{Mode()}; nobody only reviews."
                : $"{editorsText} may change files in {_symposium.Folder}, and nowhere else{Mode()}.{others}")
              + " Click to change who, or to set it back to read-only.";
        string folderTip = _symposium.Folder + "\n\n"
            + (editors.Count == 0 ? "The project folder. The AIs read it to answer you and "
                                    + "change nothing, unless you choose who may edit (beside it)."
                                  : $"The project folder. {editorsText} may change files here, and nowhere else.")
            + (_busy ? "\n\nWait until the AIs have finished to choose another." : "\n\nClick to choose another folder (it sets the access back to read-only).");
        // The invite tuple is label, state key and tooltip. Off shows "Invite". Live shows names:
        // one gives "X is here", two give "X and Y are here", three or more give "3 guests are
        // here". Waiting is on with nobody joined yet.
        IReadOnlyList<string> here = _share?.Here ?? Array.Empty<string>();
        (string, string, string) invite = _share is null
            ? ("Invite", "off", "Invite people on your local network to join this discussion from their own "
               + "computers, like joining a call: they open an address in any browser, type their name and "
               + "a code. They follow along and write messages the AIs answer; you keep the folder, "
               + "editor and approvals.")
            : here.Count > 0
                ? (   here.Count == 1 ? here[0] + " is here"
                    : here.Count == 2 ? here[0] + " and " + here[1] + " are here"
                    : $"{here.Count} guests are here",
                    "live",
                    $"Here now: {string.Join(", ", here)}. More can join at {_share.Address}, code "
                    + $"{_share.Code[..3]} {_share.Code[3..]}. Click for the code, to forget devices, or to stop sharing.")
                : ("Sharing · waiting", "wait",
                    $"Sharing is on: {_share.Address}, code {_share.Code[..3]} {_share.Code[3..]}. "
                    + "Nobody has joined yet. Click for the code, or to stop sharing.");
        // Every AI but the referee gets a chip. A connector problem takes priority over the
        // sign-in notice as the chip's warning. A GeminiConnector shows its model's display name.
        _header.Render(new HeaderState(
            Path.GetFileNameWithoutExtension(_transcriptFile),
            _symposium.Agents.Where(a => a != referee).Select(a => new RoomChip(
                a.Name, _p.For(a.Name, MessageKind.Agent), a.Enabled,
                a.Connector.Problem ?? (a.SignedOut ? a.Name + " needs you to sign in again: send it a message and QuaveRio offers the sign-in." : null),
                a == _speaking,
                a.Connector is GeminiConnector g ? Content.Current.GeminiName(g.Model) : ApiModelName(a))).ToList(),
            referee is null || _shown != "main" ? null : new RoomChip(
                referee.Name, _p.For(referee.Name, MessageKind.Agent),
                !_busy, null, false, (_refereeUpdating || referee == _speaking)
                    ? "updating the board" : "the board"),
            !_busy, ShortFolder(_symposium.Folder, 32),
            folderTip, !_busy,
            access, accessKind, accessTip, !_choosingEditor,
            invite.Item1, invite.Item2, invite.Item3, _help, DiscussionControls.PostureName(_symposium.Posture),
            RoomLabel(), RoomTip(), !_busy,
            _shown != "main"));
        ShowMentions();
        ShowIntro();
    }

    void ShowMentions()
    {
        // A mention chip is offered only for an AI that is not the referee, has no connector
        // problem and is held by the room being shown.
        _mentions.Render(_symposium.Agents.Where(a => a != _symposium.Referee
                && a.Connector.Problem == null && _symposium.Rooms.Holds(_shown, a.Name)).Select(a =>
            new RoomChip(a.Name, _p.For(a.Name, MessageKind.Agent), a.Enabled, null, false, null)).ToList(), _leftOut,
            $"Each AI is sent the newest {_symposium.MaxTranscriptChars:N0} characters of the "
            + "discussion. The standing context (Context) is always sent in full.");
    }

    /// <summary>The rail on its own: new, the groups and settings.</summary>
    void ShowRail()
    {
        // When an item is disabled, its tooltip gains a note saying why.
        string Tip(string tip, bool on) => on ? tip : tip + "\n\nWait until the AIs have finished "
            + "(or Stop them).";
        bool idle = !_busy;
        // A reminder counts as due when it is not done and its time is now or past.
        int dueReminders = _reminders.All.Count(r => !r.Done && r.Due <= DateTime.Now);
        int pending = _symposium.Context?.Pending.Count ?? 0;
        // The context is flagged long when its text exceeds ContextForm.LongContext characters; a
        // missing context counts as length zero.
        bool longContext = (_symposium.Context?.Text.Length ?? 0) > ContextForm.LongContext;
        RailItem newItem = new("new", "New discussion",
            Tip("Start a fresh discussion in this folder. The one you're in is already saved.", idle),
            "Start fresh; this one is saved", idle);
        // Undo is possible only when the last review has a turn and that turn is not already
        // undone.
        bool undoable = _symposium.LastReview?.Turn is { Undone: false };
        List<(string, IReadOnlyList<RailItem>)> groups =
            [ ("Discussions", new RailItem[]
              { new("open", "Open…", Tip("Carry on a saved discussion: its messages come back, the AIs "
                    + "see them again, and it keeps saving to the same file.", idle),
                    "Carry on a saved discussion", idle),
                new("find", "Find…", Tip("Find across everything: your ZenrilioAI discussions, standing "
                    + "contexts, and Claude Code and Codex sessions on this PC.", idle),
                    "Search discussions, contexts and AI sessions", idle),
                new("rename", "Rename…", Tip(
                    "Give this discussion a name: its saved file is renamed, the window's title shows it, "
                    + "and the AIs carry on as before.", idle),
                    "Name this discussion", idle) }),
              ("Today", new RailItem[]
              { new("reminders", "Reminders",
                    "Your reminders: add one, or see, finish or delete the ones you and the AIs set. "
                    + "A due one shows in the discussion.",
                    "Yours and the AIs'; due ones show in the chat", true,
                    dueReminders > 0 ? dueReminders + " due" : null, Kind: "accent"),
                new("log", "Log today…", Tip("Today's work log: an AI drafts what was decided and done today "
                    + "across all conversations; you read and edit it, then ZenrilioAI adds it to the day's "
                    + "file. Find searches it.", idle),
                    "Draft the day's work log from every conversation", idle),
                new("catchup", "Catch up…", Tip("Catch up on what was said elsewhere since last time "
                    + "(Claude Code, Codex, your other ZenrilioAI discussions): one summary, with any "
                    + "contradictions, waits for your approval in Context.", idle),
                    "What was said elsewhere since last time", idle),
                new("checks", "Checks…",
                    "Saved checks: a message for Claude, read-only with the web, run on request or by a "
                    + "reminder (e.g. check the three store pages).",
                    "Saved checks, run now or by a reminder", true) }),
              ("This project", new RailItem[]
              { new("context", "Context",
                    "This folder's standing context: a short note each AI is sent in full at the start of "
                    + "every discussion in this folder, and again when it changes. The AIs' suggestions for "
                    + "it wait here for you. This discussion can also have a note of its own, sent only here."
                    + (longContext ? $"\n\nIt's long ({_symposium.Context!.Text.Length:N0} characters): every AI "
                        + "reads all of it in every discussion." : ""),
                    "The note every AI is sent in every discussion", true,
                    pending > 0 ? pending + " to review" : longContext ? "long" : null, Kind: "warn"),
                new("record", "Decision record…", Tip(
                    "Write this discussion's decision record: what you decided (each citing your own message), "
                    + "what the AIs agreed and disputed, what's open, and the files changed. The referee drafts "
                    + "it (or Claude); you check and edit it, then it's saved in the folder you choose, and the "
                    + "decisions can go to the decisions log and the standing context.", idle),
                    "What you decided, and why", idle),
                new("analysis", "Analysis…",
                    Tip("An analyzer AI reads this discussion in its own session and gives a verdict: Best "
                        + "answer, Common ground & differences, or Claims to check. It's shown only to you, "
                        + "never added to the discussion or sent to the other AIs. Earlier Analyses of this "
                        + "discussion are kept, and can be run again.", idle),
                    "An analyzer's verdict on the answers", idle),
                new("commit", "Commit…", "Commit the project's changes: you see every changed and "
                    + "new file, tick what goes in and write the message; ZenrilioAI runs git itself. Local "
                    + "only, never pushed." + (_commitWhy == null ? "" : "\n\nNot now: " + _commitWhy),
                    "Save the changes in git, locally", _commitWhy == null),
                new("undo", "Undo last turn…", Tip(
                    "Put the files the editor changed in its last turn back as they were just before it "
                    + "(files it added go to the Recycle Bin). You see the list first, with any file changed "
                    + "since. Works in git projects."
                    + (undoable ? "" : "\n\nNothing to undo yet: no editor turn has changed files in this discussion."), idle),
                    "Put back what the editor changed", idle && undoable),
                new("bringin", "Bring in…", Tip(
                    "Bring in an earlier conversation (Claude Code or Codex on this PC, or a ChatGPT or "
                    + "Claude export): an AI sums it up, and the "
                    + "summary waits for your approval in Context.", idle),
                    "Sum up an earlier conversation", idle) }) ];
        // While the discussion is stopped with a reason, the items that call an AI are disabled
        // and the reason is added to their tips. Items are copied with "with" and the originals
        // are left alone.
        if (_symposium.Stopped is { } why)
        {
            var asksAIs = new HashSet<string>
                { "log", "catchup", "checks", "record", "bringin", "analysis" };
            for (int g = 0; g < groups.Count; g++)
                groups[g] = (groups[g].Item1, groups[g].Item2.Select(i => asksAIs.Contains(i.Act)
                    ? i with { Enabled = false, Tip = i.Tip + "\n\n" + why } : i).ToList());
        }
        // The settings item carries an "update" badge when a newer version is known, and is marked
        // active while its page is open.
        RailItem settings = new RailItem("settings", "Settings",
            "Hand-offs, where reviewers may read, second opinions, alerts, Claude's tools, sharing "
            + "and where things are saved.",
            "What you rarely change", true,
            Content.Current.NewerVersion(AppVersion) ? "update" : null, "accent", _page.Showing == "settings");
        _rail.Render(groups, newItem, settings, _help);
    }

    void HeaderClicked(string act, Rectangle at)
    {
        // Menus open two logical units below the clicked element's bottom edge.
        var below = new Point(at.Left, at.Bottom + LogicalToDeviceUnits(2));
        switch (act)
        {
            case "rename": RenameDiscussion(); break;
            case "folder": ChooseFolder(); break;
            case "access": ShowMenu(_header, below, AccessMenu()); break;
            // While busy, a referee click fails this guard and falls into default, where it
            // matches no prefix and does nothing.
            case "referee" when !_busy: ShowMenu(_header, below, RefereeMenu()); break;
            case "discussion": ShowMenu(_header, below, DiscussionMenu()); break;
            case "invite": OpenShare(); break;
            case "rooms": ShowMenu(_header, below, RoomsMenu()); break;
            case "help":
                // While help mode is on, the help button turns it off. Otherwise the button
                // toggles the About page.
                if (_help) { _help = false; ShowHeader(); ShowRail(); }
                else if (_page.Showing == "about") ClosePage();
                else ShowAbout();
                break;
            default:
                // The prefixes "agent:" and "model:" are both six characters long, so act[6..] is
                // the agent's name. A GeminiConnector gets its own menu first, and an ApiConnector
                // agent gets the API model menu. An unknown name does nothing.
                if (act.StartsWith("agent:", StringComparison.Ordinal)) ToggleAgent(act[6..]);
                else if (act.StartsWith("model:", StringComparison.Ordinal)
                    && _symposium.Agents.FirstOrDefault(a => a.Name == act[6..])?.Connector is GeminiConnector g)
                    ShowMenu(_header, below, GeminiMenu(g));
                else if (act.StartsWith("model:", StringComparison.Ordinal)
                    && _symposium.Agents.FirstOrDefault(a => a.Name == act[6..]) is Agent agent
                    && agent.Connector is ApiConnector api)
                    ShowMenu(_header, below, ApiModelMenu(agent, api));
                break;
        }
    }

    void RailClicked(string act, Rectangle at)
    {
        // Settings is handled before the ClosePage below, because closing first would make a
        // second click reopen the page instead of putting it away.
        if (act == "settings")
        {
            // A second click puts it away again.
            if (_page.Showing == "settings") ClosePage();
            else OpenSettings();
            return;
        }
        // Any other rail action first returns from a page to the discussion view.
        ClosePage();
        switch (act)
        {
            case "new": NewDiscussion(); break;
            case "open": Reopen(); break;
            case "find": FindAsync(); break;
            case "rename": RenameDiscussion(); break;
            case "reminders": OpenReminders(); break;
            case "log": LogTodayAsync(); break;
            case "catchup": CatchUpAsync(); break;
            case "checks": OpenChecks(); break;
            case "context": OpenContext(); break;
            case "record": WriteRecordAsync(); break;
            case "analysis": OpenAnalysis(); break;
            case "commit": Commit(); break;
            case "undo": UndoTurnAsync(); break;
            case "bringin": BringInAsync(null); break;
        }
    }

    /// <summary>
    /// Rebuilds the referee and editor choices from agents whose connectors have no problem. Call
    /// it again whenever a connector's state changes.
    /// </summary>
    void FindChoices()
    {
        _refereeChoices.Clear();
        _refereeChoices.AddRange(_symposium.Agents.Where(a => a.Connector.Problem == null));
        // Keeps the first editor choice and rebuilds the rest; the list must hold at least one
        // entry.
        _editorChoices.RemoveRange(1, _editorChoices.Count - 1);
        var possible = _symposium.Agents.Where(a => a.Connector.Problem == null && a.Connector.CanEdit).ToList();
        foreach (Agent a in possible) _editorChoices.Add(new[] { a });
        // With agents A and B both able to edit, the list becomes the kept first entry, then [A],
        // [B] and [A, B]. With only one agent there is no "all" entry.
        if (possible.Count > 1) _editorChoices.Add(possible);
    }

    void GeminiChanged()
    {
        Agent? gemini = _symposium.Agents.FirstOrDefault(a => a.Connector is GeminiConnector);
        if (gemini is null) return;
        // Gemini is in the room only when its key works and the person has not left it out.
        gemini.Enabled = gemini.Connector.Problem == null && !_settings.Disabled.Contains(gemini.Name);
        // Its availability as referee or editor follows the key, so the choices are rebuilt here.
        FindChoices();
        _symposium.Note(gemini.Connector.Problem == null
            ? "Gemini is set up: its key works, and it's in the room (its chip at the top takes it out)."
            : "Gemini's key was removed from ZenrilioAI, so Gemini has left the room.");
        ShowHeader();
        ShowIntro();
    }

    /// <summary>On or off for the next turn; it's saved, so it lasts until turned on again.</summary>
    void ToggleAgent(string name)
    {
        Agent? agent = _symposium.Agents.FirstOrDefault(a => a.Name == name);
        if (agent?.Connector is not { Problem: null }) return;         // can't: needs signing in
        agent.Enabled = !agent.Enabled;
        // The full list of disabled names is rebuilt from every agent, not patched.
        // An AI out only for want of a working tool or key isn't one the person left out.
        _settings.Disabled = _symposium.Agents.Where(a => !a.Enabled
            && (a.Connector.Problem is null || _settings.Disabled.Contains(a.Name))).Select(a => a.Name).ToList();
        _settings.Save();
        ShowHeader();
    }

    /// <summary>
    /// The current choice is ticked when its set of agents equals the current editors, whatever the
    /// order.
    /// </summary>
    ContextMenuStrip AccessMenu()
    {
        var menu = NewMenu();
        // A heading with no action.
        Add(menu.Items, "Who may change files in this folder", null, false);
        var current = _symposium.Editors;
        foreach (var choice in _editorChoices)
            Add(menu.Items, choice.Count == 0 ? "Nobody (read-only)" : choice.Count > 1 ? "All (one at a time)" : choice[0].Name + " edits",
                () => ChooseEditorAsync(choice), choice.ToHashSet().SetEquals(current), true,
                (choice.Count == 0 ? "The AIs read the folder and change nothing." : choice.Count > 1 ? "Each may edit, one at a time, and nobody only reviews."
                    : choice[0].Name + " may change files in the folder (and nowhere else); the others review.")
                + " Choosing while an AI is answering stops it first.");
        menu.Items.Add(new ToolStripSeparator());
        Add(menu.Items, "Ask first", () => SetAskFirst(true), _symposium.AskFirst, true,
            "You see each change, each command an AI wants to run, and each web page or search an "
            + "AI wants, and allow or decline it. Commands and the web are only used in this mode. A "
            + "command you allow isn't held to the folder, so check what it touches.");
        Add(menu.Items, "Edit freely", () => SetAskFirst(false), !_symposium.AskFirst, true,
            "Changes in the folder just happen; anything else is refused. Takes effect from the next AI's turn.");
        return menu;
    }

    void SetAskFirst(bool askFirst)
    {
        // Nothing is saved or announced when the mode is unchanged.
        if (_symposium.AskFirst == askFirst) return;
        // Sets both the live discussion and the saved setting, so the mode survives a restart.
        _symposium.AskFirst = _settings.AskFirst = askFirst;
        _settings.Save();
        _symposium.Note(askFirst
            ? "Editors now ask first: you'll see each change, each command an AI wants to run and each web page or search an AI wants, and allow or decline it."
            : "Editors now edit freely: changes in the folder just happen, and anything that needs an approval is refused.");
        // Refreshes both the header access chip and the commit button.
        ShowAccess();
    }

    ContextMenuStrip DiscussionMenu()
    {
        var menu = NewMenu();
        Add(menu.Items, "Posture", null, false);
        foreach (DiscussionControls.Choice choice in DiscussionControls.Postures)
            Add(menu.Items, choice.Name, () =>
            {
                // A posture that SetPosture refuses leaves the saved settings and the header
                // untouched.
                if (!DiscussionControls.SetPosture(_symposium, choice.Id)) return;
                _settings.Posture = choice.Id;
                _settings.Save();
                ShowHeader();
            }, _symposium.Posture == choice.Id, true, choice.Tip);
        menu.Items.Add(new ToolStripSeparator());
        Add(menu.Items, "Reply style", null, false);
        foreach (DiscussionControls.Choice style in DiscussionControls.ReplyStyles)
            Add(menu.Items, style.Name, () =>
            {
                // Reply style only affects later replies and is not shown in the header, so
                // nothing is redrawn.
                _symposium.ReplyStyle = _settings.ReplyStyle = style.Id;
                _settings.Save();
            }, _symposium.ReplyStyle == style.Id, true, null);
        menu.Items.Add(new ToolStripSeparator());
        Add(menu.Items, "Rotate who goes first", () =>
        {
            // Flips the live value and stores the same value in settings.
            _symposium.RotateFirst = _settings.RotateFirst = !_symposium.RotateFirst;
            _settings.Save();
        }, _symposium.RotateFirst, true,
            "With @all (or carrying on with several AIs), a different AI opens each round. "
            + "Naming them (@Claude @Codex) keeps your order.");
        Add(menu.Items, "\"Nothing to add\" in one line", () =>
        {
            _symposium.NothingToAdd = _settings.NothingToAdd = !_symposium.NothingToAdd;
            _settings.Save();
        }, _symposium.NothingToAdd, true,
            "An AI with nothing new says so in one line, shown muted, instead of repeating the others.");
        return menu;
    }

    ContextMenuStrip RefereeMenu()
    {
        var menu = NewMenu();
        Add(menu.Items, "Who referees", null, false);
        // Choosing Nobody removes the board.
        Add(menu.Items, "Nobody", () => ChooseReferee(null), _symposium.Referee is null, true,
            "No board: every AI in the room takes part.");
        foreach (Agent a in _refereeChoices)
            Add(menu.Items, a.Name, () => ChooseReferee(a), _symposium.Referee == a, true,
                a.Name + " leaves the discussion and keeps the board beside it: what's on the table, "
                + "where each AI stands, what they agree and disagree on, and what waits for you. "
                + "It's updated after each round, in a separate read-only call.");
        return menu;
    }

    ContextMenuStrip GeminiMenu(GeminiConnector gemini)
    {
        var menu = NewMenu();
        foreach (ContentModel model in Content.Current.GeminiModels)
            Add(menu.Items, model.Name, () =>
            {
                // Picking the model already in use does nothing, so no note is added.
                if (gemini.Model == model.Id) return;
                gemini.Model = _settings.GeminiModel = model.Id;
                _settings.Save();
                // The model's tip is added to the note only when it is not empty.
                _symposium.Note("Gemini now uses " + model.Name + "." + (model.Tip.Length > 0 ? " " + model.Tip : ""));
                ShowHeader();
            }, gemini.Model == model.Id, true,
                (model.Tip.Length > 0 ? model.Tip + " " : "") + "Takes effect from Gemini's next turn.");
        return menu;
    }

    void OpenSettings()
    {
        // Tool servers are looked up again each time the settings page opens, so the page reflects
        // the current machine.
        _found = ToolServers.Find();
        ShowSettings(true);
        ShowPage();
    }

    void ShowAbout()
    {
        _page.ShowAbout(Content.Current);
        ShowPage();
    }

    /// <summary>
    /// Hides the discussion view and the bottom input and shows the page in their place. The rail
    /// is redrawn so the settings item shows as active.
    /// </summary>
    void ShowPage()
    {
        _split.Visible = false;
        _bottom.Visible = false;
        _page.Visible = true;
        ShowRail();
    }

    void ClosePage()
    {
        // Does nothing when no page is open, which is why RailClicked and AskPersonAsync can call
        // it freely.
        if (!_page.Visible) return;
        _page.Clear();
        _page.Visible = false;
        _split.Visible = true;
        _bottom.Visible = true;
        ShowRail();
        // Focus returns to the message box once the discussion view is visible again.
        _input.FocusBox();
    }
}
