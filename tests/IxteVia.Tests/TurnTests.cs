/*
 * Runs turns of a two-agent discussion against scripted connectors. Each connector answers from
 * the prompt it receives, so the assertions show what every agent was shown. They cover speaking
 * order, replies addressed with "@", the hand-off limit, fenced blocks in replies, recovery from a
 * lost session, and Stop. Room builds the discussion. When it is given a temp folder, it also
 * wires up file-backed context, reminders, sessions and transcript.
 */
using System.Text.RegularExpressions;

namespace IxteVia.Tests;

public class TurnTests
{
    /// <summary>An AI played by the test: it answers from the prompt it is sent.</summary>
    private sealed class StandIn(Func<string, AgentAccess, CancellationToken, Task<string>> answer) : IAgentConnector
    {
        public readonly List<(string Prompt, AgentAccess Access)> Asked = [];

        public async Task<AgentReply> AskAsync(string prompt, string? folder, AgentAccess access, CancellationToken cancel)
        {
            Asked.Add((prompt, access));
            // Session ids follow the call count, so the third call yields "s3" and tests can tell
            // which call opened a session.
            return new AgentReply(await answer(prompt, access, cancel), [], "s" + Asked.Count);
        }

        public string? Problem => null;
        public bool CanEdit => false;
        public bool KeepsSessions => true;
        public string? NoToolsGap => null;
        public bool HasTools => true;
        public bool UsesBrowser => false;
        public bool UsesHelpers => false;
        public (string Program, string Arguments)? SignInCommand => null;
        public Task<bool?> SignedInAsync(CancellationToken cancel) => Task.FromResult<bool?>(null);
    }

    /// <summary>
    /// Wraps a reply that depends only on the prompt, ignoring access and cancellation.
    /// </summary>
    private static StandIn Says(Func<string, string> reply) => new((prompt, _, _) => Task.FromResult(reply(prompt)));

    /// <summary>The last thing said in the transcript a prompt carries.</summary>
    private static string Heard(string prompt) => Regex.Matches(prompt, @"^\[\d\d:\d\d\] (.+)$", RegexOptions.Multiline).Cast<Match>().Last().Groups[1].Value;

    /// <summary>
    /// Without a temp folder, context, reminders, sessions and the discussion file stay null. That
    /// suits turns that need no persistence.
    /// </summary>
    private static Symposium Room(StandIn a, StandIn b, string? temp = null) =>
        new("Ann", [new Agent { Name = "Alpha", Connector = a }, new Agent { Name = "Beta", Connector = b }])
        {
            Folder = temp ?? Path.GetTempPath(),
            ContextStore = temp == null ? null : Path.Combine(temp, "context"),
            Reminders = temp == null ? null : new Reminders(Path.Combine(temp, "reminders.json")),
            Sessions = temp == null ? null : new ClaudeSessions(Path.Combine(temp, "sessions.json")),
            Discussion = temp == null ? null : Path.Combine(temp, "talk.md"),
        };

    /// <summary>
    /// A fresh folder per test keeps the saved files of different tests apart.
    /// </summary>
    private static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "turn-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task BothAnswerInOrderAndTheTranscriptHoldsIt()
    {
        // Each agent echoes the last line it heard. The expected texts therefore prove that Beta's
        // prompt already held Alpha's reply.
        var a = Says(p => "Alpha heard " + Heard(p));
        var b = Says(p => "Beta heard " + Heard(p));
        var s = Room(a, b);

        await s.SendAsync("What's next?");

        Assert.Equal(["Ann: What's next?", "Alpha: Alpha heard Ann: What's next?", "Beta: Beta heard Alpha: Alpha heard Ann: What's next?"],
            s.Messages.Select(m => $"{m.Speaker}: {m.Text}"));
        Assert.Equal([MessageKind.User, MessageKind.Agent, MessageKind.Agent], s.Messages.Select(m => m.Kind));
        Assert.False(s.Busy);
    }

    [Fact]
    public async Task OnlyTheAddressedAnswerAndHandOffsStopAtTheLimit()
    {
        var a = Says(_ => "@Beta, yours.");
        var b = Says(p => Heard(p).EndsWith("yours.") ? "Over to @Alpha." : "+1 to @Alpha, nothing to add.");
        var s = Room(a, b);

        await s.SendAsync("@Beta what do you think?");
        Assert.Empty(a.Asked);
        Assert.Single(b.Asked);

        s.HandOffLimit = 2;
        await s.SendAsync("@Alpha start");
        // Skips the messages left by the first send. With a limit of 2, the run is Alpha → Beta →
        // Alpha. Alpha's second "@Beta" then goes unanswered, and a notice ends the turn.
        var turn = s.Messages.Skip(3).ToList();
        Assert.Equal(["Alpha", "Beta", "Alpha"], turn.Where(m => m.Kind == MessageKind.Agent).Select(m => m.Speaker));
        Assert.Contains("Beta didn't answer Alpha", turn[^1].Text);
    }

    [Fact]
    public async Task StepsRemindersAndContextInAReplyArePickedUp()
    {
        var temp = Temp();
        // One reply carries three fenced blocks: a step list in JSON, a reminder with its due time
        // and text, and a context update.
        var a = Says(_ => "Here you go.\n```steps\n{\"list\":\"Publish\",\"steps\":[{\"do\":\"Open the site\",\"copy\":\"\"}]}\n```\n" +
                          "```reminder\n2030-07-01 09:30\nRenew the domain\n```\n```context-update\n- The site runs on Hugo.\n```");
        var s = Room(a, Says(_ => "Nothing to add."), temp);
        var proposed = new List<ContextProposal>();
        s.ContextProposed += proposed.Add;

        await s.SendAsync("@Alpha how do I publish?");

        Assert.Equal("Publish", Assert.Single(s.StepLists).Title);
        var reminder = Assert.Single(s.Reminders!.All);
        // The reminder is credited to the agent whose reply held it.
        Assert.Equal((new DateTime(2030, 7, 1, 9, 30, 0), "Renew the domain", "Alpha"), (reminder.Due, reminder.Text, reminder.SetBy));
        Assert.Equal("- The site runs on Hugo.", Assert.Single(proposed).Text);
        // The context update is only proposed and waits as pending. It is not applied.
        Assert.Single(s.Context!.Pending);
    }

    [Fact]
    public async Task ALostSessionStartsAfresh()
    {
        var temp = Temp();
        var lost = false;
        // Fails only the first resumed call. Call 1 opens "s1". Call 2 resumes "s1" and throws.
        // Call 3 starts fresh with the transcript, and its "s3" is what gets saved.
        var a = new StandIn((prompt, access, _) =>
        {
            if (access.Resume && !lost)
            {
                lost = true;
                throw new SessionLostException("Alpha's session for this discussion couldn't be found.");
            }
            return Task.FromResult("Alpha heard " + Heard(prompt));
        });
        var s = Room(a, Says(_ => "ok"), temp);

        await s.SendAsync("@Alpha one");
        await s.SendAsync("@Alpha two");

        Assert.Equal(3, a.Asked.Count);
        Assert.True(a.Asked[1].Access is { Resume: true, Session: "s1" });
        Assert.True(a.Asked[2].Access is { Resume: false, Session: not null and not "s1" });
        Assert.Contains("The discussion so far:", a.Asked[2].Prompt);
        Assert.Contains("] Ann: @Alpha one", a.Asked[2].Prompt);
        // The notice about the lost session is the last transcript line, so Alpha's echo shows it
        // was in the fresh prompt.
        Assert.Equal("Alpha heard ZenrilioAI: Alpha's session for this discussion couldn't be found. Alpha starts afresh, with the discussion so far.",
            s.Messages[^1].Text);
        Assert.Equal("s3", s.Sessions!.Find(s.Discussion!, "Alpha", s.Folder)!.Id);
    }

    [Fact]
    public async Task StopEndsTheTurn()
    {
        // Signals that Alpha is mid-call, so Stop lands while a reply is pending.
        var asked = new TaskCompletionSource<bool>();
        var a = new StandIn(async (_, _, cancel) =>
        {
            asked.TrySetResult(true);
            // Never completes unless the turn's cancellation fires.
            await Task.Delay(Timeout.Infinite, cancel);
            return "never";
        });
        var b = Says(_ => "Beta here");
        var s = Room(a, b);

        var turn = s.SendAsync("Both of you?");
        await asked.Task;
        s.Stop();
        await turn;

        // Stopping during Alpha's call ends the whole turn, so Beta is never asked.
        Assert.Empty(b.Asked);
        Assert.DoesNotContain(s.Messages, m => m.Kind == MessageKind.Agent);
        Assert.Equal("Stopped: Alpha and Beta didn't answer.", s.Messages[^1].Text);
        Assert.False(s.Busy);
    }
}
