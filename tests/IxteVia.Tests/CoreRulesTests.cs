using System.Runtime.CompilerServices;
using IxteVia.Analysis;

namespace IxteVia.Tests;

/// <summary>Keeps every test off the real profile: under Mono, AppInfo.Data and LocalData follow
/// XDG_CONFIG_HOME and XDG_DATA_HOME, which are read on every call.</summary>
internal static class ScratchProfile
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "ixtevia-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N")[..8])).FullName;
}

/// <summary>The repository's own files, found from the test assembly, which lies below IxteVia.sln.</summary>
internal static class Repository
{
    public static readonly string Root = Find();

    static string Find()
    {
        var dir = Path.GetDirectoryName(typeof(Repository).Assembly.Location);
        while (!File.Exists(Path.Combine(dir!, "IxteVia.sln"))) dir = Path.GetDirectoryName(dir);
        return dir!;
    }

    /// <summary>A path under stubs/.</summary>
    public static string Stubs(params string[] parts) => Path.Combine([Root, "stubs", .. parts]);
}

public class ContentTests
{
    [Fact]
    public void BuiltInContentGivesTheGeminiModelsAndWordingAndABrokenOverrideIsLeftOut()
    {
        var c = Content.Current;
        Assert.Equal(["pro", "flash", "flash-lite"], c.GeminiModels.Select(m => m.Id));
        Assert.Equal("flash", c.GeminiDefault);
        Assert.Equal("Flash-Lite", c.GeminiName("flash-lite"));
        Assert.Equal("haiku", c.ClaudeQuick);
        Assert.Equal("Cancel", c.CancelButton);
        Assert.Equal("Check and save", c.CheckAndSaveButton);
        Assert.NotEmpty(c.GeminiKeyAddTitle);
        Assert.NotEmpty(c.AboutCards);

        // A user's content.json that doesn't parse never stops loading: the built-in content stays.
        Assert.StartsWith(Path.GetTempPath(), AppInfo.Data);
        Directory.CreateDirectory(AppInfo.Data);
        File.WriteAllText(Content.OverrideFile, "{ \"words\": ");
        try
        {
            Content.Reload();
            Assert.Equal("built in", Content.Current.Source);
            Assert.StartsWith("Your content.json was left out", Content.Current.OverrideProblem);
            Assert.Equal("Cancel", Content.Current.CancelButton);

            // Nor does one that holds only null.
            File.WriteAllText(Content.OverrideFile, "null");
            Content.Reload();
            Assert.StartsWith("Your content.json was left out", Content.Current.OverrideProblem);
        }
        finally
        {
            File.Delete(Content.OverrideFile);
            Content.Reload();
        }
    }
}

public class ReplyParsingTests
{
    static readonly DateTime At = new(2026, 1, 5, 10, 0, 0);
    static readonly IReadOnlyList<ChatMessage> Talk =
    [
        new(At, "Ann", "Let's use Postgres.", MessageKind.User),
        new(At, "Claude", "I'd suggest SQLite.", MessageKind.Agent),
        new(At, "ZenrilioAI", "Claude changed 1 file this turn: a.cs.", MessageKind.System),
    ];

    [Fact]
    public void MentionsFindStandaloneAddressesInOrderEachOnce()
    {
        var names = new[] { "amy", "Bob", "alice", "carol" };
        Assert.Equal(["Bob", "amy", "all"],
            Mentions.Find("@bob hi @Amy, (@all) @alice2 mail@carol @bob again", names));
    }

    [Fact]
    public void AnalysisVerdictReadsTheFirstObjectAndKeepsValuesInRange()
    {
        var v = AnalysisVerdict.Parse("""
            ```json
            {"consensus":"Use {braces} freely","confidence_percent":150,
             "consensus_points":[{"point":"P","kind":" Shared ","providers":[{"provider":"A","stance":"maybe"},{"stance":"agrees"},"B"]},
                                 {"point":"","kind":"shared"},{"point":"Q","kind":"odd"},"R"],
             "unique_insights":[{"provider":"A","insight":""},"A noticed it"]}
            {"consensus":"second"}
            ```
            """);
        Assert.Equal("Use {braces} freely", v.Consensus);
        Assert.Equal(100, v.Score);
        Assert.Equal(["shared", "partial"], v.Points.Select(p => p.Kind));
        Assert.Equal("silent", Assert.Single(v.Points[0].Stances).Stance);
        Assert.Empty(v.UniqueInsights);

        var cut = Assert.Throws<FormatException>(() => AnalysisVerdict.Parse("Here: {\"consensus\":\"half"));
        Assert.Contains("never closed", cut.Message);
    }

    [Fact]
    public void RefereeBoardKeepsOnlyCitableRefsAndRealRecommendations()
    {
        var board = Referee.Parse("""
            Sure: {"on_the_table":" Pick a database ",
              "positions":[{"who":"Claude","text":"SQLite","refs":[1,2,7,1,0]},{"who":"","text":"nobody"}],
              "agreed":[{"text":"Keep it small","refs":[0]}],
              "waiting":[{"question":"Which?","options":["a"," ","b","c","d","e"],"recommended":4}]} thanks
            """, "Ref", Talk)!;
        Assert.Equal("Pick a database", board.OnTheTable);
        Assert.Equal([1, 0], Assert.Single(board.Positions).Refs);
        var waiting = Assert.Single(board.Waiting);
        Assert.Equal(["a", "b", "c", "d"], waiting.Options);
        Assert.Equal(-1, waiting.Recommended);
        Assert.Equal(Talk.Count, board.UpTo);

        Assert.Null(Referee.Parse("{\"agreed\":[{\"text\":\"x\"}]}", "Ref", Talk));
    }

    [Fact]
    public void DecisionRecordDemotesADecisionThePersonNeverMade()
    {
        var draft = DecisionRecord.Parse("""
            {"title":"Database","decided":[{"text":"Use Postgres","refs":[0]},{"text":"Use SQLite","refs":[1]}],
             "agreed":[{"text":"Back up daily","refs":[2,9]}]}
            """, "ann", Talk)!;
        Assert.Equal("Use Postgres", Assert.Single(draft.Decided).Text);
        Assert.Equal(["Use SQLite", "Back up daily"], draft.Agreed.Select(l => l.Text));
        Assert.Empty(draft.Agreed[1].Refs);
    }

    [Fact]
    public void ReviewMatchesTrailingPathsAndAnUnmentionedFileIsAConcern()
    {
        var files = new[] { new FileChange("src\\a.cs", "changed", ""), new FileChange("src/b.cs", "added", ""), new FileChange("docs/c.md", "changed", "") };
        var review = Reviews.Parse("""
            ```
            {"files":[{"file":"repo/src/a.cs","verdict":"ok"},{"file":"b.cs","verdict":"CONCERN","note":"no test"}],"summary":"mostly fine"}
            ```
            """, "Codex", files)!;
        Assert.Equal([true, false, false], review.Files.Select(f => f.Ok));
        Assert.Equal(["", "no test", "not reviewed"], review.Files.Select(f => f.Note));
        Assert.Equal("src\\a.cs", review.Files[0].File);
        Assert.Equal("mostly fine", review.Summary);
        Assert.Null(Reviews.Parse("no review today", "Codex", files));
    }

    [Fact]
    public void StepsResentKeepTheirTicksAndBrokenBlocksAreIgnored()
    {
        const string first = "Do this:\n```steps\n{\"list\":\"Setup\",\"steps\":[{\"do\":\"Open the settings page now\"},\"Paste the key\"]}\n```";
        const string again = "Again:\n```steps\n{\"list\":\"setup\",\"for\":\"Bo\",\"steps\":[{\"do\":\"Open the settings page\"},{\"do\":\"Paste the key\",\"copy\":\"abc\"}]}\n```\n```steps\n{broken\n```";
        var messages = new List<ChatMessage>
        {
            new(At, "Ann", "How?", MessageKind.User),
            new(At, "Claude", first, MessageKind.Agent),
            new(At.AddMinutes(1), "Claude", again, MessageKind.Agent),
        };
        var state = new StepState();
        state.Done.Add(Steps.Key("Setup", "Open the settings page now"));

        var list = Assert.Single(Steps.From(messages, state, "Ann"));
        Assert.Equal(2, list.Source);
        Assert.Equal("Bo", list.For);
        Assert.Equal([true, false], list.Steps.Select(s => s.Done));
        Assert.Equal("abc", list.Steps[1].Copy);
    }

    [Fact]
    public void RemindersAndContextProposalsAreReadFromTheirBlocks()
    {
        var found = Reminders.Find("""
            ok
            ```reminder
            when: 2026-07-01
            what: buy bread
            ```
            ```reminder

            due: 2026-07-02 00:00
            ```
            ```reminder
            next tuesday
            call Bo
            ```
            """).ToList();
        Assert.Equal(new (DateTime?, string)[]
        {
            (new DateTime(2026, 7, 1, 9, 0, 0), "buy bread"),
            (new DateTime(2026, 7, 2), "due: 2026-07-02 00:00"),
            (null, "call Bo"),
        }, found);

        Assert.Equal(["Use tabs.", "Tests run\nunder Mono."], StandingContext.FindProposals(
            "```context-update\n Use tabs. \n```\ntext\n```context-update\n\n```\n```context-update\nTests run\nunder Mono.\n```"));
    }
}

public class StoreTests
{
    [Fact]
    public void RemindersFireOnceOrMoveToTheirNextSlotAndSurviveAReload()
    {
        var file = Path.Combine(ScratchProfile.NewFolder(), "reminders.json");
        var store = new Reminders(file);
        var now = new DateTime(2026, 3, 5, 12, 0, 0); // a Thursday
        var once = store.Add(now.AddHours(-1), " stretch ", "Claude", "/p", repeat: "once");
        var daily = store.Add(new DateTime(2026, 3, 2, 9, 0, 0), "stand-up", "Ann", "/p", repeat: "daily");

        Assert.Equal([daily.Id, once.Id], store.TakeDue(now).Select(r => r.Id));
        var back = new Reminders(file).All.ToDictionary(r => r.Id);
        Assert.True(back[once.Id].Shown);
        Assert.Null(back[once.Id].Repeat);
        Assert.Equal("stretch", back[once.Id].Text);
        Assert.Equal(new DateTime(2026, 3, 6, 9, 0, 0), back[daily.Id].Due);
        Assert.False(back[daily.Id].Shown);

        // A file cut short is set aside, not overwritten by the next reminder.
        File.WriteAllText(file, "[{\"Id\":");
        new Reminders(file).Add(now, "later", "Ann", "/p", repeat: "once");
        Assert.Equal("[{\"Id\":", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "reminders.json.unreadable-*"))));
    }

    [Fact]
    public void ChecksKeepSitesAsHostsAndSurviveAReload()
    {
        var file = Path.Combine(ScratchProfile.NewFolder(), "checks.json");
        var saved = new Checks(file).Save(new Checks.Check("", "Prices", "Any change?",
            ["https://Shop.Example.com/list?x=1", "shop.example.com", "  "], Commands: [" npm test ", "npm test", ""]));

        var back = Assert.Single(new Checks(file).All);
        Assert.Equal(8, back.Id.Length);
        Assert.Equal(saved.Id, back.Id);
        Assert.Equal(["shop.example.com"], back.Sites);
        Assert.Equal(["npm test"], back.AllowedCommands);

        // A file cut short is set aside, not overwritten by the next check saved.
        File.WriteAllText(file, "[{\"Id\":");
        new Checks(file).Save(new Checks.Check("", "Later", "Any news?", []));
        Assert.Equal("[{\"Id\":", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "checks.json.unreadable-*"))));
    }

    [Fact]
    public void ContextProposalsWaitAcrossALoadAndAnUnreadableListIsMovedAside()
    {
        var store = ScratchProfile.NewFolder();
        var project = ScratchProfile.NewFolder();
        var first = StandingContext.Load(store, project).Propose("Claude", "Use tabs.");
        Assert.Equal([first.Id], StandingContext.Load(store, project).Pending.Select(p => p.Id));

        var sidecar = Assert.Single(Directory.GetFiles(store, "*.pending.json"));
        File.WriteAllText(sidecar, "[{\"Id\":");
        StandingContext.Load(store, project).Propose("Codex", "Tests run under Mono.");
        Assert.Equal("[{\"Id\":", File.ReadAllText(Assert.Single(Directory.GetFiles(store, "*.pending.json.unreadable-*"))));
    }

    [Fact]
    public void RoomsRoundTripKeepsIdsFreshAndAnUnreadableCopyIsMovedAside()
    {
        var folder = ScratchProfile.NewFolder();
        var file = RoomStore.FileFor(folder, "Discussion a/b");
        var rooms = new Rooms("Ann");
        rooms.Separate(["Claude", "Codex"]);
        rooms.Close("r1");
        RoomStore.Save(file, rooms.Save());

        var again = new Rooms("Ann");
        again.Restore(RoomStore.Load(file));
        Assert.Equal(["r1", "r2"], again.All(["Claude", "Codex"]).Skip(1).Select(r => r.Id));
        Assert.Equal(["Claude"], again.MainRoom(["Claude", "Codex"]).Ais);
        Assert.Equal("r3", again.Breakout(["Claude"]).Id);

        File.WriteAllText(file, "{ not json");
        Assert.Null(RoomStore.Load(file));
        Assert.False(File.Exists(file));
        Assert.Single(Directory.GetFiles(folder, "*.unreadable-*"));
    }
}

public class GitTests
{
    /// <summary>Git.Exe looks for git.exe, as on Windows; here a link of that name to git is put first on PATH.</summary>
    static readonly Lazy<string> GitExe = new(() =>
    {
        var bin = ScratchProfile.NewFolder();
        var git = Path.Combine(bin, "git.exe");
        Run("ln", bin, "-s", "/usr/bin/git", git);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return git;
    });

    static string Run(string exe, string folder, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = System.Diagnostics.Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{exe} {string.Join(" ", args)}: {output}");
        return output;
    }

    static string NewRepo(params string[] committed)
    {
        var repo = ScratchProfile.NewFolder();
        Run("git", repo, "init", "-q");
        Run("git", repo, "config", "user.name", "Test");
        Run("git", repo, "config", "user.email", "test@example.invalid");
        Run("git", repo, "config", "commit.gpgsign", "false");
        foreach (var f in committed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repo, f))!);
            File.WriteAllText(Path.Combine(repo, f), "committed " + f + "\n");
        }
        Run("git", repo, "add", "-A");
        Run("git", repo, "commit", "-q", "-m", "start");
        return repo;
    }

    [Fact]
    public async Task UndoPutsBackChangedFilesAndRecyclesCreatedOnes()
    {
        Assert.NotNull(GitExe.Value);
        var repo = NewRepo("a.txt", "b.txt");
        File.WriteAllText(Path.Combine(repo, "b.txt"), "-- dirty before the turn\n");

        var before = await TurnChanges.BeforeAsync(repo);
        Assert.NotNull(before);
        File.WriteAllText(Path.Combine(repo, "a.txt"), "turn edit\n");
        File.WriteAllText(Path.Combine(repo, "b.txt"), "turn edit\n");
        File.WriteAllText(Path.Combine(repo, "c.txt"), "new\n");
        var changes = await TurnChanges.AfterAsync(before!);

        Assert.Equal([("a.txt", "changed"), ("b.txt", "changed"), ("c.txt", "added")], changes.Select(c => (c.Path, c.Kind)));
        Assert.Contains("+turn edit", changes[1].Diff);
        Assert.Contains("\n--- dirty before the turn\n", changes[1].Diff);
        var recycled = new List<string>();
        var outcome = await before!.Record.UndoAsync(recycled.Add);

        Assert.Equal(["a.txt", "b.txt"], outcome.Restored);
        Assert.Empty(outcome.Failed);
        Assert.Equal([Path.Combine(repo, "c.txt")], recycled);
        Assert.Equal("committed a.txt\n", File.ReadAllText(Path.Combine(repo, "a.txt")));
        Assert.Equal("-- dirty before the turn\n", File.ReadAllText(Path.Combine(repo, "b.txt")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => before.Record.UndoAsync(recycled.Add));
    }

    [Fact]
    public async Task StatusKeepsToTheFolderAndNamesWhatACommitWouldRun()
    {
        var repo = NewRepo("proj/a.txt", "proj/x.txt", "out.txt");
        var folder = Path.Combine(repo, "proj");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "edited\n");
        File.WriteAllText(Path.Combine(folder, "new.txt"), "new\n");
        File.WriteAllText(Path.Combine(repo, "out.txt"), "edited\n");
        Run("git", repo, "mv", "proj/x.txt", "y.txt");
        File.WriteAllText(Path.Combine(repo, ".git", "hooks", "pre-commit"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(repo, ".gitattributes"), "*.txt filter=tidy\n");
        Run("git", repo, "config", "filter.tidy.clean", "cat");

        var state = await Git.LoadAsync("git", repo, folder);

        Assert.Null(state.Problem);
        Assert.Equal([("proj/a.txt", "M"), ("proj/new.txt", "?")],
            state.Changes.OrderBy(c => c.Path).Select(c => (c.Path, c.Untracked ? "?" : c.Worktree.ToString())));
        Assert.Equal(["proj/x.txt → y.txt"], state.Crossing);
        Assert.Equal(["hook: " + Path.Combine(repo, ".git", "hooks", "pre-commit")], state.Runs);
        Assert.Contains(state.Filters, f => f.Name == "tidy");
        Assert.Equal("tidy", state.FilterOf!["proj/a.txt"]);
        Assert.Equal("Test", state.Name);
    }
}

public class CliRunnerTests
{
    [Fact]
    public void InsideKeepsToTheFolderAsItsFileSystemNamesIt()
    {
        var work = Path.Combine(ScratchProfile.NewFolder(), "work");
        Assert.True(CliRunner.Inside("src/a.cs", work));
        Assert.False(CliRunner.Inside("../work2/a.cs", work));
        // Here names keep their case: "Work" beside "work" is another folder.
        Assert.False(CliRunner.Inside(Path.Combine(Path.GetDirectoryName(work)!, "Work", "a.cs"), work));
    }

    [Fact]
    public async Task APromptReachesTheToolInUtf8WhateverTheLocale()
    {
        // Mono takes the console's encoding from the locale: without one, it is ASCII.
        var was = Console.InputEncoding;
        Console.InputEncoding = System.Text.Encoding.ASCII;
        try
        {
            var (code, output, _) = await CliRunner.RunAsync("cat", [], "Café → 5 — ok", Path.GetTempPath(), CancellationToken.None);
            Assert.Equal((0, "Café → 5 — ok"), (code, output));
        }
        finally { Console.InputEncoding = was; }
    }
}
