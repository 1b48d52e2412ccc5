/*
 * Tests how FileSquirrelLink reads an SQLite event log and launches the FileSquirrel program. The
 * first test checks that with no program installed, Installed is false and TurnAsync gives null.
 * The second builds a database from the schema.sql in Repository.Stubs("filesquirrel"), writes
 * events tagged with this process's id and with another id, and checks that Read picks this
 * process's session. It then copies the stubs' FileSquirrel.exe into the current folder, calls
 * Open, and reads the asked.log that program writes.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IxteVia.Tests;

/// <summary>FileSquirrelLink against the stand-in in stubs/filesquirrel: its schema, with the rows FileSquirrel would write.</summary>
public class FileSquirrelTests : IDisposable
{
    static readonly string Stubs = Repository.Stubs("filesquirrel");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string _temp = Path.Combine(Path.GetTempPath(), "filesquirrel-" + Guid.NewGuid().ToString("N"));

    public FileSquirrelTests() => Directory.CreateDirectory(_temp);

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task WithoutFileSquirrel_TheTipIsShownAndNoTurnIsFound()
    {
        Assert.False(FileSquirrelLink.Installed);
        Assert.Null(await FileSquirrelLink.TurnAsync(DateTime.UtcNow));
    }

    [Fact]
    public async Task EventsOfThisProcess_GiveTheTurnsSession_WhichOpensInFileSquirrel()
    {
        var log = Path.Combine(_temp, "FileSquirrel.db");
        int pid = Process.GetCurrentProcess().Id;
        // This is taken before any row is written, so every inserted DetectedUtc falls at or after
        // it.
        var since = DateTime.UtcNow;
        // With Pooling off, the connection really closes at the end of the using block, which
        // frees the file for Read and for the folder delete.
        using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = log, Pooling = false }.ToString()))
        {
            db.Open();
            using (var schema = db.CreateCommand())
            {
                schema.CommandText = File.ReadAllText(Path.Combine(Stubs, "schema.sql"));
                schema.ExecuteNonQuery();
            }
            // Inserts one FileEvents row stamped with the current UTC time in round-trip "o"
            // format. The ProcessChain names the process "by" in the middle of the chain, and the
            // test expects Read to match rows on that id.
            void Event(string path, string change, int by, long session)
            {
                using var insert = db.CreateCommand();
                insert.CommandText = "INSERT INTO FileEvents (FullPath, ChangeType, DetectedUtc, ProcessChain, AgentSessionId) VALUES ($path, $change, $at, $chain, $session);";
                insert.Parameters.AddWithValue("$path", path);
                insert.Parameters.AddWithValue("$change", change);
                insert.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$chain", $"node.exe(4242) <- QuaveRio.exe({by}) <- explorer.exe(7)");
                insert.Parameters.AddWithValue("$session", session);
                insert.ExecuteNonQuery();
            }
            Event(@"C:\project\notes.txt", "Changed", pid, 7);
            Event(@"C:\project\plan.md", "Created", pid, 7);
            // Another QuaveRio's turn, with more files: taken, its session would win.
            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" }) Event(@"C:\other\" + name, "Changed", pid + 1, 9);
        }

        // Passing exists as always true counts every logged path, whatever the disk holds. Turn(2,
        // 7) means the two files of session 7; the three rows of pid + 1 in session 9 do not
        // count.
        var turn = FileSquirrelLink.Read(log, pid, since, exists: _ => true);
        Assert.Equal(new FileSquirrelLink.Turn(2, 7), turn);

        // Program Files is empty under Mono, so FileSquirrel's program is FileSquirrel/FileSquirrel.exe in the
        // current folder: the stand-in is put there for the while.
        var folder = Path.GetFullPath("FileSquirrel");
        Directory.CreateDirectory(folder);
        try
        {
            // overwrite: true keeps a copy left in the folder from an earlier run from failing the
            // test.
            File.Copy(Path.Combine(Stubs, "FileSquirrel.exe"), Path.Combine(folder, "FileSquirrel.exe"), overwrite: true);
            FileSquirrelLink.Open(turn!.Session);
            var asked = Path.Combine(folder, "asked.log");
            string Asked() => File.Exists(asked) ? File.ReadAllText(asked) : "";
            // The launched program writes asked.log on its own schedule. The loop checks every 100
            // ms, up to 100 times (about 10 seconds), until the text ends with a newline, which
            // means the line is complete.
            for (int i = 0; i < 100 && !Asked().EndsWith("\n"); i++) await Task.Delay(100);
            Assert.Equal("--session 7\n", Asked());
        }
        finally { Directory.Delete(folder, recursive: true); }
    }
}
