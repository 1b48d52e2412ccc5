/*
 * Builds a dialog in which the user reviews a drafted decision record before anything is written:
 * a title, a grid of decisions, a Markdown box for the rest, and choices for the save folder, the
 * decisions log and standing context. The constructor stacks every control in one single-column
 * table, fills the grid from the draft and links each decision to the first of its cited messages
 * that the user wrote. The folder and log pickers change SaveFolder or LogFile and call ShowWhere
 * to bring the labels and the log checkbox up to date. Save ends any pending grid edit and sets an
 * OK result only when the title is not blank. The caller then reads the public properties, which
 * take their values from the controls at that moment.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxteVia;

/// <summary>
/// Editing a decision record before it is written. Nothing reaches the file until
/// Save. Each decision is one of the user's own sentences (somewhere in the
/// conversation), tickable and editable; the rest of the document under it.
/// </summary>
internal sealed class DecisionRecordForm : Form
{
    private readonly DataGridView _decisions;
    private readonly TextBox _title, _rest;
    private readonly Label _saveTo, _logLabel;
    private readonly CheckBox _toLog, _toContext;
    private readonly string _projectFolder;
    private readonly Palette _p = Palette.Current;

    /// <summary>
    /// These strings are both the items of the Status combo and the value that Decisions compares
    /// against, so a row counts as final only when its cell holds exactly the Final string.
    /// </summary>
    private const string Tentative = "Tentative", Final = "Final";

    public DecisionRecordForm(DecisionDraft draft, IReadOnlyList<ChatMessage> messages,
        string writer, string projectFolder, string saveFolder, string? logFile,
        bool hasContext, IReadOnlyList<string> files)
    {
        _projectFolder = projectFolder;
        SaveFolder = saveFolder;
        LogFile = logFile;

        Text = "Decision record";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(1000, 820);
        MinimumSize = new Size(700, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = _p.Window;
        ForeColor = _p.Text;

        // Each Controls.Add fills the next row of this one-column table, and each RowStyles.Add
        // styles the next row, so a style and its control must be added in step. Autosized rows
        // take the height they need, and the grid and the rest box split what is left 45 to 55.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 10, 14, 10) };
        layout.RowStyles.Add(new RowStyle());

        layout.Controls.Add(new Label
        {
            Text = $"{writer} drafted this from the discussion. Each decision cites one of your own "
                   + "messages; anything only the AIs agreed on is under Agreed. Untick what you don't "
                   + "want, edit any text, and mark each decision Tentative or Final. Nothing is "
                   + "written until you Save.",
            AutoSize = true, MaximumSize = new Size(960, 0), ForeColor = _p.Muted
        });
        layout.RowStyles.Add(new RowStyle());

        layout.Controls.Add(Heading("Title (also the file name)"));
        layout.RowStyles.Add(new RowStyle());
        _title = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text, Text = draft.Title };
        layout.Controls.Add(_title);

        layout.RowStyles.Add(new RowStyle());
        layout.Controls.Add(Heading(draft.Decided.Count == 0
            ? "Decided: nothing you decided was found in your messages"
            : "Decided"));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        _decisions = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = _p.Surface, GridColor = _p.Border, BorderStyle = BorderStyle.FixedSingle,
            EnableHeadersVisualStyles = false, EditMode = DataGridViewEditMode.EditOnEnter
        };
        _decisions.DefaultCellStyle.BackColor = _p.Surface;
        _decisions.DefaultCellStyle.ForeColor = _p.Text;
        _decisions.DefaultCellStyle.SelectionBackColor = _p.SurfaceAlt;
        _decisions.DefaultCellStyle.SelectionForeColor = _p.Text;
        _decisions.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _decisions.ColumnHeadersDefaultCellStyle.BackColor = _p.SurfaceAlt;
        _decisions.ColumnHeadersDefaultCellStyle.ForeColor = _p.Text;

        _decisions.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Keep", Width = 50 });
        _decisions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Decision", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        var status = new DataGridViewComboBoxColumn { HeaderText = "Status", Width = 100, FlatStyle = FlatStyle.Flat };
        status.Items.AddRange(Tentative, Final);
        _decisions.Columns.Add(status);
        _decisions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Your message", Width = 130, ReadOnly = true });
        foreach (var decision in draft.Decided)
        {
            // Refs are used as indexes into messages. The first one that points at a user message
            // is cited, and when none does, the date cell and its tooltip stay empty.
            var cited = decision.Refs.Where(i => messages[i].Kind == MessageKind.User).Select(i => messages[i]).FirstOrDefault();
            // The first cell of a row is checked on Add when it is a bool: true keeps.
            var row = _decisions.Rows.Add(true, decision.Text, decision.Final ? Final : Tentative,
                cited is null ? "" : cited.At.ToString("MMM d h:mm tt"));
            // Cells[3] is the read-only "Your message" column. Its tooltip shows the cited text,
            // cut to 400 characters by Excerpt.
            _decisions.Rows[row].Cells[3].ToolTipText = cited is null ? "" : Excerpt(cited.Text);
        }
        layout.Controls.Add(_decisions);

        layout.RowStyles.Add(new RowStyle());
        layout.Controls.Add(Heading("Agreed, disputed, open (Markdown; edit freely)"));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        // Rest is built with bare "\n" line ends, which a Windows TextBox does not show as line
        // breaks. They are widened to CRLF here, and the Rest property narrows them back when it
        // is read.
        _rest = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            MaxLength = 0, BorderStyle = BorderStyle.FixedSingle, BackColor = _p.Surface, ForeColor = _p.Text,
            Text = DecisionRecord.Rest(draft).Replace("\n", Environment.NewLine)
        };
        layout.Controls.Add(_rest);

        layout.RowStyles.Add(new RowStyle());
        // Only the count of changed files is shown here. For example, 1 gives "1 entry" and 3
        // gives "3 entries".
        layout.Controls.Add(new Label
        {
            Text = files.Count == 0
                ? "Files changed: none recorded by QuaveRio in this discussion."
                : $"Files changed (from QuaveRio's own notes, added as they are): {files.Count} entr{(files.Count == 1 ? "y" : "ies")}.",
            AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 6, 0, 0)
        });

        layout.RowStyles.Add(new RowStyle());
        var where = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        _saveTo = new Label { AutoSize = true, Margin = new Padding(0, 7, 6, 0) };
        where.Controls.Add(_saveTo);
        where.Controls.Add(Button("Change…", false, ChooseSaveFolder));
        layout.Controls.Add(where);

        layout.RowStyles.Add(new RowStyle());
        var log = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        _toLog = new CheckBox { AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
        _logLabel = new Label { AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 7, 6, 0) };
        log.Controls.Add(_toLog);
        log.Controls.Add(_logLabel);
        log.Controls.Add(Button("Choose log…", false, ChooseLog));
        layout.Controls.Add(log);

        layout.RowStyles.Add(new RowStyle());
        // Without standing context the box is both unchecked and disabled, so AddToContext can
        // only be true when context exists.
        _toContext = new CheckBox
        {
            AutoSize = true, Enabled = hasContext, Checked = hasContext,
            Text = hasContext
                ? "Suggest the kept decisions for this folder's standing context (you approve them in Context)"
                : "No standing context for this folder",
            Margin = new Padding(0, 4, 0, 0)
        };
        layout.Controls.Add(_toContext);

        layout.RowStyles.Add(new RowStyle());
        var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 8, 0, 0) };
        // The click action does nothing. The dialog closes through DialogResult.Cancel, and
        // CancelButton also maps Esc to this button.
        var cancel = Button("Cancel", false, () => { });
        cancel.DialogResult = DialogResult.Cancel;
        // Save has no DialogResult of its own, so it closes the form only through Commit, which
        // can refuse.
        var save = Button("Save", true, Commit);
        // With right-to-left flow, the first control added sits furthest right, so Cancel ends up
        // to the right of Save.
        buttons.Controls.AddRange(new Control[] { cancel, save });
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        CancelButton = cancel;
        // Sets the save label and the log controls from the folder and log passed to the
        // constructor.
        ShowWhere();
        // The title bar can only be styled once the window handle exists, so the styling waits for
        // HandleCreated.
        HandleCreated += (_, _) => _p.StyleTitleBar(this);
    }

    // Read by the caller once the dialog has been saved.
    public string SaveFolder { get; private set; }
    public string? LogFile { get; private set; }
    public string RecordTitle => _title.Text.Trim();
    public string Rest => _rest.Text.Replace("\r\n", "\n");
    /// <summary>
    /// The LogFile test repeats the guard that ShowWhere applies when it disables the box, so a log
    /// is never requested without a file.
    /// </summary>
    public bool AddToLog => _toLog.Checked && LogFile is not null;
    public bool AddToContext => _toContext.Checked;

    /// <summary>
    /// A row is kept when its Keep cell is true and its text is not blank after trimming. For
    /// example, an unticked row or a row holding only spaces drops out. Refs come back empty, so
    /// the citations are not carried into the result, and each read builds a new list from the
    /// grid.
    /// </summary>
    public IReadOnlyList<RecordDecision> Decisions =>
        _decisions.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells[0].Value is true && ((r.Cells[1].Value as string) ?? "").Trim().Length > 0)
            .Select(r => new RecordDecision(((string)r.Cells[1].Value!).Trim(), [], r.Cells[2].Value as string == Final))
            .ToList();

    /// <summary>
    /// Every call sets Checked again from LogFile. So choosing a log ticks the box again even if
    /// the user had unticked it before.
    /// </summary>
    private void ShowWhere()
    {
        _saveTo.Text = "Saved in: " + SaveFolder;
        _toLog.Enabled = LogFile is not null;
        _toLog.Checked = LogFile is not null;
        _toLog.Text = LogFile is null
            ? "No decisions log for this folder"
            : "Add the kept decisions to the decisions log:";
        _logLabel.Text = LogFile ?? "";
    }

    private void ChooseSaveFolder()
    {
        // The browser opens on the current save folder.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Where this folder's decision records are saved",
            UseDescriptionForTitle = true,
            SelectedPath = SaveFolder,
        };
        // If the user cancels, SaveFolder and the labels stay as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        SaveFolder = dialog.SelectedPath;
        ShowWhere();
    }

    private void ChooseLog()
    {
        // The picker starts in the project folder when no log is set, and otherwise in the folder
        // of the current log. CheckFileExists restricts the choice to an existing file.
        using var dialog = new OpenFileDialog
        {
            Title = "The decisions log (a Markdown file with a Date | Decision | Status table)",
            Filter = "Markdown (*.md)|*.md",
            InitialDirectory = LogFile is null ? _projectFolder : Path.GetDirectoryName(LogFile),
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        LogFile = dialog.FileName;
        ShowWhere();
    }

    // Committing a cell in the grid is a separate step from clicking Save; end the
    // edit here so the last keystroke is not lost by a click.
    private void Commit()
    {
        _decisions.EndEdit();
        // Commit checks the same trimmed text that RecordTitle returns. When it is blank,
        // DialogResult is left unset, so the dialog stays open after the warning.
        if (_title.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Give the record a title first: it's also the file name.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// For example, a 500-character message gives its first 400 characters plus an ellipsis, 401
    /// characters in all.
    /// </summary>
    private static string Excerpt(string text) => text.Length <= 400 ? text : text[..400] + "…";

    private Label Heading(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = _p.Muted, Margin = new Padding(0, 8, 0, 2)
    };

    /// <summary>
    /// The method shares its name with the Button type, and the new Button inside it still means
    /// the WinForms control. An accent button gets white text on the accent colour, with a border
    /// of the same colour. The click handler ignores the sender and event arguments and runs the
    /// given action.
    /// </summary>
    private Button Button(string text, bool accent, Action click)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
            BackColor = accent ? _p.Accent : _p.SurfaceAlt,
            ForeColor = accent ? Color.White : _p.Text,
            Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), MinimumSize = new Size(0, 30),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderColor = accent ? _p.Accent : _p.Border;
        button.Click += (_, _) => click();
        return button;
    }
}
