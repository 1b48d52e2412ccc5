/*
 * Tests two rules behind MainForm's dialogs using real git in a fresh temp repository and a real
 * JSON file. Git.LoadAsync and Git.CommitAsync must limit a commit to the chosen changes under the
 * project folder and must notice later edits through a fingerprint. Reminders must keep adds,
 * updates and deletes across new instances that read the same file. Each test makes its own folder
 * through Scratch, so the two tests share no state.
 */
namespace IxteVia.Tests;

/// <summary>The core rules the dialogs MainForm opens rest on: the commit dialog's git, and the reminders' store.</summary>
public class DialogRulesTests
{
    /// <summary>
    /// Each call gives a new folder under the temp path, named with the first 8 of the 32 hex
    /// digits of a GUID in "N" form, so tests running side by side never share a folder.
    /// </summary>
    private static string Scratch()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixtevia-dialogs-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task CommitTakesOnlyTheTickedFilesInsideTheProjectFolder()
    {
        var repo = Scratch();
        // Runs git in the repo folder and fails the test unless the exit code is 0, so every setup
        // step below is checked as it runs.
        async Task Run(params string[] args) => Assert.Equal(0, (await CliRunner.RunAsync("git", args, "", repo, CancellationToken.None)).Code);
        await Run("init", "-q");
        // A local name, email and commit.gpgsign=false let the commit succeed on a machine with no
        // global git identity or with signing turned on.
        await Run("config", "user.name", "Ann");
        await Run("config", "user.email", "ann@example.invalid");
        await Run("config", "commit.gpgsign", "false");
        var project = Path.Combine(repo, "project");
        Directory.CreateDirectory(project);
        // The baseline puts two files inside project and one at the repo root, all committed with
        // content "1" so that later writes show as modifications.
        foreach (var name in new[] { "project/a.txt", "project/b.txt", "outside.txt" }) File.WriteAllText(Path.Combine(repo, name), "1");
        await Run("add", "-A");
        await Run("commit", "-q", "-m", "start");
        // Writing "2" modifies the three tracked files and adds the untracked project/new.txt.
        // outside.txt changes too, but it lies outside the project folder, so the list expected
        // below leaves it out.
        foreach (var name in new[] { "project/a.txt", "project/b.txt", "project/new.txt", "outside.txt" }) File.WriteAllText(Path.Combine(repo, name), "2");

        // The dialog lists only the project folder's changes, and the same state gives the same fingerprint.
        var state = await Git.LoadAsync("git", repo, project);
        Assert.Null(state.Problem);
        // The paths are sorted before the comparison, so the test does not depend on the order
        // LoadAsync returns them in. They are relative to the repo root and use forward slashes.
        Assert.Equal(new[] { "project/a.txt", "project/b.txt", "project/new.txt" }, state.Changes.Select(c => c.Path).OrderBy(p => p));
        Assert.Equal(state.Fingerprint, (await Git.LoadAsync("git", repo, project)).Fingerprint);

        // Every change except b.txt is committed. Success is a non-null hash with an empty error,
        // and afterwards only b.txt is still listed.
        var (hash, error) = await Git.CommitAsync("git", repo, project, state.Changes.Where(c => c.Path != "project/b.txt").ToList(), "Two of three");
        Assert.NotNull(hash);
        Assert.Equal("", error);
        var left = await Git.LoadAsync("git", repo, project);
        Assert.Equal("project/b.txt", Assert.Single(left.Changes).Path);

        // A file edited after the list was read changes the fingerprint, which is how the dialog sees it.
        File.WriteAllText(Path.Combine(project, "b.txt"), "3");
        Assert.NotEqual(left.Fingerprint, (await Git.LoadAsync("git", repo, project)).Fingerprint);

        // The change is built by hand for a path outside project. CommitAsync refuses it with a
        // null hash and an error text instead of committing it.
        var (none, refused) = await Git.CommitAsync("git", repo, project, [new GitChange("outside.txt", null, ' ', 'M')], "Outside");
        Assert.Null(none);
        Assert.Contains("outside the project folder", refused);
    }

    [Fact]
    public void RemindersAddedFinishedAndDeletedStayThatWayInTheirFile()
    {
        var file = Path.Combine(Scratch(), "reminders.json");
        var reminders = new Reminders(file);
        // The due time is a minute in the past, so both reminders are already due. Only Done or
        // Delete can keep them out of TakeDue at the end.
        var due = DateTime.Now.AddMinutes(-1);
        // The text is given with spaces around it and reads back trimmed. "once" reads back as a
        // null Repeat, while "daily" is kept as written.
        var call = reminders.Add(due, "  call Bo ", "you", "/project", "check1", "once");
        var bread = reminders.Add(due, "bread", "you", "/project", null, "daily");

        // A second instance on the same path proves that the adds reached the file, not just
        // memory.
        var reread = new Reminders(file);
        Assert.Equal(2, reread.All.Count);
        var read = reread.All.Single(r => r.Id == call.Id);
        Assert.Equal(("call Bo", "check1", (string?)null), (read.Text, read.CheckId, read.Repeat));
        Assert.Equal("daily", reread.All.Single(r => r.Id == bread.Id).Repeat);

        // Update is given a copy made with a record "with" expression. A third fresh instance then
        // checks that Done and the delete were both written.
        reread.Update(read with { Done = true });
        reread.Delete(bread.Id);
        var last = new Reminders(file);
        Assert.True(Assert.Single(last.All).Done);
        // A finished reminder never comes due again.
        Assert.Empty(last.TakeDue(DateTime.Now));
    }
}
