namespace IxteVia;

/// <summary>The program's start: what it needs before its window, then the window.</summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The folders of the app's earlier names come over before anything reads the current ones;
        // when they can't, the person is told and the app carries on with fresh folders.
        if (AppInfo.MoveOldFolders() is { } problem)
            MessageBox.Show(problem, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Application.Run(new MainForm());
    }
}
