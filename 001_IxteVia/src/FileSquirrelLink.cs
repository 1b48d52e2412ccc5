using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IxteVia;

/// <summary>
/// Reads what FileSquirrel recorded during a quick-chat turn, so the transcript can
/// say which files the AI changed.
///
/// It is a best-effort extra: if FileSquirrel is not installed, or its database
/// cannot be read, QuaveRio carries on exactly as before.
///
/// QuaveRio reads the log read-only and joins on pid + time + chain.
/// </summary>
internal static class FileSquirrelLink
{
    public const string Site = "https://filesquirrelai.com/";

    /// <summary>Housekeeping inside a project: never a change the AI made.</summary>
    private static readonly string[] Skipped = [@"\.git\", @"\bin\", @"\obj\", @"\node_modules\", @"\.vs\"];

    private static string Exe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "FileSquirrel", "FileSquirrel.exe");

    private static string Log => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FileSquirrel", "FileSquirrel.db");

    public static bool Installed => File.Exists(Exe) && File.Exists(Log);

    /// <summary>What this process changed since <paramref name="sinceUtc"/>, or none.</summary>
    public static async Task<Turn?> TurnAsync(DateTime sinceUtc)
    {
        try
        {
            // A change made a moment ago may still be on its way into the log;
            // wait for it to land rather than reading before the rows arrive.
            await Task.Delay(TimeSpan.FromSeconds(4));
            // Reading the database is blocking I/O, so it runs off the caller's thread.
            return await Task.Run(() => Read(Log, Environment.ProcessId, sinceUtc));
        }
        catch (Exception)
        {
            // Any failure, including a missing or locked database, gives the same result as no
            // changes.
            return null;
        }
    }

    /// <param name="exists">
    /// Whether a recorded path still exists, asked at the moment the answer is wanted.
    /// A file created and then removed within the turn is not counted. The parameter
    /// is the test seam.
    /// </param>
    internal static Turn? Read(string log, int processId, DateTime sinceUtc,
        Func<string, bool>? exists = null)
    {
        // A path can be a folder as well as a file, so both are checked.
        exists ??= path => File.Exists(path) || Directory.Exists(path);
        if (!File.Exists(log)) return null;
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = log, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        };
        // Read-only and unpooled, so no connection keeps the watcher's file open after this
        // returns.
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            // FileSquirrel writes here whenever it notices a change, which is often.
            pragma.CommandText = "PRAGMA busy_timeout = 3000;";
            pragma.ExecuteNonQuery();
        }

        using var command = connection.CreateCommand();
        // Only rows whose process chain runs through this process, by its pid.
        command.CommandText = """
            SELECT FullPath, AgentSessionId, ChangeType FROM FileEvents
            WHERE DetectedUtc >= $since AND ProcessChain LIKE $chain AND ChangeType <> 'FileSquirrel' AND AgentSessionId IS NOT NULL
            ORDER BY Id;
            """;
        // The times are stored as ISO text; comparing text with text keeps the
        // stored value exact. A second of slack covers the turn's start.
        command.Parameters.AddWithValue("$since",
            sinceUtc.ToUniversalTime().AddSeconds(-1).ToString("o", CultureInfo.InvariantCulture));
        // Only rows whose process chain contains this process, by name and pid, match.
        command.Parameters.AddWithValue("$chain", $"% <- QuaveRio.exe({processId})%");

        var files = new Dictionary<string, (long Session, bool Created)>(StringComparer.OrdinalIgnoreCase);
        using (var rows = command.ExecuteReader())
            while (rows.Read())
            {
                var path = rows.GetString(0);
                // Rows come in Id order, so each path keeps its first event; a later event for the
                // same path, in any letter case, is ignored.
                if (Housekeeping(path) || files.ContainsKey(path)) continue;
                files[path] = (rows.GetInt64(1), rows.GetString(2) == "Created");
            }

        // Asked at the moment the tally is wanted, not when the watcher wrote the rows:
        // a created file that is gone now was made and removed within the turn.
        var kept = files.Where(f => !f.Value.Created || exists(f.Key)).ToList();
        // With nothing left after the filters, the result is null, the same as a failed read.
        if (kept.Count == 0) return null;
        // If a turn made changes under two sessions (two QuaveRio CLIs at once), the one
        // with the most files is the one the user asked.
        var session = kept.GroupBy(f => f.Value.Session).MaxBy(g => g.Count())!.Key;
        return new Turn(kept.Count, session);
    }

    /// <summary>
    /// A path ending in \.git is the folder itself, which the \.git\ pattern would miss.
    /// </summary>
    internal static bool Housekeeping(string path) =>
        path.EndsWith(@"\.git", StringComparison.OrdinalIgnoreCase) ||
        Skipped.Any(s => path.Contains(s, StringComparison.OrdinalIgnoreCase));

    public static void Open(long session)
    {
        try
        {
            // The executable path is fixed and the session id goes in as a separate argument; a
            // failed launch is silently dropped.
            Process.Start(new ProcessStartInfo(Exe)
            {
                ArgumentList = { "--session", session.ToString(CultureInfo.InvariantCulture) },
                UseShellExecute = false,
            });
        }
        catch (Exception)
        {
        }
    }

    public sealed record Turn(int Files, long Session);
}
