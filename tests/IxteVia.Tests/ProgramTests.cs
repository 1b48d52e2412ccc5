using System.Reflection;
using Microsoft.Web.WebView2.WinForms;

namespace IxteVia.Tests;

/// <summary>The program's own main window, under Xvfb (the README's test command), with the stand-ins in stubs/bin.</summary>
[Collection("Trial")]
public class ProgramTests
{
    static ProgramTests()
    {
        Environment.SetEnvironmentVariable("PATH", Repository.Stubs("bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("GEMINI_API_KEY", "stand-in-key");
    }

    /// <summary>Mono's WinForms keeps to one UI thread: every window of these tests is made on it, as Main does.</summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Ui = StartUi();

    static System.Collections.Concurrent.BlockingCollection<Action> StartUi()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Runs <paramref name="test"/> with a new main window on the UI thread, on a fresh trial: its record
    /// in the settings is emptied, and the registry's copy (Mono keeps one per user) is set aside and put back after.</summary>
    static void WithWindow(Action<MainForm> test)
    {
        var kept = TrialRecord.Keep(null);
        var settings = Settings.Load();
        settings.TrialDiscussions.Clear();
        settings.Save();
        try { OnUi(test); }
        finally { TrialRecord.Keep(kept); }
    }

    static void OnUi(Action<MainForm> test)
    {
        Exception? failed = null;
        using var done = new ManualResetEventSlim();
        Ui.Add(() =>
        {
            try
            {
                using var form = new MainForm();
                form.Show();
                Pump(() => Field<RailBar>(form, "_rail").Controls.OfType<WebView2>().Any(w => w.CoreWebView2 is not null));
                try { test(form); }
                // The discussion is saved as it goes, in the person's own folder: the test's is taken away, and with it
                // the AIs' sessions, which a later window's discussion of the same name would otherwise carry on.
                finally
                {
                    File.Delete(Field<string>(form, "_transcriptFile"));
                    var symposium = Field<Symposium>(form, "_symposium");
                    foreach (var agent in symposium.Agents) symposium.Sessions?.ForgetAgent(agent.Name);
                }
            }
            catch (Exception e) { failed = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failed is not null) throw new Exception("The window failed: " + failed.Message, failed);
    }

    /// <summary>Lets the window work until <paramref name="done"/>, for a minute at most.</summary>
    static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    static CoreWebView2Of Page(Control bar) => new(bar.Controls.OfType<WebView2>().Single().CoreWebView2);

    sealed record CoreWebView2Of(Microsoft.Web.WebView2.Core.CoreWebView2 Core)
    {
        public void Post(string message) => Core.PostWebMessageFromPage(message);
    }

    [Fact]
    public void TheMainWindowHasItsHeaderRailAndSettingsPage() => WithWindow(form =>
    {
        Assert.True(Field<HeaderBar>(form, "_header").Visible);
        var rail = Field<RailBar>(form, "_rail");
        Assert.True(rail.Visible);
        var page = Field<SettingsView>(form, "_page");
        Assert.False(page.Visible);

        // The rail's page posts the click on Settings, as the real page would.
        Page(rail).Post("{\"act\":\"settings\",\"x\":0,\"y\":0,\"w\":10,\"h\":10}");
        Pump(() => page.Visible);
        Assert.Equal("settings", page.Showing);
    });

    /// <summary>Sends <paramref name="question"/> from the message box, as the page posts it, and waits for the three AIs' answers.</summary>
    static Symposium Ask(MainForm form, string question)
    {
        var symposium = Field<Symposium>(form, "_symposium");
        Page(Field<MessageInput>(form, "_input")).Post("text:" + question);
        Field<Button>(form, "_send").PerformClick();
        Pump(() => !symposium.Busy && symposium.Messages.Count(m => m.Kind == MessageKind.Agent) >= 3);
        return symposium;
    }

    [Fact]
    public void AQuestionSentFromTheMessageBoxIsAnsweredByTheAIs() => WithWindow(form =>
    {
        var symposium = Ask(form, "What is 2+3?");

        Assert.Contains(symposium.Messages, m => m.Kind == MessageKind.User && m.Text == "What is 2+3?");
        var replies = symposium.Messages.Where(m => m.Kind == MessageKind.Agent).ToList();
        Assert.Contains(replies, m => m.Speaker == "Claude" && m.Text.Contains("5"));
        Assert.Contains(replies, m => m.Speaker == "Codex" && m.Text.Contains("5"));
        Assert.Contains(replies, m => m.Speaker == "Gemini" && m.Text.Contains("5"));
    });

    [Fact]
    public void AnAnalysisOfTheAnswersIsListedAndOneThatIsRefusedSaysWhy() => WithWindow(form =>
    {
        var symposium = Ask(form, "What is 2+3?");

        using var analysis = new AnalysisForm(symposium);
        analysis.Show();
        var result = (TextBox)typeof(AnalysisForm).GetField("_result", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(analysis)!;
        void Run()
        {
            var run = (Task)typeof(AnalysisForm).GetMethod("RunAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(analysis, [null])!;
            Pump(() => run.IsCompleted);
        }
        Run();
        Assert.Single(symposium.Analyses);

        // With an analysis already listed, a run the discussion refuses still shows why.
        symposium.Stopped = "Stopped for this test.";
        Run();
        Assert.Equal("Stopped for this test.", result.Text);
    });

    [Fact]
    public void TheHeaderShowsEachAisModelAndAnAiWhoseKeyIsAddedJoinsWhileAnotherIsLeftOut() => WithWindow(form =>
    {
        var symposium = Field<Symposium>(form, "_symposium");
        var header = Field<HeaderBar>(form, "_header");
        string Shown() => header.Controls.OfType<WebView2>().Single().Controls.OfType<TextBox>().Single().Text;
        Agent Named(string name) => symposium.Agents.Single(a => a.Name == name);
        var grok = MoreAis.Find("grok")!;
        Assert.Contains("Flash ▾", Shown());

        // Codex is left out by its chip, then Grok's key is added, as Settings → More AIs does once the key is accepted.
        Page(header).Post("{\"act\":\"agent:Codex\",\"x\":0,\"y\":0,\"w\":10,\"h\":10}");
        try
        {
            Assert.False(Named("Codex").Enabled);
            MoreAiKeys.Save(grok, "stand-in-key");
            typeof(MainForm).GetMethod("MoreAiChanged", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [Named("Grok"), true]);
            Assert.True(Named("Grok").Enabled);
            Assert.False(Named("Codex").Enabled);
            Assert.Contains("Grok 4.7 ▾", Shown());
        }
        finally
        {
            MoreAiKeys.Remove(grok);
            Page(header).Post("{\"act\":\"agent:Codex\",\"x\":0,\"y\":0,\"w\":10,\"h\":10}");
        }
        Assert.True(Named("Codex").Enabled);
    });
}
