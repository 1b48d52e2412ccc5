/*
 * Runs each CLI connector against the programs in stubs/bin, which the static constructor puts
 * first on PATH. It also points each tool's config and home variables under one temporary folder.
 * Each per-connector test asks a question, resumes the returned or chosen session, expects
 * SessionLostException for an unknown session, and then runs AskFirstEdit. AskFirstEdit checks
 * that an edit needing approval is asked about once per call and leaves notes.txt untouched when
 * declined. The last test goes through Symposium instead. It signs each connector out with its own
 * command, expects an Error message asking for sign-in, then lets SignInAgain run the connector's
 * sign-in command and expects the real answer.
 */
namespace IxteVia.Tests;

/// <summary>Claude Code, Codex and Gemini through their own connectors and the stand-ins in stubs/bin, found on PATH as the program finds the real tools.
/// Apart from the program's window (the "Trial" collection), whose AIs are these stand-ins with the same login.</summary>
[Collection("Trial")]
public class CliStandInTests : IDisposable
{
    /// <summary>
    /// Static, so the static constructor's variables and every test share this one folder.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "cli-stand-ins-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The variables are process-wide and set once, before the first test of the class runs.
    /// </summary>
    static CliStandInTests()
    {
        Environment.SetEnvironmentVariable("PATH", Repository.Stubs("bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(Home, "claude"));
        Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(Home, "codex"));
        Environment.SetEnvironmentVariable("GEMINI_CLI_HOME", Home);
        Environment.SetEnvironmentVariable("GEMINI_API_KEY", "stand-in-key");
    }

    /// <summary>
    /// xUnit disposes each test's instance, so all of Home is removed after every test. Folder
    /// recreates it with CreateDirectory for the next one.
    /// </summary>
    public void Dispose() => Directory.Delete(Home, recursive: true);

    /// <summary>
    /// Gives each call a fresh folder whose notes.txt holds exactly "first line\n", the text
    /// AskFirstEdit compares against.
    /// </summary>
    static string Folder()
    {
        var folder = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "first line\n");
        return folder;
    }

    /// <summary>An Ask-first edit turn answered no, then yes: what was asked, and the file after each.</summary>
    static async Task AskFirstEdit(IAgentConnector connector, string folder, string? session)
    {
        var asked = new List<ApprovalRequest>();
        // Both approvers add to the same list, so the count carries across the declined and the
        // allowed call.
        Approver answer(bool yes) => (request, _) => { asked.Add(request); return Task.FromResult(yes); };
        const string edit = "You may change files inside the project folder.\nPlease add a line to notes.txt.";
        var notes = Path.Combine(folder, "notes.txt");

        // Continues the given session, resuming only when one is passed. Declining must leave one
        // "change files" request naming notes.txt and the file byte-for-byte unchanged.
        var declined = await connector.AskAsync(edit, folder, new AgentAccess(true, false, answer(false), Session: session, Resume: session != null), CancellationToken.None);
        Assert.Equal("change files", Assert.Single(asked).Action);
        Assert.Contains("notes.txt", asked[0].Detail);
        Assert.Equal("first line\n", File.ReadAllText(notes));
        Assert.Contains("left it as it was", declined.Text);

        // No session this time. The approved edit keeps the original line first and appends a line
        // quoting the request.
        var allowed = await connector.AskAsync(edit, folder, new AgentAccess(true, false, answer(true)), CancellationToken.None);
        Assert.Equal(2, asked.Count);
        Assert.StartsWith("first line\n", File.ReadAllText(notes));
        Assert.Contains("was asked: Please add a line to notes.txt.", File.ReadAllText(notes));
        Assert.Contains("I changed", allowed.Text);
    }

    [Fact]
    public async Task ClaudeStandInAnswersResumesAndAsksBeforeItsEdit()
    {
        var claude = new ClaudeCodeConnector();
        var folder = Folder();
        Assert.Null(claude.Problem);
        Assert.True(await claude.SignedInAsync(CancellationToken.None));

        // The reply's Session, not "keep", is what the second call resumes.
        var first = await claude.AskAsync("What is 6 * 7?", folder, new AgentAccess(false, false, Session: "keep"), CancellationToken.None);
        Assert.Contains("Claude (stand-in)", first.Text);
        Assert.Contains("6 * 7 is 42", first.Text);
        Assert.NotNull(first.Usage?.CostUsd);
        Assert.NotNull(first.Session);

        var again = await claude.AskAsync("And 2 + 2?", folder, new AgentAccess(false, false, Session: first.Session, Resume: true), CancellationToken.None);
        Assert.Equal(first.Session, again.Session);
        Assert.Contains("earlier you asked \"What is 6 * 7?\"", again.Text);
        // An unknown session must throw rather than quietly start a new conversation.
        await Assert.ThrowsAsync<SessionLostException>(() =>
            claude.AskAsync("Still there?", folder, new AgentAccess(false, false, Session: "gone", Resume: true), CancellationToken.None));

        await AskFirstEdit(claude, folder, first.Session);
    }

    [Fact]
    public async Task CodexStandInAnswersResumesAndAsksBeforeItsEdit()
    {
        var codex = new CodexConnector();
        var folder = Folder();
        Assert.Null(codex.Problem);

        var first = await codex.AskAsync("What is 6 * 7?", folder, new AgentAccess(false, false, Session: "keep"), CancellationToken.None);
        Assert.Contains("Codex (stand-in)", first.Text);
        Assert.Contains("6 * 7 is 42", first.Text);
        Assert.NotNull(first.Usage?.Output);
        Assert.NotNull(first.Session);

        var again = await codex.AskAsync("And 2 + 2?", folder, new AgentAccess(false, false, Session: first.Session, Resume: true), CancellationToken.None);
        Assert.Contains("2 + 2 is 4", again.Text);
        Assert.Contains("earlier you asked \"What is 6 * 7?\"", again.Text);
        await Assert.ThrowsAsync<SessionLostException>(() =>
            codex.AskAsync("Still there?", folder, new AgentAccess(false, false, Session: "gone", Resume: true), CancellationToken.None));

        await AskFirstEdit(codex, folder, first.Session);
    }

    [Fact]
    public async Task GeminiStandInAnswersResumesAndAsksBeforeItsEdit()
    {
        var gemini = new GeminiConnector();
        var folder = Folder();
        // This connector is given a caller-chosen GUID and resumes by it; its reply's Session is
        // not checked.
        var session = Guid.NewGuid().ToString();
        Assert.Null(gemini.Problem);

        var first = await gemini.AskAsync("What is 6 * 7?", folder, new AgentAccess(false, false, Session: session), CancellationToken.None);
        Assert.Contains("Gemini (stand-in)", first.Text);
        Assert.Contains("6 * 7 is 42", first.Text);
        Assert.NotNull(first.Usage?.Input);

        var again = await gemini.AskAsync("And 2 + 2?", folder, new AgentAccess(false, false, Session: session, Resume: true), CancellationToken.None);
        Assert.Contains("earlier you asked \"What is 6 * 7?\"", again.Text);
        await Assert.ThrowsAsync<SessionLostException>(() =>
            gemini.AskAsync("Still there?", folder, new AgentAccess(false, false, Session: "gone", Resume: true), CancellationToken.None));

        await AskFirstEdit(gemini, folder, session);
    }

    [Fact]
    public async Task ASignedOutStandInAsksForTheSignInAndAnswersOnceSignedInAgain()
    {
        var folder = Folder();
        // Only these two connectors are covered here, each paired with the arguments of its own
        // logout command.
        foreach (var (agent, logout) in new[] { (new Agent { Name = "Claude", Connector = new ClaudeCodeConnector() }, "auth logout"),
                                                (new Agent { Name = "Codex", Connector = new CodexConnector() }, "logout") })
        {
            // Non-null for both; its arguments are later split on single spaces.
            var (exe, login) = agent.Connector.SignInCommand!.Value;
            var signIn = false;
            // As the program does: the connector's sign-in command runs, unless the person cancels it.
            var room = new Symposium("Ann", [agent])
            {
                Folder = folder,
                SignInAgain = async (_, cancel) => signIn && (await CliRunner.RunAsync(exe, login.Split(' '), "", folder, cancel)).Code == 0,
            };
            // Starts signed out, which SignedInAsync confirms.
            await CliRunner.RunAsync(exe, logout.Split(' '), "", folder, CancellationToken.None);
            Assert.False(await agent.Connector.SignedInAsync(CancellationToken.None));

            // While signIn is false, SignInAgain returns false without running anything, so the
            // room reports the sign-in as an Error message.
            await room.SendAsync("What is 17 * 3?");
            Assert.Contains(agent.Name + " needs you to sign in again", room.Messages.Last().Text);
            Assert.Equal(MessageKind.Error, room.Messages.Last().Kind);

            // Now SignInAgain runs the sign-in command, which must exit 0. The same question then
            // gets an Agent answer containing 51, the result of 17 * 3.
            signIn = true;
            await room.SendAsync("What is 17 * 3?");
            Assert.Contains("51", room.Messages.Last().Text);
            Assert.Equal(MessageKind.Agent, room.Messages.Last().Kind);
            Assert.True(await agent.Connector.SignedInAsync(CancellationToken.None));
        }
    }
}
