using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using IxteVia.Analysis;

namespace IxteVia;

/// <summary>The discussion, end to end: bring in AIs, talk to them, catch up, and post back.</summary>
internal sealed partial class MainForm : Form
{
    private async Task CatchUpAsync()
    {
        if (_symposium.Busy) return;

        // Captured now: everything said while the transcripts are read -- and while the Summariser
        // writes the conversation up -- stays inside the NEXT catch-up rather than being lost.
        DateTime started = DateTime.Now;
        DateTime since;
        IReadOnlyList<CatchUpItem> chosen;
        IReadOnlyList<CatchUpItem> unticked;
        Agent? summariser;
        using (CatchUpForm form = new(_symposium, File.Exists(_transcriptFile) ? _transcriptFile : null,
            _settings.LastCatchUp ?? DateTime.Now.AddDays(-1),
            File.Exists(_transcriptFile) ? Path.GetFileNameWithoutExtension(_transcriptFile) : null))
        {
            if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            chosen = form.Chosen;
            unticked = form.Unticked;
            summariser = form.Summariser;
            since = form.Since;
        }
        // The dialog may return OK with nothing ticked or no Summariser, and the app may have gone
        // busy while it was open, so all three are checked again after it closes.
        if (chosen.Count == 0 || summariser is null || _symposium.Busy) return;

        SetBusy(true);
        try
        {
            // The text limit depends on the Summariser's connector: 700,000 characters for Claude
            // Code, 300,000 for any other. The same limit goes to CatchUp.Text and to BringInAsync
            // so they agree.
            int max = summariser.Connector is ClaudeCodeConnector ? 700_000 : 300_000;
            string text = CatchUp.Text(chosen, max);
            string note = $"catch-up since {since:MMM d, h:mm tt}: {chosen.Count} conversation{(chosen.Count == 1 ? "" : "s")}";
            // LastCatchUp moves only when the bring-in reports success; if it fails or is refused,
            // the same window is offered again next time.
            if (await _symposium.BringInAsync(summariser, note, text, max, several: true))
            {
                // The next catch-up starts where this one was started, unless something was left unticked --
                // then it starts a second before the earliest of those, so they're offered again.
                DateTime next = started;
                if (unticked.Count > 0)
                {
                    // Each unticked item's first message is taken to be its earliest, so Messages
                    // is never empty here; one second earlier keeps a message stamped exactly at
                    // that time inside the next window.
                    next = unticked.Min(i => i.Messages[0].At).AddSeconds(-1);
                    _symposium.Note("Left out: " + string.Join(", ", unticked.Select(i => i.Conversation.Source + ": " + i.Conversation.Title))
                        + $". The next catch-up starts at {next:ddd MMM d, h:mm tt}, so they're offered again.");
                }
                // If nothing was left unticked, the next window starts at the moment this catch-up
                // was begun, not when it ended.
                _settings.LastCatchUp = next;
                _settings.Save();
            }
        }
        finally { SetBusy(false); ShowContextButton(); }
    }

    /// <summary>Prepares today's log off one Summariser's work and lets the person keep it, edit it, or set it aside.</summary>
    private async Task LogTodayAsync()
    {
        if (_symposium.Busy) return;

        // The daily log has a folder of its own, asked for when it isn't there.
        string? folder = ReadyLogFolder();
        // The folder is asked for only when ReadyLogFolder returns null. The choice is saved
        // straight away, so it is kept even if the log is then set aside.
        if (folder is null)
        {
            string? picked = PickFolder("The daily log's folder (" + LogFolder + ") isn't there. Where should it be kept?", DefaultLogFolder);
            if (picked is null) return;
            _settings.LogFolder = folder = picked;
            _settings.Save();
        }

        // A Claude Code connector with no problem is preferred, and any ready connector is the
        // fallback. If none is ready, the method returns without a word.
        Agent? summariser = _symposium.Agents.FirstOrDefault(a => a.Connector is ClaudeCodeConnector && a.Connector.Problem == null)
                            ?? _symposium.Agents.FirstOrDefault(a => a.Connector.Problem == null);
        if (summariser is null || _symposium.Busy) return;
        DateTime day = DateTime.Today;
        string file = Symposium.LogFile(folder, day);

        SetBusy(true);
        string? entry;
        try
        {
            string name = _symposium.UserName;
            int max = summariser.Connector is ClaudeCodeConnector ? 700_000 : 300_000;
            IReadOnlyList<CatchUpItem> today = await Task.Run(() => CatchUp.Since(day, name, Settings.TranscriptFolder, _symposium.Parse, null, CancellationToken.None));
            // A log for today may already exist. Its text goes to the drafter so the new entry can
            // take account of it; with no file, an empty string is sent.
            string existing = File.Exists(file) ? await File.ReadAllTextAsync(file) : "";
            entry = await _symposium.DraftLogAsync(summariser, day, CatchUp.Text(today, max), existing, max);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _symposium.Note("The log couldn't be prepared: " + e.Message);
            entry = null;
        }
        finally { SetBusy(false); }
        // A null entry means the draft failed or could not be read. Nothing is shown and nothing
        // is written.
        if (entry is null) return;

        using LogForm form = new(file, File.Exists(file), entry);
        if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            _symposium.Note("The log draft was set aside; nothing was added.");
            return;
        }
        // AddToLog returns the file it actually wrote. That path, not the one worked out earlier,
        // is the one used for the page rebuild.
        try { file = _symposium.AddToLog(folder, day, form.Entry); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, "The log couldn't be written: " + e.Message, "Today's log", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        await RebuildPageAsync(folder, file, "The log");
    }

    /// <summary>Rebuilds the HTML page that sits next to a log -- the daily log's or the decisions' --
    /// after being asked about the script (a script runs with the person's own permissions, outside anyone's sandbox), and
    /// remembered only once EXACTLY the one that was agreed to.</summary>
    private async Task RebuildPageAsync(string folder, string file, string what)
    {
        string? generator = LogPages.Generator(folder);
        if (generator is null) return;

        string fingerprint;
        try { fingerprint = LogPages.Fingerprint(generator); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _symposium.Note($"{what} is saved, but its page wasn't rebuilt: {generator} couldn't be read ({e.Message})."); return; }

        // The key is the full path in lower case, so one script reached through different
        // spellings or casing shares a single approval.
        string key = Path.GetFullPath(generator).ToLowerInvariant();
        // Approval counts only when the stored fingerprint matches the current one exactly. Any
        // change to the script's content asks again.
        bool allowed = _settings.AllowedGenerators.TryGetValue(key, out string? seen) && seen == fingerprint;
        if (!allowed)
        {
            FileInfo info = new(generator);
            // Having a key but a different fingerprint means the script changed since it was
            // allowed. That case gets the warning text and icon.
            bool changed = _settings.AllowedGenerators.ContainsKey(key);
            // "No" is the default button, so pressing Enter without reading does not run the
            // script.
            DialogResult answer = MessageBox.Show(this,
                $"Rebuild the HTML page by running this script?\n\n{generator}\n"
                + $"{info.Length:N0} bytes, last changed {info.LastWriteTime:ddd MMM d, h:mm tt}\n\n"
                + (changed
                   ? "It has CHANGED since you last allowed it. If you didn't expect that (an AI with write access could have changed it), look at it before saying yes.\n\n"
                   : "This is the first time. ")
                + "It runs with your own permissions, outside any AI's sandbox, so only say yes if you trust what's in it. Yes allows this exact "
                + "version; you're asked again if it changes.",
                "Run the page script?", MessageBoxButtons.YesNo, changed ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                _symposium.Note(what + " is saved; its page wasn't rebuilt (you didn't allow the script).");
                return;
            }
            // The fingerprint is stored only after a Yes, and before the script runs.
            _settings.AllowedGenerators[key] = fingerprint;
            _settings.Save();
        }

        _symposium.Note("Rebuilding the pages with " + generator + "…");
        // RebuildAsync reports failure as a null page plus an error text rather than by throwing,
        // so the log stays saved either way.
        var (page, error) = await LogPages.RebuildAsync(generator, file, CancellationToken.None);
        _symposium.Note(page != null
            ? "Page rebuilt: " + new Uri(page).AbsoluteUri
            : what + " is saved, but its page wasn't rebuilt: " + error + ".");
    }

    /// <summary>
    /// Drafts a decision record off the discussion so far, lets the person choose the decisions and edit
    /// them, and writes the file -- and, only if they've asked for it there, adds the decisions to a
    /// decisions log and suggests them for the standing context.
    /// </summary>
    private async Task WriteRecordAsync()
    {
        if (_symposium.Busy) return;
        // The drafter has to be an AI with a connector that's ready to use. The referee comes first;
        // if it can't be used, the first AI that can be used drafts it instead.
        Agent? writer = _symposium.Referee is { Connector: { Problem: null } } referee ? referee
            : _symposium.Agents.FirstOrDefault(a => a.Connector is ClaudeCodeConnector && a.Connector.Problem is null)
              ?? _symposium.Agents.FirstOrDefault(a => a.Connector.Problem is null);
        if (writer is null) return;

        SetBusy(true);
        (DecisionDraft Draft, IReadOnlyList<ChatMessage> Window)? draft;
        try { draft = await _symposium.DraftDecisionRecordAsync(writer); }
        finally { SetBusy(false); }
        // A null draft means the drafter produced nothing usable, so there is nothing to show.
        if (draft is not var (decisions, window)) return;

        string folder = _symposium.Folder;
        string discussion = Path.GetFileNameWithoutExtension(_transcriptFile);
        // The changed files come from the same window of messages the draft was made from, so the
        // form and the record agree.
        IReadOnlyList<string> changed = DecisionRecord.FilesChanged(window);
        using DecisionRecordForm form = new(decisions, window, writer.Name, folder, DecisionFolder(folder),
            Settings.ForFolder(_settings.DecisionLogs, folder),
            _symposium.Context is not null, changed);
        if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        { _symposium.Note("The decision record was set aside; nothing was saved."); return; }

        // Remembered once the record is accepted.
        Settings.SetForFolder(_settings.DecisionFolders, folder, form.SaveFolder);
        Settings.SetForFolder(_settings.DecisionLogs, folder, form.LogFile);
        _settings.Save();

        DateTime when = DateTime.Now;
        var chosen = form.Decisions;
        // Everyone in the discussion: the person, the guests, and each AI taking part other than the referee.
        var people = new[] { _symposium.UserName }.Concat(_symposium.Guests)
                         .Concat(_symposium.Agents.Where(a => a.Enabled && !ReferenceEquals(a, _symposium.Referee)).Select(a => a.Name))
                         .ToList();

        string target;
        try
        {
            Directory.CreateDirectory(form.SaveFolder);
            target = DecisionRecord.FileFor(form.SaveFolder, when, form.RecordTitle);
            await File.WriteAllTextAsync(target,
                DecisionRecord.ToMarkdown(form.RecordTitle, chosen, form.Rest, when, discussion, folder, people, writer.Name, changed));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "The decision record couldn't be saved: " + e.Message, "Decision record", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _symposium.Note($"Decision record saved ({chosen.Count} decision{(chosen.Count == 1 ? "" : "s")}): {new Uri(target).AbsoluteUri}");

        // In the chosen decisions log as well, if that was asked for, and that log's page rebuilt afterwards.
        if (form.AddToLog && chosen.Count > 0 && form.LogFile is { } log)
        {
            try
            {
                DecisionRecord.AppendToLog(log, when, chosen, discussion);
                _symposium.Note($"Added {chosen.Count} decision{(chosen.Count == 1 ? "" : "s")} to {log}.");
                // The log's own folder is passed, because the decisions log can sit outside the
                // project folder.
                await RebuildPageAsync(Path.GetDirectoryName(log)!, log, "The decisions log");
            }
            // The record itself has been saved, and that's the thing that matters; this follow-up shouldn't
            // be able to turn a successful save into a confusing message about it not working.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _symposium.Note("The record is saved, but the decisions weren't added to " + log + ": " + e.Message); }
        }

        // As suggestions for the standing context, for the person to approve there -- nothing added
        // silently.
        if (form.AddToContext && chosen.Count > 0)
        {
            try
            {
                if (_symposium.ProposeDecisions(form.RecordTitle, chosen, when))
                    _symposium.Note("The decisions are suggested for the standing context; approve them in Context.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _symposium.Note("The decisions couldn't be suggested for the standing context: " + e.Message); }
        }
    }

    private async Task FindAsync()
    {
        if (_symposium.Busy) return;

        string? openDiscussion;
        PastConversation? bringIn;
        using (FindForm form = new(_symposium, LogFolder))
        {
            if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            openDiscussion = form.OpenDiscussion;
            bringIn = form.BringIn;
        }

        // Busy is checked again after the dialog closes, since a discussion must not be opened
        // over work that is still running.
        if (openDiscussion is not null && !_symposium.Busy)
            Open(openDiscussion, false);
        else if (bringIn is not null)
            await BringInAsync(bringIn);
    }

    private async Task BringInAsync(PastConversation? already = null)
    {
        if (_symposium.Busy) return;

        PastConversation? chosen;
        Agent? summariser;
        // Only AIs whose connector is ready are offered as Summariser.
        using (BringInForm form = new(_symposium.Agents.Where(a => a.Connector.Problem == null).ToList(), already))
        {
            if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
            chosen = form.Chosen;
            summariser = form.Summariser;
        }
        if (chosen is null || summariser is null || _symposium.Busy) return;

        SetBusy(true);
        try
        {
            string text;
            // The transcript is read on a worker thread so a large file does not freeze the
            // window. Unreadable or malformed files end up as a note instead of an exception.
            try { text = await Task.Run(() => Conversations.Text(chosen, _symposium.UserName)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            { _symposium.Note($"\"{chosen.Title}\" couldn't be read: {e.Message}"); return; }

            // An empty result means there was nothing written by anyone in it, so nothing is sent
            // to the Summariser.
            if (text.Length == 0) { _symposium.Note($"\"{chosen.Title}\" has nothing anyone wrote in it to bring in."); return; }

            int max = summariser.Connector is ClaudeCodeConnector ? 700_000 : 300_000;
            await _symposium.BringInAsync(summariser, chosen.Source + ": " + chosen.Title, text, max, several: false);
        }
        finally { SetBusy(false); ShowContextButton(); }
    }

    private void ShowTitle()
    {
        Text = "QuaveRio" + (BetaExpiry.Channel is { } channel ? " " + channel : "") + " — " + Path.GetFileNameWithoutExtension(_transcriptFile);
        _share?.Title(Path.GetFileNameWithoutExtension(_transcriptFile));
        ShowHeader();
    }

    private static string AnalysesFile(string transcript)
        => AnalysisStore.FileFor(Path.Combine(AppInfo.Data, "analyses"), Path.GetFileNameWithoutExtension(transcript));

    private void LoadAnalyses()
        => _symposium.RestoreAnalyses(AnalysisStore.Load(AnalysesFile(_transcriptFile)));

    private void SaveAnalyses()
    {
        try { AnalysisStore.Save(AnalysesFile(_transcriptFile), _symposium.Analyses); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _symposium.Note("The Analysis is shown, but it couldn't be saved (" + e.Message + "); it'll be gone when QuaveRio closes."); }
    }

    // Rooms are written alongside the transcript rather than inside it: the transcript is a place for
    // reading and carries the title, the folder and the date in an unobtrusive first line,
    // so machine state added to it by appending is something a person would have to know to ignore.
    private static string RoomsFile(string transcript)
        => RoomStore.FileFor(Path.Combine(AppInfo.Data, "rooms"), Path.GetFileNameWithoutExtension(transcript));

    /// <summary>Shows one room, and points every command later on at it.</summary>
    private void ShowRoom(string roomId)
    {
        _shown = roomId;
        _chat.Clear();
        IReadOnlyList<ChatMessage> all = _symposium.Messages;
        for (int i = 0; i < all.Count; i++)
            if (all[i].Room == roomId) _chat.Append(all[i], i, live: false);
        // The rooms control stays visible whenever the person is outside the main room or any room
        // is open.
        _chat.SetRooms(roomId != "main" || _symposium.Rooms.Open.Count > 0);
        ShowHeader();
    }

    /// <summary>
    /// For citations: steps to the message at <paramref name="index"/>, going to its room
    /// first if that isn't the one on screen.
    /// </summary>
    private void GoToMessage(int index)
    {
        if (index < 0 || index >= _symposium.Messages.Count) return;
        string room = _symposium.Messages[index].Room;
        // Reaching a message in another room means switching rooms, which is refused while busy.
        // If ChangeRooms refuses, the view does not scroll.
        if (room != _shown)
        {
            if (_symposium.Busy) return;
            if (ChangeRooms(() => _symposium.CurrentRoom = room) is not null) return;
        }
        _chat.GoTo(index);
    }

    private string RoomLabel()
    {
        Room room = _symposium.GetRoom(_shown);
        return (room.Closed ? room.Name + " (closed)" : room.Name) + (_toEach && room.Group is not null ? " · to each" : "");
    }

    private string RoomTip()
    {
        Room room = _symposium.GetRoom(_shown);
        string with = string.Join(", ", room.Humans.Concat(room.Ais));
        if (!room.IsMain)
            return $"You're in \"{room.Name}\"{(room.Closed ? ", which is closed" : "")}: {with}. What's said here stays here unless you share it. Click for the rooms.";
        return "You're in the main room: " + with + ". Click for the rooms: give each AI a room of its own, open a room for some of them, or bring everyone together.";
    }

    /// <summary>Runs a change to the rooms and, only if it didn't refuse, shows the room the change left us in.</summary>
    private string? ChangeRooms(System.Action change)
    {
        // A refused room change comes through as InvalidOperationException. Its message is shown
        // and also returned, so callers can tell refusal apart from success.
        try { change(); }
        catch (InvalidOperationException e) { MessageBox.Show(this, e.Message, "Rooms", MessageBoxButtons.OK, MessageBoxIcon.Information); return e.Message; }

        // Unless the room left in belongs to an open set of separate rooms, "send to each room" is turned off.
        Room left = _symposium.GetRoom(_symposium.CurrentRoom);
        // Sending to each room only makes sense inside an open group of separate rooms. Leaving
        // such a group always clears the toggle.
        if (left is null || left.Group is null || left.Closed) _toEach = false;
        Save();
        ShowRoom(_symposium.CurrentRoom);
        return null;
    }

    private ContextMenuStrip RoomsMenu()
    {
        ContextMenuStrip menu = NewMenu();
        string here = _symposium.CurrentRoom;

        Add(menu.Items, "Go to");
        foreach (Room room in _symposium.Rooms.All(_symposium.Agents.Select(a => a.Name)))
        {
            string with = string.Join(", ", room.Ais);
            string label = room.IsMain ? "Main room" : room.Name;
            string id = room.Id;
            Add(menu.Items, room.Closed ? label + " (closed)" : label,
                id == here ? null : () => { ChangeRooms(() => _symposium.CurrentRoom = id); },
                check: id == here, ticksOnly: true,
                tip: room.Closed ? "Closed. Its messages stay, to read. " + with : with.Length > 0 ? with : "No AI here right now.");
        }

        menu.Items.Add(new ToolStripSeparator());
        Add(menu.Items, "Separate: each AI on its own", () =>
        {
            // Separating notes, in the main room, which rooms that were open it closed.
            ChangeRooms(() => _symposium.SeparateEveryone());
        }, ticksOnly: true, tip: "Each AI that's ticked (not the referee) goes into a room of its own with you, and starts fresh there. Good for first takes nobody else has seen.");
        Add(menu.Items, "New room…", () => ChangeRooms(() =>
        {
            using NewRoomForm form = new(_symposium);
            if (form.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                _symposium.OpenBreakout(form.Chosen, form.RoomName);
        }), ticksOnly: true, tip: "Take some of the AIs into a room of their own with you.");

        if (_symposium.Rooms.Open.Count > 0)
            Add(menu.Items, "Everyone together", () => ChangeRooms(() => _symposium.Together()), ticksOnly: true,
                tip: "Every room closes and its AIs come back to the main room. What was said in them stays there unless you shared it.");

        Room current = _symposium.GetRoom(here);
        if (!current.IsMain && !current.Closed)
        {
            menu.Items.Add(new ToolStripSeparator());
            if (current.Group is not null)
                Add(menu.Items, "Send to each room", () => _toEach = !_toEach, check: _toEach, ticksOnly: true,
                    tip: "Your next messages go to every room of this separate set, one room after another, so each AI answers the same thing on its own.");
            Add(menu.Items, "Tools in this room", () => ChangeRooms(() => _symposium.SetRoomTools(here, !_symposium.GetRoom(here).Tools)),
                check: current.Tools, ticksOnly: true, tip: "Off: the AIs here answer only from what's said in this room. On: they can read the project folder too, and what they read becomes part of this room.");
            Add(menu.Items, "Close this room", () =>
            {
                if (ChangeRooms(() => _symposium.CloseRoom(here)) is null) _symposium.Note($"\"{current.Name}\" is closed: its AIs are back in the main room, and its messages are set aside where you click.");
            }, ticksOnly: true);
        }
        return menu;
    }

    private ContextMenuStrip ShareMenu(int index)
    {
        ContextMenuStrip menu = NewMenu();
        // Any index outside the messages falls back to the room on screen as the source.
        string from = index is >= 0 && index < _symposium.Messages.Count ? _symposium.Messages[index].Room : _shown;

        List<Room> targets = _symposium.Rooms.All(_symposium.Agents.Select(a => a.Name))
            .Where(r => r.Id != from && (r.IsMain || !r.Closed)).ToList();
        Add(menu.Items, "Share into");
        if (targets.Count == 0) Add(menu.Items, "No other room is open");
        foreach (Room room in targets)
        {
            string id = room.Id;
            string name = room.IsMain ? "Main room" : room.Name;
            Add(menu.Items, name, () =>
            {
                if (ChangeRooms(() => _symposium.ShareInto(id, new[] { index })) is null)
                    _symposium.Note($"Shared into \"{name}\".");
            }, ticksOnly: true, tip: "It arrives there as one note, marked as shared and saying who wrote it.");
        }
        return menu;
    }

    private void OpenAnalysis()
    {
        if (_busy || _symposium.Busy) return;
        using AnalysisForm form = new(_symposium);
        form.ShowDialog(this);
    }

    private void RenameDiscussion()
    {
        if (_busy || _symposium.Busy) return;

        string currentFile = _transcriptFile;
        string current = Path.GetFileNameWithoutExtension(currentFile);
        using RenameForm form = new(current);
        // Keeping the same name is treated as cancel, so nothing is moved.
        if (form.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || form.NewName == current)
            return;

        string newFile = Path.Combine(Settings.TranscriptFolder, form.NewName + ".md");
        // An existing file with the new name is refused rather than overwritten; a new name that
        // differs only in case finds the discussion's own file where names ignore case.
        if (File.Exists(newFile) && !string.Equals(newFile, currentFile, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, $"There's already a saved discussion called \"{form.NewName}\". Choose another name.",
                "Rename discussion", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The transcript is moved only if it exists, since an untouched discussion has no file
        // yet. Everything keyed by its path is still renamed.
        try { if (File.Exists(currentFile)) File.Move(currentFile, newFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, "The discussion couldn't be renamed: " + e.Message, "Rename discussion", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // What belongs to the discussion follows it to the new name.
        _transcriptFile = newFile;
        _symposium.Discussion = newFile;
        Licence.Renamed(_settings, currentFile, newFile);
        _symposium.Sessions?.Rename(currentFile, newFile);
        _boards.Rename(currentFile, newFile);
        _stepTicks.Rename(currentFile, newFile);

        // The rooms and the standing context kept beside it move with it.
        try
        {
            RoomStore.Rename(RoomsFile(currentFile), RoomsFile(newFile));
            if (_symposium.ContextStore is { } context) StandingContext.MoveDiscussion(context, currentFile, newFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _symposium.Note("The discussion was renamed, but its rooms couldn't be moved with it (" + e.Message + "). They're still under the old name."); }
        // The Analysis is keyed by the discussion's file as well; left behind, it would turn up in a later
        // discussion that reuses the old name.
        try { AnalysisStore.Rename(AnalysesFile(currentFile), AnalysesFile(newFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _symposium.Note("The discussion was renamed, but its Analyses couldn't be moved with it (" + e.Message + "). They're still under the old name."); }

        // The last-opened discussion is updated only when it pointed at this one.
        if (string.Equals(_settings.LastDiscussion, currentFile, StringComparison.OrdinalIgnoreCase))
            Remember(newFile);

        ShowTitle();
        _symposium.Note($"This discussion is now called \"{form.NewName}\" (saved as {Path.GetFileName(newFile)}).");
    }

    /// <summary>A name for a discussion that doesn't yet exist, from its date, that isn't already used.</summary>
    private static string NewTranscriptPath()
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmm");
        string file = Path.Combine(Settings.TranscriptFolder, "Discussion " + stamp + ".md");
        // Names are numbered from 2, so a second discussion in the same minute becomes "Discussion
        // 2024-01-01 0930 (2).md".
        for (int n = 2; File.Exists(file); n++)
            file = Path.Combine(Settings.TranscriptFolder, "Discussion " + stamp + " (" + n + ").md");
        return file;
    }

    // What's said here should still be there, whenever someone comes back to it later.
    private void Save()
    {
        // A discussion that hasn't been contributed to shouldn't leave an empty file behind: it
        // isn't kept until there's something in it. Notices don't count.
        if (!_symposium.Messages.Any(m => m.Kind == MessageKind.User))
            return;
        try
        {
            Directory.CreateDirectory(Settings.TranscriptFolder);
            File.WriteAllText(_transcriptFile, _symposium.ToMarkdown());
            // An ordinary discussion has none of these, so where nothing has ever been written here there's
            // nothing to remember either -- and the folder stays free of empty ones.
            if (_symposium.Rooms.All(_symposium.Agents.Select(a => a.Name)).Count > 1
                || File.Exists(RoomsFile(_transcriptFile)))
                RoomStore.Save(RoomsFile(_transcriptFile), _symposium.SaveRooms());
            Remember(_transcriptFile);
            _saveFailed = false;
        }
        // The person is told, once until a save works again, since the note itself is saved too.
        catch (Exception e)
        {
            if (_saveFailed) return;
            _saveFailed = true;
            _symposium.Note("This discussion couldn't be saved: " + e.Message);
        }
    }

    private void ShowFolder() => ShowHeader();

    private void Remember(string file)
    {
        if (string.Equals(_settings.LastDiscussion, file, StringComparison.OrdinalIgnoreCase)) return;
        _settings.LastDiscussion = file;
        _settings.Save();
    }

    // A long folder name doesn't fit, and what doesn't fit is cut off rather than wrapped (single
    // line, for the return it gives the rest of the window), so that part of it used to go with no
    // way to read it. Show as much of the front as fits; the whole path is in the tip.
    private static string ShortFolder(string path, int maxLength = 32)
    {
        if (path.Length <= maxLength) return path;
        string[] parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Up to the first two parts are kept at the front. For example, a path with parts C,
        // Users, x, Projects, App that is too long is tried as C\Users\…\x\Projects\App, then
        // C\Users\…\Projects\App, and so on.
        string head = parts.Length > 2 ? parts[0] + "\\" + parts[1] + "\\" : parts[0] + "\\";
        for (int tail = parts.Length > 2 ? 2 : 1; tail < parts.Length; tail++)
        {
            string shown = head + "…\\" + string.Join("\\", parts.Skip(tail));
            if (shown.Length <= maxLength) return shown;
        }
        // When even the last part with the head is too long, only the last part is shown after the
        // ellipsis, and it may still be longer than the room allowed.
        return "…\\" + parts[^1];
    }

    private void ChooseFolder()
    {
        if (_busy || _symposium.Busy) return;

        using FolderBrowserDialog dialog = new()
        {
            Description = "The project folder: the AIs read it, and only the Editor you choose may change it",
            UseDescriptionForTitle = true,
            SelectedPath = _symposium.Folder
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // The folder dialog is modal, but work may have started while it was open, so busy is
        // checked again before switching folders.
        if (_symposium.Busy) return;

        _symposium.Folder = dialog.SelectedPath;
        ShowFolder();
        _settings.Folder = dialog.SelectedPath;
        _settings.Save();
        _symposium.Note("The AIs now read " + dialog.SelectedPath + "." + ContextNote());
        ShowAccess();
        ShowContextButton();
    }
}
