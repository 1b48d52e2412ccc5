using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxteVia;

internal sealed partial class MainForm : Form
{
    private void ShowPageMenu(Point at, ContextMenuStrip menu)
    {
        // BeginInvoke waits until the menu has fully closed, then redraws Settings if that is the
        // page showing.
        menu.Closed += (_, _) => BeginInvoke(() =>
        {
            if (_page.Showing == "settings") ShowSettings(false);
        });
        ShowMenu(_page, at, menu);
    }

    // Browse for a folder.
    private string? PickFolder(string description, string start)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = description,
            UseDescriptionForTitle = true,
            SelectedPath = start,
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    // A full Windows path shortened by the folder's own name: "Documents\QuaveRio\…".
    private static string PathShown(string path)
    {
        string documents = Path.TrimEndingDirectorySeparator(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // The separator is added to the prefix so that a folder like "Documents2" isn't taken for
        // Documents.
        return path.StartsWith(documents + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? "Documents" + path[documents.Length..]
            : path;
    }

    // Daily logs go in a "Daily log" folder beside the transcripts, or wherever Settings sends them.
    // Decisions likewise get their own folder per discussion folder.
    private static string DefaultLogFolder
        => Path.Combine(Settings.TranscriptFolder, "Daily log");

    private string LogFolder => _settings.LogFolder ?? DefaultLogFolder;

    private string? ReadyLogFolder()
    {
        try
        {
            // The default folder is made on demand; one set in Settings is never created here. A
            // failure is left for the Exists check to report as null.
            if (_settings.LogFolder is null) Directory.CreateDirectory(DefaultLogFolder);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Directory.Exists(LogFolder) ? LogFolder : null;
    }

    private string DecisionFolder(string folder) =>
        Settings.ForFolder(_settings.DecisionFolders, folder)
        ?? Path.Combine(Settings.TranscriptFolder, "Decisions");

    private ContextMenuStrip NewMenu()
    {
        ContextMenuStrip menu = new() { ShowImageMargin = false, ShowCheckMargin = true };
        menu.BackColor = _p.Surface;
        menu.ForeColor = _p.Text;
        menu.Font = Font;
        menu.Renderer = new MenuRenderer(_p);
        return menu;
    }

    private ToolStripMenuItem Add(ToolStripItemCollection items, string text, Action? click = null,
        bool check = false, bool enabled = true, string? tip = null, bool ticksOnly = false)
    {
        ToolStripMenuItem item = new(text) { Checked = check, Enabled = enabled, ToolTipText = tip,
            ForeColor = _p.Text };
        // A menu of ticks only: an item is marked by its tick, never by a picture.
        if (ticksOnly) item.DisplayStyle = ToolStripItemDisplayStyle.Text;
        if (click is not null) item.Click += (_, _) => click();
        items.Add(item);
        return item;
    }

    private void StyleDropDown(ToolStripMenuItem item)
    {
        if (item.DropDown is not ToolStripDropDownMenu menu) return;
        menu.ShowImageMargin = false;
        menu.ShowCheckMargin = true;
        menu.BackColor = _p.Surface;
        menu.ForeColor = _p.Text;
        menu.Renderer = new MenuRenderer(_p);
    }

    private void ShowMenu(Control over, Point at, ContextMenuStrip menu)
    {
        // Disposing is posted rather than done inside Closed, so the menu isn't freed while its
        // own event is still running. Every menu shown here is one-use.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(over, at);
    }

    // Picking the referee, or none: kept for next time, and its board drawn at once.
    private void ChooseReferee(Agent? agent)
    {
        // A running turn, or picking the referee already chosen, does nothing at all.
        if (_busy || _symposium.Busy || agent == _symposium.Referee) return;
        try
        {
            // The referee is saved only after SetReferee accepts it, so a refused choice is never
            // kept for next time.
            _symposium.SetReferee(agent, false);
        }
        catch (InvalidOperationException error)
        {
            _symposium.Note(error.Message);
            ShowReferee();
            return;
        }
        _settings.Referee = agent?.Name;
        _settings.Save();
        ShowReferee();
        ShowAccess();
        if (agent is not null) _ = _symposium.UpdateBoardAsync(false);
    }

    // The board beside the chat: shown while there's a referee or a step list, and folded away otherwise.
    private void ShowReferee()
    {
        ShowHeader();
        IReadOnlyList<StepList> lists = _symposium.StepLists;
        _board.ShowSteps(lists, _symposium.UserName);
        if (_symposium.Referee is null && lists.Count == 0)
        {
            _board.Show(null, "");
            _split.Panel2Collapsed = true;
            ShareBoard();
            return;
        }
        // The board's width is set only when it is unfolded, so a width the user dragged to is
        // otherwise kept.
        bool wasCollapsed = _split.Panel2Collapsed;
        _split.Panel2Collapsed = false;
        if (wasCollapsed) FitBoard(true);
        _board.Show(_symposium.Board, _symposium.Referee?.Name ?? "");
    }

    private void ShowSteps()
    {
        IReadOnlyList<StepList> lists = _symposium.StepLists;
        // With no referee, the board folds or unfolds only when whether there are lists no longer
        // matches its state. Otherwise the lists are just redrawn.
        if (_symposium.Referee is null && (lists.Count > 0) == _split.Panel2Collapsed) ShowReferee();
        else _board.ShowSteps(lists, _symposium.UserName);
        ShareBoard();
    }

    // A step list's buttons: tick a step, copy it, ask for the list again, or clear it.
    private void OnStepAction(string act, int list, int step)
    {
        IReadOnlyList<StepList> lists = _symposium.StepLists;
        // The list and step indexes come from the board and may be stale; an index out of range
        // does nothing. "tick" and "copy" with no such step fall through to the default and do
        // nothing.
        if (list < 0 || list >= lists.Count) return;
        StepList current = lists[list];
        StepItem? item = step >= 0 && step < current.Steps.Count ? current.Steps[step] : null;
        StepState state = _symposium.StepTicks;
        switch (act)
        {
            case "tick" when item is not null:
                // A step with only text to paste is known by that text, as it is on the board.
                string key = Steps.Key(current.Title, item.Do.Length > 0 ? item.Do : item.Copy);
                // The tick toggles: if the key was there it is removed, otherwise it is added.
                if (!state.Done.Remove(key)) state.Done.Add(key);
                break;
            case "copy" when item is not null:
                try { Clipboard.SetText(item.Copy.Length > 0 ? item.Copy : item.Do); }
                catch (ExternalException) { }    // the clipboard is busy
                return;
            case "again":
                _symposium.Note(Steps.Again(current));
                return;
            case "clear":
                state.Cleared.Add(Steps.ClearKey(current));
                break;
            default:
                return;
        }
        _stepTicks.Save(_transcriptFile, state);
        ShowSteps();
    }

    private void FitBoard(bool force = false)
    {
        if (_split.Panel2Collapsed || _split.Width <= 700) return;
        // The board gets 38% of the width, kept between 300 and 460 px. At 1000 px wide it gets
        // 380, so the splitter sits at 620. Below 701 px nothing changes.
        if (force || _split.Panel2.Width < LogicalToDeviceUnits(240)) _split.SplitterDistance = _split.Width - Math.Clamp(_split.Width * 38 / 100, 300, 460);
    }

    // Putting the last editor turn's files back as they were, once the user has seen what that touches.
    private async Task UndoTurnAsync()
    {
        if (_busy || _symposium.Busy)
        {
            _symposium.Note("Wait until the AIs have finished (or Stop them) before undoing a turn.");
            return;
        }
        ChangeReview? review = _symposium.LastReview;
        // Only a turn not already undone can be undone.
        if (review?.Turn is not { Undone: false } turn)
        {
            _symposium.Note(
                "There's no editor turn to undo: none has changed files in a git project in this discussion yet (or the last one was undone).");
            return;
        }
        IReadOnlyList<string> later = turn.ChangedSince();
        IReadOnlyList<string> cantRestore = turn.CantRestore();
        string message =
            $"Undo {review.Editor}'s turn of {review.At:h:mm tt}? Each file goes back to how it was just before it:\n\n"
            + string.Join("\n", review.Files.Select(f => $"   {f.Path} ({(f.Kind == "added" ? "added: goes to the Recycle Bin" : f.Kind)})"))
            + (later.Count > 0
                ? "\n\nChanged again since that turn, so those later changes would be lost too:\n   " + string.Join("\n   ", later)
                : "")
            + (cantRestore.Count > 0
                ? "\n\nCan't be put back (too large or unreadable before the turn):\n   " + string.Join("\n   ", cantRestore)
                : "");
        // No is the default button, so pressing Enter keeps the files as they are.
        if (MessageBox.Show(
                this, message, "Undo this turn", MessageBoxButtons.YesNo,
                later.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        try
        {
            // Files the turn added are sent to the Recycle Bin rather than deleted outright.
            await _symposium.UndoLastTurnAsync(file => FileSystem.DeleteFile(
                file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));
            _chat.Undone();
            ShowRail();
        }
        catch (InvalidOperationException error)
        {
            _symposium.Note(error.Message);
        }
    }

    // Why the commit button can't be used right now, if it can't.
    private void ShowCommitButton()
    {
        _commitWhy = _symposium.Editors.Count == 0
            ? "Choose an Editor first: commits are only made while one is chosen."
            : _busy || _symposium.Busy ? "Wait until the AIs have finished (or Stop them)."
            : Git.Repositories(_symposium.Folder).Count == 0
                ? "This folder isn't in a git repository and holds none." : null;
        ShowRail();
    }

    private void Commit()
    {
        if (_busy || _symposium.Busy || _symposium.Editors.Count == 0) return;
        ChangeReview? review = _symposium.LastReview;
        // An unfinished review, or concerns raised by one, needs a yes before committing; No is
        // the default.
        if (review is not null && (review.Pending || review.Concerns))
        {
            List<string> reviewing = review.Reviewers
                .Where(r => review.Reviews.All(x => x.Reviewer != r)).ToList();
            string why = review.Pending
                ? $"{string.Join(" and ", reviewing)} {(reviewing.Count == 1 ? "is" : "are")} still reviewing {review.Editor}'s latest changes."
                : string.Join("\n", review.Reviews
                    .Where(r => r.Failed || r.Files.Any(f => !f.Ok))
                    .Select(r => r.Failed
                        ? r.Reviewer + " couldn't review them (" + r.Summary + ")."
                        : r.Reviewer + ": " + string.Join("; ", r.Files.Where(f => !f.Ok).Select(f => f.File + ": " + f.Note))));
            if (MessageBox.Show(this, why + "\n\nCommit anyway?",
                    review.Pending ? "Review still running" : "Second opinion: concerns raised",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }
        IReadOnlyList<string> repositories = Git.Repositories(_symposium.Folder);
        if (repositories.Count == 0)
        {
            _symposium.Note("Nothing to commit: " + _symposium.Folder
                + " isn't in a git repository and holds none.");
            return;
        }
        string? exe = Git.Exe();
        if (exe is null)
        {
            MessageBox.Show(this,
                "Git wasn't found on this PC (git.exe isn't on PATH or in Program Files\\Git). Install Git for"
                + " Windows, then try again.",
                "Commit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using CommitForm form = new(exe, repositories, _symposium.Folder);
        form.ShowDialog(this);
        foreach (string note in form.Notes) _symposium.Note(note);
    }

    // Puts a name into the message being written.
    private void Mention(string name)
    {
        _input.Mention(name);
    }

    // Called when an agent starts answering, or with null when none is: the clock in the header, and the status
    // on the shared page.
    private void ShowSpeaking(Agent? agent)
    {
        if (agent != _speaking)
        {
            _speaking = agent;
            _speakingSince = DateTime.Now;
            _clock.Enabled = agent is not null;
            ShowHeader();
        }
        ShowLive(agent);
        // While the page shows a waiting status, the thinking status doesn't overwrite it.
        if (_waiting is null) _share?.Status(agent is null ? "" : agent.Name + " is thinking…");
    }

    // The discussion's context, which every AI gets with each message.
    private void OpenContext()
    {
        if (_symposium.Context is not { } context) return;
        using ContextForm form = new(context, _symposium.DiscussionContext);
        if (form.ShowDialog(this) == DialogResult.OK)
            _symposium.Note("Context saved (" + form.Summary + "). Every AI gets it in full from the next message.");
        ShowContextButton();
    }

    // Sharing: the discussion opened in other browsers, started, stopped and managed from here.
    private void OpenShare()
    {
        using ShareForm form = new(
            () => _share, StartSharingAsync, StopSharingAsync, () => _guestKeys.Keys.Count,
            // Forgets every browser that joined: through the live server, or in the settings while sharing is off.
            () =>
            {
                // With sharing on, forgetting goes through the server; with it off, the saved keys
                // are cleared directly.
                if (_share is { } live) live.ForgetDevices();
                else
                {
                    _guestKeys.Keys.Clear();
                    _guestKeys.Names.Clear();
                    _guestKeys.Save();
                }
                _symposium.Note("Every browser that joined is forgotten: each needs the code again.");
            },
            // The guests: from the live server, or those that joined before.
            () => _share?.Guests() ?? _guestKeys.JoinedGuests(_settings.GuestName, Array.Empty<string>()),
            // Removes a guest: through the live server, or from the settings while sharing is off.
            name =>
            {
                if (_share is { } live) live.Remove(name);
                else _guestKeys.Forget(_settings.GuestName, name);
                _symposium.Note(_share is null ? name + " was removed: their devices are forgotten."
                    : name + " was removed from the discussion, and the code changed.");
                ShowHeader();
            });
        form.ShowDialog(this);
    }

    // Starts sharing, or says why it couldn't (a busy port, say).
    private async Task<string?> StartSharingAsync()
    {
        if (_share is not null) return null;
        try
        {
            GuestHost share = GuestHost.Start(
                _settings.SharePort, _symposium.UserName, _settings.GuestName,
                _symposium.Agents.Select(a => a.Name).ToList(), AttachmentFolder, _guestKeys);
            // The new page is filled with the main discussion so far before any handler is
            // attached.
            foreach (ChatMessage message in _symposium.MessagesIn("main")) share.Add(message);
            share.Status(_speaking is { } who ? who.Name + " is thinking…" : "");
            // A guest's message: queued, and answered at once if nothing else is going on.
            share.Sent += (name, text) =>
            {
                // This handler runs off the UI thread. Invoke blocks until the UI work is done, so
                // `now` is set before it is returned. It is true only when the message can be
                // answered at once.
                bool now = false;
                Invoke(new Action(() =>
                {
                    Alert(name + " wrote", text);
                    // The check comes before the enqueue: a queue that already held anything means
                    // this message has to wait its turn.
                    now = !_busy && !_symposium.Busy && _guestQueue.Count == 0;
                    _guestQueue.Enqueue((name, text));
                    // Running the queue is posted for later, not awaited, so the server's call
                    // returns without waiting for the AIs.
                    BeginInvoke(new Action(() => RunGuestQueueAsync()));
                }));
                return now;
            };
            share.Joined += (name, from) => OnUi(() => _symposium.Note(name + " joined from another computer (" + from + ")."));
            share.Uploaded += (name, file, bytes) => OnUi(() => OfferUploadAsync(share, name, file, bytes));
            ShareBoard(share);
            share.Title(Path.GetFileNameWithoutExtension(_transcriptFile));
            share.WatchingChanged += () => OnUi(() =>
            {
                _symposium.Present = share.Here;
                ShowHeader();
            });
            share.CodeChanged += from => OnUi(() =>
            {
                _symposium.Note("Too many wrong codes were typed on the shared page"
                    + $" (from {from}), so its code changed. Invite, at the top, shows the new one.");
                ShowHeader();
            });
            // `_share` is set only once everything is wired up. If StartAsync throws, it stays
            // null and a later start can try again.
            _share = share;
            _symposium.Note($"Sharing is on: {share.Address}. Guests open it in any browser and type their"
                + " name and the code; Invite, at the top, shows it, or stops sharing.");
            ShowHeader();
            return null;
        }
        catch (Exception error)
        {
            return "Sharing didn't start: " + error.Message
                + (error is IOException or System.Net.Sockets.SocketException ? $" (Is another program using port {_settings.SharePort}?)" : "");
        }
    }

    // A file for the discussion, from a guest. It isn't in the meeting until this PC's own user agrees;
    // if they don't add it, it's discarded.
    private async Task OfferUploadAsync(GuestHost share, string guest, string file, byte[] bytes)
    {
        // Only one guest upload is offered at a time, so two question boxes never stack; the
        // finally block always releases it, even after a refusal or a failed save.
        await _oneUpload.WaitAsync();
        try
        {
            Alert(guest + " sent a file", file);
            // Under 1 MiB the size is shown in whole KB, never below 1 (a 300-byte file shows "1
            // KB"). Otherwise it is MB with one decimal: 1,572,864 bytes shows "1.5 MB".
            string size = bytes.Length < 1_048_576 ? $"{Math.Max(1, bytes.Length / 1024)} KB"
                : $"{bytes.Length / 1_048_576.0:0.0} MB";
            if (MessageBox.Show(this,
                    $"{guest} wants to add a file to the discussion:\n\n{file} ({size})\n\n"
                    + "Add it? Once added, the AIs can read it, as with files you attach. If you don't,"
                    + " it's discarded: it was never saved on this PC.",
                    "File from " + guest, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                _symposium.Note(file + ", from " + guest + ", wasn't added (it was discarded).");
                return;
            }
            // The saved name starts with the time, then the guest's name with every run of other
            // characters turned into one "-". For example, guest "Ann B." sending "notes.txt"
            // gives "20240101-093000-Ann-B-notes.txt", passed through SafeName. The time keeps two
            // files of the same name apart.
            string saved = $"{DateTime.Now:yyyyMMdd-HHmmss}-"
                + Regex.Replace(guest, "[^A-Za-z0-9]+", "-").Trim('-') + "-" + Attachments.SafeName(file);
            try
            {
                Directory.CreateDirectory(AttachmentFolder);
                await File.WriteAllBytesAsync(Path.Combine(AttachmentFolder, saved), bytes);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _symposium.Note($"{file}, from {guest}, couldn't be saved: {error.Message}");
                return;
            }
            // Square brackets would end the Markdown link text early, so they become round ones.
            string label = file.Replace("[", "(").Replace("]", ")");
            string link = Attachments.Of(file) == Attachments.Kind.Picture
                ? $"![{label}](attachments/{saved})" : $"[📎 {label}](attachments/{saved})";
            while (_busy || _symposium.Busy) await Task.Delay(500);
            _symposium.AddQuietly(guest, "Shared a file: " + link);
            _symposium.Note(guest + "'s file is in the discussion. The AIs see it with the next message.");
        }
        finally
        {
            // The server is told the upload is settled whichever way it went (added, refused or
            // unsaved), before the next waiting upload gets its turn.
            share.UploadSettled();
            _oneUpload.Release();
        }
    }

    private async Task StopSharingAsync()
    {
        if (_share is not { } share) return;
        // `_share` is cleared before the await, so nothing reaches the server while it is being
        // disposed, and a second stop returns at once.
        _share = null;
        _symposium.Present = Array.Empty<string>();
        await share.DisposeAsync();
        _symposium.Note("Sharing is off.");
        ShowHeader();
    }

    // The board on the shared page: sent when it has something for guests to see, otherwise none.
    private void ShareBoard(GuestHost? share = null)
    {
        if ((share ?? _share) is not { } shared) return;
        shared.Board(_board.HasGuestContent(_symposium.Guests) ? _board.GuestHtml(_symposium.UserName) : null);
    }

    // Guests' messages wait behind whatever's happening; this sends each in turn while nothing else is.
    private async Task RunGuestQueueAsync()
    {
        // The queue stops while anything else is busy. Whatever ends that work has to call this
        // again to carry on.
        while (_guestQueue.Count > 0 && !_busy && !_symposium.Busy)
        {
            (string name, string text) = _guestQueue.Dequeue();
            SetBusy(true);
            int before = _symposium.Messages.Count;
            try { await _symposium.SendAsync(text, name); }
            finally { SetBusy(false); }
            // `before` is the message count ahead of the send, so only the answers to this guest's
            // message raise an alert.
            AlertAnswered(before);
        }
    }

    // The checks: one picked there to run is run here.
    private void OpenChecks()
    {
        using ChecksForm form = new(_checks);
        if (form.ShowDialog(this) != DialogResult.OK || form.ToRun is not { } check) return;
        RunCheckAsync(check);
    }

    // Runs a check, or queues it while the AIs are busy. What it finds goes to a notification and the daily log,
    // as the check says.
    private async Task RunCheckAsync(Checks.Check check)
    {
        // A check that comes in while busy is queued once by its id; a second request for the same
        // check is dropped.
        if (_busy || _symposium.Busy)
        {
            if (!_checkQueue.Contains(check.Id)) _checkQueue.Enqueue(check.Id);
            return;
        }
        SetBusy(true);
        Symposium.CheckOutcome result;
        try { result = await _symposium.RunCheckAsync(check); }
        finally { SetBusy(false); }
        // A check that didn't run is neither saved nor reported.
        if (!result.Ran) return;
        // The save happens after `reported` is worked out, yet `check` still holds the old
        // LastRun, so the "since" note below quotes the previous run.
        _checks.Save(check with { LastResult = result.Result, LastRun = DateTime.Now });
        // A check that is OnlyIfChanged reports only when its result changed; any other check
        // always reports.
        bool reported = result.Changed || !check.OnlyIfChanged;
        string firstLine = result.Result.Replace("\r", "").Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        if (check.Notify && reported) ShowNotification(check.Name + (result.Changed ? "" : ": no change"), firstLine);
        if (check.Log && reported)
        {
            string? logFolder = ReadyLogFolder();
            if (logFolder is not null)
                _symposium.AddToLog(logFolder, DateTime.Today,
                    $"### Check: {check.Name} ({DateTime.Now:HH:mm})\n\n{result.Result.Trim()}");
            else
                _symposium.Note($"The check \"{check.Name}\" wasn't added to the log: its folder ({LogFolder}) isn't"
                    + " there. Settings → Where things are saved changes it.");
        }
        if (!reported)
            _symposium.Note($"The check \"{check.Name}\" found nothing new since"
                + $" {check.LastRun?.ToString("ddd d MMM, HH:mm") ?? "last time"}, so it wasn't sent anywhere else.");
        // Once this check is done, anything queued behind it runs. That can recurse, because
        // RunQueuedChecksAsync calls back in here.
        await RunQueuedChecksAsync();
    }

    // Worth making a noise about only while the window is minimised or another program is in front.
    private bool Away => WindowState == FormWindowState.Minimized || Form.ActiveForm is null;

    // A sound, a balloon and a flashing taskbar button while the window is away; nothing while alerts are off.
    private void Alert(string title, string text)
    {
        if (!_settings.Alerts || !Away) return;
        System.Media.SystemSounds.Asterisk.Play();
        // Only the first non-blank line goes into the balloon.
        string line = text.Replace("\r", "").Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        ShowNotification(title, line);
        FlashWindow(Handle, true);
    }

    // After a send: an alert for the AIs that answered, or for the last one if it asks the user by name.
    private void AlertAnswered(int before)
    {
        List<ChatMessage> fresh = _symposium.Messages.Skip(before)
            .Where(m => m.Kind == MessageKind.Agent).ToList();
        if (fresh.Count == 0) return;
        ChatMessage last = fresh[^1];
        if (Regex.IsMatch(last.Text, "@" + Regex.Escape(_symposium.UserName) + @"\b", RegexOptions.IgnoreCase))
        {
            Alert(last.Speaker + " is asking you", last.Text);
            return;
        }
        Alert(string.Join(" and ", fresh.Select(r => r.Speaker).Distinct()) + " answered", last.Text);
    }

    // A balloon from the tray icon, which is made on first use.
    private void ShowNotification(string title, string text)
    {
        if (_tray is null)
        {
            // The tray icon is made once, and it is disposed when the form closes.
            _tray = new NotifyIcon { Icon = Icon, Text = "QuaveRio", Visible = true };
            _tray.BalloonTipClicked += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            };
            // A click on the icon itself brings the window up too.
            _tray.Click += (_, _) =>
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            };
            FormClosed += (_, _) => _tray.Dispose();
        }
        _tray.ShowBalloonTip(
            10000, title, text.Length > 0 ? text.Length > 250 ? text[..250] + "…" : text : "Done.", ToolTipIcon.Info);
    }

    private void OpenReminders()
    {
        using RemindersForm form = new(_reminders, _checks, _symposium.Folder);
        form.ShowDialog(this);
        if (form.Added > 0)
            _symposium.Note(form.Added == 1
                ? "You set a reminder (Reminders… to see it)."
                : $"You set {form.Added} reminders (Reminders… to see them).");
        ShowRemindersButton();
    }

    // When something due is there: each written into the discussion at once, the taskbar flashed, and any
    // check it's connected to queued up to run in the background afterwards.
    private void ShowDueReminders(bool atStart)
    {
        DateTime now = DateTime.Now;
        foreach (Reminders.Reminder reminder in _reminders.TakeDue(now))
        {
            // The due time is shown only when the reminder is more than 5 minutes late. "while …
            // closed" is added only at startup.
            string when = now - reminder.Due > TimeSpan.FromMinutes(5)
                ? $" (due {reminder.Due:ddd d MMM, HH:mm}{(atStart ? ", while QuaveRio was closed" : "")})"
                : "";
            _symposium.Note($"⏰ Reminder{when}: {reminder.Text}  ·  set by {reminder.SetBy}"
                + $" on {reminder.Created:d MMM}. Reminders… to mark it done.");
            if (!ContainsFocus) FlashWindow(Handle, true);    // taskbar button, so they can see something happened
            if (_checks.Find(reminder.CheckId) is { } check && !_checkQueue.Contains(check.Id))
                _checkQueue.Enqueue(check.Id);
        }
        ShowRemindersButton();
        // Fire-and-forget: the reminders are already shown, and the checks run after them.
        _ = RunQueuedChecksAsync();
    }

    private async Task RunQueuedChecksAsync()
    {
        // Each check is looked up again by id when dequeued, so an id whose check is gone is just
        // dropped.
        while (_checkQueue.Count > 0 && !_busy && !_symposium.Busy)
            if (_checks.Find(_checkQueue.Dequeue()) is { } check) await RunCheckAsync(check);
    }

    private void ShowRemindersButton() => ShowRail();
}
