/*
 * Tests the program's web-service clients against a local node server from
 * Repository.Stubs("services", "server.js"), which every test shares through the StandIn class
 * fixture. StandIn points XDG_CONFIG_HOME at a new temp folder and starts the server on port 0
 * with Key passed to --keys. It takes the address from the last word of the server's first output
 * line and puts it in the variable named by AppInfo.ServicesVariable. The tests cover key checks
 * and saving, plain and streamed answers from two connectors, the limits of ZenrilioTaste, and an
 * unsigned content update.
 */
using System.Diagnostics;

namespace IxteVia.Tests;

/// <summary>The vendors' web services, the free taste and the content update, reached through
/// <see cref="AppInfo.ServicesVariable"/> at the stand-in in stubs/services, started here.</summary>
public class ServicesTests : IClassFixture<ServicesTests.StandIn>
{
    /// <summary>
    /// The key passed to the server when it starts. The tests use it as the accepted key and use
    /// other strings as unknown keys.
    /// </summary>
    const string Key = "stand-in-key";

    /// <summary>The stand-in server on a free loopback port, with the program's data folder in a temp folder.</summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process _server;
        readonly string _home = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("N"));

        public StandIn()
        {
            // This is set before anything is saved, so keys and updates written by the tests land
            // in _home, which Dispose deletes.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
            _server = Process.Start(new ProcessStartInfo("node", $"\"{Repository.Stubs("services", "server.js")}\" --port 0 --keys {Key}")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
            // The read is given at most 20 seconds. The first line the server prints must end with
            // its address, taken as the text after the last space.
            var said = _server.StandardOutput.ReadLineAsync();
            Assert.True(said.Wait(TimeSpan.FromSeconds(20)), "the stand-in server didn't start");
            Environment.SetEnvironmentVariable(AppInfo.ServicesVariable, said.Result!.Split(' ').Last());
        }

        public void Dispose()
        {
            // The server runs until it is stopped, so it is killed before its Process is disposed.
            _server.Kill();
            _server.Dispose();
            if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
        }
    }

    [Fact]
    public async Task AcceptedKeyIsSavedAndAnUnknownOneRefused()
    {
        var mistral = MoreAis.Find("mistral")!;
        // The key is given with spaces around it. CheckKeyAsync accepts it (null means no error),
        // and Get then returns exactly Key, so Save stored it trimmed.
        Assert.Null(await MoreAis.CheckKeyAsync(mistral, " " + Key + " "));
        MoreAiKeys.Save(mistral, " " + Key + " ");
        Assert.Equal(Key, MoreAiKeys.Get(mistral));

        // Perplexity has no models listing: the key is checked with a short request.
        Assert.Equal("Perplexity didn't accept that key. Check it was copied whole, or create a new one.",
                     await MoreAis.CheckKeyAsync(MoreAis.Find("perplexity")!, "unknown"));
        // As with CheckKeyAsync, null means the key was accepted, and a refusal comes back as a
        // message instead of an exception.
        Assert.Null(await GeminiKey.CheckAsync(Key));
        Assert.Equal("Google didn't accept that key. Check it was copied whole (it starts with AIza), or create a new one.",
                     await GeminiKey.CheckAsync("AIza-unknown"));
    }

    [Fact]
    public async Task MistralAnswersPlainAndStreamedWithUsage()
    {
        var mistral = MoreAis.Connector(MoreAis.Find("mistral")!, () => Key);
        // The plain answer is the exact text the server builds from the question, and it reports
        // both input and output token counts above zero.
        var plain = await mistral.AskAsync("What is 6 * 7?", "", new AgentAccess(false, false), CancellationToken.None);
        Assert.Equal("Mistral (stand-in) here. You asked: \"What is 6 * 7?\". 6 * 7 is 42.", plain.Text);
        Assert.True(plain.Usage?.Output > 0 && plain.Usage?.Input > 0);

        var shown = new List<string>();
        // When Partial is set, shown collects each partial text. More than one must arrive, and
        // the final text must equal the last partial once trimmed.
        var streamed = await mistral.AskAsync("What is 2 + 3?", "", new AgentAccess(false, false, Partial: shown.Add), CancellationToken.None);
        Assert.Contains("2 + 3 is 5.", streamed.Text);
        Assert.True(shown.Count > 1 && streamed.Text == shown.Last().Trim());
        Assert.True(streamed.Usage?.Output > 0);
    }

    [Fact]
    public async Task GrokAnswersThroughTheResponsesApiWithUsage()
    {
        var grok = MoreAis.Connector(MoreAis.Find("grok")!, () => Key);
        var plain = await grok.AskAsync("What is 6 * 7?", "", new AgentAccess(false, false), CancellationToken.None);
        Assert.Equal("Grok (stand-in) here. You asked: \"What is 6 * 7?\". 6 * 7 is 42.", plain.Text);
        Assert.True(plain.Usage?.Output > 0 && plain.Usage?.Input > 0);

        var shown = new List<string>();
        // This connector has to deliver at least one partial, but the last one is not compared
        // with the final text.
        var streamed = await grok.AskAsync("What is 2 + 3?", "", new AgentAccess(false, false, Partial: shown.Add), CancellationToken.None);
        Assert.Contains("2 + 3 is 5.", streamed.Text);
        Assert.NotEmpty(shown);
        Assert.True(streamed.Usage?.Output > 0);
    }

    [Fact]
    public async Task TasteStopsAtItsDiscussionsAndRefusesTheLicenceKey()
    {
        // Two GUIDs in "N" form give a new 64-character seat, so the server holds no count for it
        // yet.
        var seat = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var gpt = ZenrilioTaste.Agents(seat)[0].Connector;
        // One question is asked for each allowed discussion, numbered from 1 so that each answer
        // holds its own sum. LeftAsync then reports Replies minus Discussions.
        for (var i = 1; i <= ZenrilioTaste.Discussions; i++)
            Assert.Contains($"{i} + 1 is {i + 1}.", (await gpt.AskAsync($"What is {i} + 1?", "", new AgentAccess(false, false), CancellationToken.None)).Text);
        Assert.Equal(ZenrilioTaste.Replies - ZenrilioTaste.Discussions, await ZenrilioTaste.LeftAsync(seat));

        // One more question beyond the allowed discussions throws AgentException, whose message
        // starts with the taste's refusal text.
        var over = await Assert.ThrowsAsync<AgentException>(() =>
            gpt.AskAsync("A fourth discussion?", "", new AgentAccess(false, false), CancellationToken.None));
        Assert.StartsWith("ZenrilioAI's free taste says too many requests, or the key's credit has run out.", over.Message);

        // A key with the DAI1- prefix is answered Unknown by the taste's key check.
        Assert.Equal(ZenrilioTaste.KeyAnswer.Unknown, await ZenrilioTaste.CheckKeyAsync("DAI1-ANY", seat));
    }

    [Fact]
    public async Task UnsignedContentUpdateIsIgnored()
    {
        // CheckAsync returns the refusal as text instead of throwing, and no update file is
        // written.
        Assert.Equal("The update on symposium.example isn't signed by DalneVia, so it was ignored.", await ContentUpdates.CheckAsync());
        Assert.False(File.Exists(Content.UpdateFile));
    }
}
