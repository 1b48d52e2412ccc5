namespace IxteVia;

using System.IO;
/// <summary>
/// Where ZenrilioAI keeps its files, and how the folders of the app's earlier names (Zenrilio, then IxteVia) are brought over to the current one.
/// </summary>
/// <remarks>
/// Nothing is ever written to the earlier names; their folders are only moved to the current ones when these don't exist yet.
/// </remarks>
public static class AppInfo
{
	/// <summary>The name of the app, and of its folders.</summary>
	public const string Name = "ZenrilioAI";

	/// <summary>Settings, usage, the cost record and drafts - kept apart from the discussions folder.</summary>
	public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);

	/// <summary>Files that belong to this machine only.</summary>
	public static string LocalData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

	/// <summary>Discussions, as Markdown notes and their file attachments - under My Documents.</summary>
	public static string Discussions => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Name);

	/// <summary>Scratch files.</summary>
	public static string Temp => Path.Combine(Path.GetTempPath(), Name);

	/// <summary>Names an address on this machine (e.g. <c>http://127.0.0.1:8787</c>) where the vendors' web services are reached
	/// instead: a stand-in for them. Unset, or naming anything but this machine, it changes nothing.</summary>
	public const string ServicesVariable = "ZENRILIOAI_SERVICES";

	/// <summary>
	/// A vendor's web address as the program reaches it: as it is, or at the address <see cref="ServicesVariable"/> names on this machine
	/// (127.0.0.0/8, localhost, [::1]), with the vendor's host kept in the path so one server can tell the vendors apart:
	/// <c>https://api.x.ai/v1/responses</c> becomes <c>http://127.0.0.1:8787/api.x.ai/v1/responses</c>.
	/// </summary>
	public static string Reached(string address)
	{
		var at = Environment.GetEnvironmentVariable(ServicesVariable);
		if (string.IsNullOrEmpty(at) || !Uri.TryCreate(at!.Contains("://") ? at : "http://" + at, UriKind.Absolute, out var local) ||
		    !(local.Host == "localhost" || System.Net.IPAddress.TryParse(local.DnsSafeHost, out var ip) && System.Net.IPAddress.IsLoopback(ip)))
			return address;
		var vendor = new Uri(address);
		return local.GetLeftPart(UriPartial.Authority) + "/" + vendor.Host + vendor.PathAndQuery;
	}

	/// <summary>
	/// Moves the folders of the earlier names to the current ones, and renames old discussion files (their names begin <c>Symposium </c>) to
	/// begin <c>Discussion </c>.
	/// </summary>
	/// <returns>A message for the user when a folder could not be moved (a file open in another program) - the app carries on with a fresh one.</returns>
	/// <remarks>
	/// When the settings folder was moved, the paths into the old discussions folder in its JSON files are rewritten to the new one.
	/// </remarks>
	public static string? MoveOldFolders()
	{
        string In(Environment.SpecialFolder root, string name) => Path.Combine(Environment.GetFolderPath(root), name);
        void RenameOldDiscussions()
        {
            // Only files named like "Symposium 20*.md" are renamed. A file whose new name is taken
            // stays under its old name rather than being overwritten.
            foreach (var file in Directory.EnumerateFiles(Discussions, "Symposium 20*.md"))
            {
                var destination = Path.Combine(Discussions, "Discussion " + Path.GetFileName(file)["Symposium ".Length..]);
                if (File.Exists(destination)) continue;
                File.Move(file, destination);
                // Settings that named the old file are pointed at its new name.
                RewritePaths(file, destination);
            }
        }
        void RewritePaths(string from, string to)
        {
            if (!Directory.Exists(Data)) return;
            foreach (var file in Directory.EnumerateFiles(Data, "*.json"))
            {
                var text = File.ReadAllText(file);
                // JSON stores each backslash doubled, so the escaped form is replaced first and
                // the raw form after it.
                var rewritten = text.Replace(Escaped(from), Escaped(to), StringComparison.OrdinalIgnoreCase)
                                    .Replace(from, to, StringComparison.OrdinalIgnoreCase);   // unescaped too; Windows paths are case-insensitive
                // A settings file is rewritten only when something in it changed.
                if (rewritten != text) File.WriteAllText(file, rewritten);
            }
        }
        static string Escaped(string path) => path.Replace("\\", "\\\\");
        try
		{
            // Oldest name first. Once one name's folder has moved, the current folder exists, so
            // Move returns false for the later names and their folders stay put.
            foreach (var oldName in OldNames)
            {
                var discussions = In(Environment.SpecialFolder.MyDocuments, oldName);
                var discussionsMoved = Move(discussions, Discussions);
                // The trailing separator stops the old path matching a sibling folder whose name
                // merely begins the same way.
                if (Move(In(Environment.SpecialFolder.ApplicationData, oldName), Data)) RewritePaths(discussions + Path.DirectorySeparatorChar, Discussions + Path.DirectorySeparatorChar);
                Move(In(Environment.SpecialFolder.LocalApplicationData, oldName), LocalData);
                // This runs after the settings rewrite, so the file renames find paths already
                // pointing into the new folder.
                if (discussionsMoved) RenameOldDiscussions();
            }
            return null;
        }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
            // Moves done before the failure stay done. Move skips existing destinations, so the
            // next start attempts only what is left.
            return "ZenrilioAI couldn't move its folders from their old names (Zenrilio, IxteVia): " + ex.Message + "\n\n" +
                   "Close the old Zenrilio if it's still open (and any of its Edge windows), then start ZenrilioAI again.";
        }
    }

	/// <summary>The folder names of the app's earlier builds, oldest first.</summary>
	public static readonly string[] OldNames = ["Zenrilio", "IxteVia"];

	internal static bool Move(string from, string to)
	{
		// A missing source is not an error. An existing destination is never merged into or
		// overwritten.
		if (!Directory.Exists(from) || Directory.Exists(to)) return false;
		Directory.Move(from, to);
		return true;
	}
}
