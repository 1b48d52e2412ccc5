/*
 * Lets the user pick an analysis type, a scope, the rooms to read, an analyzer agent, a depth and
 * whether names are hidden. It shows the symposium's plan for that request, runs or reruns the
 * analysis, and puts the verdict or error in a read-only text box. The constructor builds the
 * controls and wires the input changes to ShowPlan, which gets a plan, may pick the recommended
 * depth and enables Run. While a run is in progress, _running holds its cancellation source;
 * SetRunning locks the inputs and turns Close into Stop. Afterwards FillEarlier refreshes the past
 * analyses, and ShowEarlier renders the selected one.
 */
using IxteVia;
using IxteVia.Analysis;

namespace IxteVia;

internal sealed class AnalysisForm : Form
{
    public AnalysisForm(Symposium symposium)
    {
        // These local helpers read _p, which its field initializer sets before the constructor
        // body runs, so they can be used from the first line of the constructor.
        ComboBox Combo(int width, ComboBoxStyle style = ComboBoxStyle.DropDown)
        {
            return new ComboBox { DropDownStyle = style, Width = width, FlatStyle = FlatStyle.Flat, BackColor = _p.Surface, ForeColor = _p.Text, Margin = new(0, 3, 14, 3) };
        }
        Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = _p.Muted, Margin = new(0, 8, 6, 0) };

        _symposium = symposium;
        Text = "Analysis"; Font = new("Segoe UI", 10F);
        ClientSize = new(1_000, 820); MinimumSize = new(720, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window; ForeColor = _p.Text;

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(14, 10, 14, 10) };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new(960, 0), ForeColor = _p.Muted,
            Text = "An analyzer AI reads this discussion in its own session and gives a verdict. It's shown only here: " +
                   "never added to the discussion, never sent to the other AIs. " +
                   "It runs on your own AI, like any turn." });

        _type = Combo(240, ComboBoxStyle.DropDownList);
        // Each item wraps its value in a Choice, so the list shows the text while Request and
        // ShowPlan cast the selected item's Value back to the real type.
        foreach (AnalysisType type in AnalysisTypes.All) _type.Items.Add(new Choice(type.Name, type));
        _scope = Combo(220, ComboBoxStyle.DropDownList);
        _scope.Items.Add(new Choice("Opening answers", AnalysisScope.OpeningAnswers));
        _scope.Items.Add(new Choice("The whole discussion", AnalysisScope.WholeDiscussion));
        _judge = Combo(160, ComboBoxStyle.DropDownList);
        // Only agents whose connector reports no Problem are offered. If none qualify, _judge
        // stays empty and ShowPlan disables Run with an explanation.
        foreach (Agent agent in symposium.Agents.Where(a => a.Connector.Problem is null))
            _judge.Items.Add(new Choice(agent.Name, agent));
        _depth = Combo(130, ComboBoxStyle.DropDownList);
        // Every AnalysisDepth value gets an item, so the First lookups in ShowPlan and RunAsync
        // can find a recommended or deeper depth by value.
        foreach (AnalysisDepth depth in Enum.GetValues<AnalysisDepth>()) _depth.Items.Add(new Choice(depth.ToString(), depth));
        _hide = new() { Text = "Hide names from the analyzer", Checked = true, AutoSize = true, Margin = new(0, 7, 14, 0) };
        FlowLayoutPanel form = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0, 8, 0, 0) };
        form.Controls.AddRange(new Control[] { Caption("Type"), _type, Caption("Reads"), _scope });
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(form);

        // Which rooms the analyzer reads: one pill per room, the default rooms on at first.
        _default = symposium.DefaultAnalysisRooms().ToList();
        // _picked starts equal to the default rooms, so PickedRooms yields null until the user
        // changes the selection.
        _picked.UnionWith(_default);
        _roomsRow = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0, 4, 0, 0) };
        _roomsHint = new() { AutoSize = true, MaximumSize = new(960, 0), ForeColor = _p.WarningText, Margin = new(0, 0, 0, 0), Visible = false };
        IReadOnlyList<Room> rooms = symposium.Rooms.All(symposium.Agents.Select(a => a.Name));
        // Pills appear only when there is more than one room. Otherwise the row is hidden and
        // _picked stays as the defaults.
        if (rooms.Count > 1)
        {
            _roomsRow.Controls.Add(Caption("Reads from"));
            foreach (Room room in rooms)
            {
                CheckBox pill = new()
                {
                    Appearance = Appearance.Button, Text = room.Closed ? $"{room.Name} (closed)" : room.Name,
                    Checked = _picked.Contains(room.Id), AutoSize = true,
                    FlatStyle = FlatStyle.Flat, Padding = new(8, 1, 8, 1), Margin = new(0, 3, 6, 3), Cursor = Cursors.Hand, Tag = room.Id
                };
                pill.FlatAppearance.BorderColor = _p.Border;
                pill.FlatAppearance.CheckedBackColor = _p.Accent;
                StylePill(pill, room.Closed);
                // A toggle updates _picked and restyles the pill. It also clears _depthTouched, so
                // the depth goes back to following the plan's recommendation for the new set of
                // rooms.
                pill.CheckedChanged += (_, _) =>
                {
                    if (pill.Checked) _picked.Add(room.Id); else _picked.Remove(room.Id);
                    StylePill(pill, room.Closed);
                    _depthTouched = false;
                    ShowRoomsHint();
                    ShowPlan();
                };
                new ToolTip().SetToolTip(pill, $"{room.Name}{(room.Closed ? " (closed)" : "")}: click to read it or leave it out.");
                _roomsRow.Controls.Add(pill);
            }
        }
        else _roomsRow.Visible = false;
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(_roomsRow);
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(_roomsHint);

        _about = new() { AutoSize = true, MaximumSize = new(960, 0), ForeColor = _p.Muted, Margin = new(0, 2, 0, 0) };
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(_about);

        FlowLayoutPanel around = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0, 6, 0, 0) };
        around.Controls.AddRange(new Control[] { Caption("Analyzer"), _judge, _hide, Caption("Depth"), _depth });
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(around);

        _plan = new() { AutoSize = true, MaximumSize = new(960, 0), Margin = new(0, 6, 0, 0) };
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(_plan);

        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0, 8, 0, 0) };
        _run = Button("Run", true, () => RunAsync(null));
        _earlier = Combo(420, ComboBoxStyle.DropDownList);
        _again = Button("Run again", false, () => { if (_earlier.SelectedItem is Choice { Value: AnalysisResult result }) RunAsync(result); });
        actions.Controls.AddRange(new Control[] { _run, Caption("Earlier in this discussion"), _earlier, _again });
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(actions);

        _result = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            MaxLength = 0, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text,
            Margin = new(0, 8, 0, 0) };
        layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.Controls.Add(_result);

        FlowLayoutPanel bottom = new() { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.RightToLeft, Margin = new(0, 8, 0, 0) };
        // The same button is Close when idle and Stop while running: it only cancels the token,
        // and RunAsync's finally block then resets the form. Because CancelButton is this button,
        // Escape also cancels a run rather than closing.
        _close = Button("Close", false, () => { if (_running is { } running) running.Cancel(); else Close(); });
        bottom.Controls.Add(_close);
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.Controls.Add(bottom);

        Controls.Add(layout);
        CancelButton = _close;
        // The selections are set before the change handlers below are attached, so ShowPlan
        // doesn't run on a half-built form. ShowPlan needs _type to have a selection, because it
        // casts SelectedItem with !.
        _type.SelectedIndex = 0;
        _scope.SelectedIndex = 0;
        {
            // The default analyzer is the first offered agent that hasn't spoken an agent message,
            // with names matched case-insensitively. Failing that, it is the first one on a
            // ClaudeCodeConnector, then the first in the list. For example, with agents A, B and C
            // where A and B answered, C is chosen.
            HashSet<string> speakers = symposium.Messages.Where(m => m.Kind is MessageKind.Agent).Select(m => m.Speaker).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Choice? nonAnswerer = _judge.Items.Cast<Choice>().FirstOrDefault(c => !speakers.Contains(((Agent)c.Value).Name));
            _judge.SelectedItem = nonAnswerer ?? _judge.Items.Cast<Choice>().FirstOrDefault(c => ((Agent)c.Value).Connector is ClaudeCodeConnector) ?? (_judge.Items.Count > 0 ? _judge.Items[0] : null);
        }

        _type.SelectedIndexChanged += (_, _) => { _depthTouched = false; ShowPlan(); };
        _scope.SelectedIndexChanged += (_, _) => { _depthTouched = false; ShowPlan(); };
        _judge.SelectedIndexChanged += (_, _) => ShowPlan();
        _hide.CheckedChanged += (_, _) => ShowPlan();
        _depth.SelectionChangeCommitted += (_, _) => { _depthTouched = true; ShowPlan(); };
        _earlier.SelectedIndexChanged += (_, _) => ShowEarlier();

        // Filling the list selects the newest analysis, which fires ShowEarlier through the
        // handler just attached. If the list is empty, the placeholder text is shown instead.
        FillEarlier(null);
        ShowRoomsHint();
        ShowPlan();

        HandleCreated += (_, _) => _p.StyleTitleBar(this);
        // Closing is refused while a run is in progress, so the window can't go away with the
        // analysis still running.
        FormClosing += (_, e) => { if (_running is not null) e.Cancel = true; };
    }

    // null means the default rooms.
    IReadOnlyCollection<string>? PickedRooms => _picked.SetEquals(_default) ? null : _picked.ToList();

    void StylePill(CheckBox pill, bool closed)
    {
        // Checked pills get the accent colour with white text. Unchecked pills for closed rooms
        // are muted, so a closed room stands out only when it isn't picked.
        pill.BackColor = pill.Checked ? _p.Accent : _p.Surface;
        pill.ForeColor = pill.Checked ? Color.White : closed ? _p.Muted : _p.Text;
    }

    // Reading across rooms where the AIs saw each other's answers may show agreement
    // that isn't separate. This only warns; the picked rooms stay as they are.
    void ShowRoomsHint()
    {
        // Overlap is checked only when two or more rooms are picked; a single room never shows the
        // warning.
        IReadOnlyList<string> shared = _picked.Count > 1 ? _symposium.RoomsWhereAisSawEachOther(_picked) : [];
        _roomsHint.Text = shared.Count is 0 ? ""
            : $"In {string.Join(" and ", shared)} the AIs saw each other's answers, so agreement there may not be separate.";
        _roomsHint.Visible = shared.Count > 0;
    }

    AnalysisRequest Request()
    {
        AnalysisType type = (AnalysisType)((Choice)_type.SelectedItem!).Value;
        AnalysisScope scope = (AnalysisScope)((Choice)_scope.SelectedItem!).Value;
        // Before ShowPlan first sets a depth there may be no selection, and default(AnalysisDepth)
        // is used in that case.
        AnalysisDepth depth = _depth.SelectedItem is Choice { Value: AnalysisDepth chosen } ? chosen : default;
        return new(type, scope, depth, _hide.Checked, null, null);
    }

    /// <summary>
    /// Checks run in order: no analyzer, then no rooms, then no plan. Each one explains itself,
    /// disables Run and returns before any plan text is built.
    /// </summary>
    void ShowPlan()
    {
        AnalysisType type = (AnalysisType)((Choice)_type.SelectedItem!).Value;
        _about.Text = type.Description;
        if (_judge.SelectedItem is not Choice { Value: Agent judge })
        {
            _plan.Text = "No AI is available to analyze: check that one is installed and signed in.";
            _plan.ForeColor = _p.Muted;
            _run.Enabled = false;
            return;
        }
        if (_picked.Count is 0)
        {
            _plan.Text = "Pick at least one room to read.";
            _plan.ForeColor = _p.Muted;
            _run.Enabled = false;
            return;
        }
        AnalysisPlan? plan = _symposium.PlanAnalysis(judge, Request(), PickedRooms);
        if (plan is null)
        {
            // The message depends on the selection. A custom room selection that gives no plan
            // points at the rooms, while the defaults giving no plan means nothing has been
            // answered yet.
            _plan.Text = PickedRooms is not null ? "Pick rooms with at least two answers to compare."
                                                 : "Nothing to analyse yet: ask something, and analyse once the AIs have answered.";
            _plan.ForeColor = _p.Muted;
            _run.Enabled = false;
            return;
        }
        // Unless the user chose a depth, the recommended one is selected and the plan is fetched
        // again, because Request() now carries that depth and the ceiling shown must match it.
        // Setting SelectedItem in code doesn't raise SelectionChangeCommitted, so _depthTouched
        // stays false.
        if (!_depthTouched)
        {
            _depth.SelectedItem = _depth.Items.Cast<Choice>().First(c => (AnalysisDepth)c.Value == plan.Recommended);
            plan = _symposium.PlanAnalysis(judge, Request(), PickedRooms)!;
        }
        List<string> lines = [];
        // The "separate rooms" line is added only when the snapshot says the answers didn't see
        // each other.
        if (!plan.Snapshot.AnswersSawEachOther)
            lines.Add($"Reads: the {_picked.Count} separate rooms' {(Request().Scope is AnalysisScope.OpeningAnswers ? "first answers" : "answers")}. They didn't see each other.");
        lines.AddRange([
            $"Reads about {plan.EstimatedInputTokens:N0} tokens ({plan.Snapshot.Answers.Count} AI{(plan.Snapshot.Answers.Count is 1 ? "" : "s")}). " +
            $"Depth {plan.Depth} (recommended: {plan.Recommended})" + (plan.CeilingEnforced
                ? $", up to {plan.OutputCeiling:N0} tokens of verdict."
                : $", about {plan.OutputCeiling:N0} tokens of verdict (a command-line analyzer can't be held to it exactly).") +
            " Cost: unknown before running; on a subscription it's part of your plan."]);
        if (plan.SuggestExhaustive)
            lines.Add("This is long: Exhaustive gives the analyzer the most room.");
        // When the chosen analyzer also answered, the text turns to the warning colour (see below)
        // to suggest picking another analyzer.
        if (plan.JudgeTookPart)
            lines.Add($"{judge.Name} also answered here, so it would analyze its own answers too. " +
                      "Hidden names reduce that, but can't remove it. Another analyzer avoids it.");
        _plan.Text = string.Join(Environment.NewLine, lines);
        _plan.ForeColor = plan.JudgeTookPart ? _p.WarningText : _p.Text;
        // Run is enabled only when no run is in progress. ShowPlan is called from
        // SetRunning(false) after _running has been cleared.
        _run.Enabled = _running is null;
    }

    void FillEarlier(AnalysisResult? select)
    {
        _earlier.Items.Clear();
        // The list shows analyses newest first. Each label adds "rerun" when the analysis was made
        // from an earlier one.
        foreach (AnalysisResult analysis in _symposium.Analyses.AsEnumerable().Reverse())
            _earlier.Items.Add(new Choice($"{analysis.At:MMM d h:mm tt} · {analysis.Request.Type.Name} · {analysis.Judge}{(analysis.RerunOf is null ? "" : " · rerun")}", analysis));
        _earlier.Enabled = _earlier.Items.Count > 0 && _running is null;
        _again.Enabled = _earlier.Items.Count > 0 && _running is null;
        if (_earlier.Items.Count is 0)
        {
            _result.Text = "No Analyses in this discussion yet.";
            return;
        }
        // The match on Value is by reference, so only the exact result object passed in is
        // reselected. Passing null, or a result that isn't found, selects the newest.
        _earlier.SelectedItem = _earlier.Items.Cast<Choice>().FirstOrDefault(c => c.Value == select) ?? _earlier.Items[0];
    }

    void ShowEarlier()
    {
        if (_earlier.SelectedItem is not Choice { Value: AnalysisResult result }) return;
        string? id = result.RerunOf;
        // A rerun is looked up against its original by Id. When the two verdicts disagree, both
        // are shown side by side through Disagreement instead of the rerun alone.
        AnalysisResult? first = id is null ? null : _symposium.Analyses.FirstOrDefault(a => a.Id == id);
        string text = first is not null && result.DisagreesWith(first) ? AnalysisText.Disagreement(first, result) : AnalysisText.Format(result);
        // Line endings are converted to CRLF first to LF and then to the platform newline, so text
        // with mixed endings doesn't come out with doubled breaks in the TextBox.
        _result.Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    async Task RunAsync(AnalysisResult? rerun)
    {
        // A second click while running, or a missing analyzer, does nothing. _running is set
        // before the first await, so this guard holds across the whole run.
        if (_running is not null || _judge.SelectedItem is not Choice { Value: Agent judge }) return;
        _running = new();
        SetRunning(true, rerun is null ? $"{judge.Name} is analyzing…" : $"{judge.Name} is analyzing the same messages again…");
        try
        {
            // A rerun passes only the earlier result, the analyzer and the token, not the form's
            // current settings or picked rooms.
            AnalysisResult? result = rerun is null
                ? await _symposium.AnalyseAsync(judge, Request(), _running.Token, null, PickedRooms)
                : await _symposium.RerunAsync(rerun, judge, _running.Token, null);
            FillEarlier(result);
            // A null result without an exception shows the symposium's stop reason if it has one,
            // after the list is filled, so selecting an earlier analysis there doesn't replace it.
            if (result is null) _result.Text = _symposium.Stopped ?? "Nothing to analyse.";
        }
        catch (OperationCanceledException)
        {
            _result.Text = "Stopped: the analyzer didn't finish, and nothing was kept.";
        }
        catch (AnalysisCutShortException exception)
        {
            // When the exception names a deeper depth, that depth is selected and marked as the
            // user's choice. The ShowPlan call from SetRunning then keeps it instead of restoring
            // the recommendation.
            if (exception.Deeper is { } deeper)
            { _depthTouched = true; _depth.SelectedItem = _depth.Items.Cast<Choice>().First(c => (AnalysisDepth)c.Value == deeper); }
            _result.Text = exception.Message.Replace("\n", Environment.NewLine);
        }
        catch (Exception exception) when (exception is AgentException or FormatException)
        {
            _result.Text = $"{judge.Name} couldn't give a verdict:{Environment.NewLine}{Environment.NewLine}{exception.Message.Replace("\n", Environment.NewLine)}";
        }
        finally
        {
            // _running is disposed and cleared before SetRunning(false), because ShowPlan and
            // RunAsync both treat a non-null _running as a run in progress.
            _running.Dispose(); _running = null;
            SetRunning(false, null);
        }
    }

    void SetRunning(bool running, string? status)
    {
        // Disabling _roomsRow also disables every pill inside it, so the rooms can't change
        // mid-run.
        foreach (Control control in new Control[] { _type, _scope, _judge, _depth, _hide, _earlier, _again, _run, _roomsRow }) control.Enabled = !running;
        _close.Text = running ? "Stop" : "Close";
        if (status is not null) _result.Text = status;
        // Finishing a run recomputes the plan, which re-enables Run and restores the plan text.
        if (!running) ShowPlan();
    }

    Button Button(string text, bool accent, Action click)
    {
        Button button = new()
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt, ForeColor = accent ? Color.White : _p.Text,
            Margin = new(3), Padding = new(8, 2, 8, 2), MinimumSize = new(0, 30), Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = accent ? _p.Accent : _p.Border;
        button.Click += (_, _) => click();
        return button;
    }

    readonly Palette _p = Palette.Current;
    readonly Symposium _symposium;
    readonly ComboBox _type, _scope, _judge, _depth, _earlier;
    readonly CheckBox _hide;
    readonly Label _about, _plan, _roomsHint;
    readonly FlowLayoutPanel _roomsRow;
    readonly HashSet<string> _picked = [];
    readonly List<string> _default;
    readonly TextBox _result;
    readonly Button _run, _again, _close;
    /// <summary>
    /// Non-null exactly while a run is in progress; it guards RunAsync, Close and FormClosing and
    /// gives the run its cancellation token.
    /// </summary>
    CancellationTokenSource? _running;
    /// <summary>
    /// True once the user has chosen a depth. A change of type, scope or rooms resets it so the
    /// recommended depth comes back.
    /// </summary>
    bool _depthTouched;

    sealed record Choice(string Text, object Value)
    {
        /// <summary>
        /// ComboBox shows an item's ToString, so the label text appears in the list while Value
        /// keeps the object behind it.
        /// </summary>
        public override string ToString() => Text;
    }
}
