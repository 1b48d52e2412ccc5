/*
 * Tests the program's settings, palette, JSON escaping, licence key checks, trial counting and
 * beta expiry. Each instance points XDG_CONFIG_HOME at its own temp folder, so Settings.Load
 * starts from the defaults. Dispose restores the earlier value and removes the folder. The class
 * is in the "Trial" collection, and xUnit does not run tests of one collection in parallel. The
 * trial test uses TrialRecord to set the registry value aside and put it back afterwards.
 */
using System.IO;
using System.Text.Json;

namespace IxteVia.Tests;

/// <summary>The program's own support types. AppInfo.Data sits in a folder of this test's own
/// (Mono finds the settings folder through XDG_CONFIG_HOME).</summary>
[Collection("Trial")]
public sealed class SupportTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "support-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The earlier value is kept, even when it is null, so Dispose can restore it exactly.
    /// </summary>
    private readonly string? _was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SupportTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        // The test stops at once if AppInfo.Data does not follow the new variable, before any file
        // could be written to the real profile.
        Assert.StartsWith(_home, AppInfo.Data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _was);
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    [Fact]
    public void SettingsStartFromTheDefaultsAndSurviveASaveAndALoad()
    {
        // A first Load in an empty folder gives the defaults checked here.
        var first = Settings.Load();
        Assert.True(first.AskFirst);
        Assert.Equal(3, first.HandOffLimit);
        Assert.Equal("balanced", first.Posture);
        Assert.Empty(first.TrialDiscussions);

        first.HandOffLimit = 7;
        first.Posture = "plan";
        first.LastCatchUp = new DateTime(2026, 3, 1, 9, 30, 0);
        first.Disabled.Add("Codex");
        // The folder is stored with a trailing separator but looked up without one, so ForFolder
        // must treat both forms as the same folder.
        Settings.SetForFolder(first.DecisionFolders, Path.Combine(_home, "project") + Path.DirectorySeparatorChar, "records");
        first.Save();

        var again = Settings.Load();
        Assert.Equal(7, again.HandOffLimit);
        Assert.Equal("plan", again.Posture);
        Assert.Equal(new DateTime(2026, 3, 1, 9, 30, 0), again.LastCatchUp);
        Assert.Equal(new[] { "Codex" }, again.Disabled);
        Assert.Equal("records", Settings.ForFolder(again.DecisionFolders, Path.Combine(_home, "project")));
        // RotateFirst is never set here, yet it still reads true after the save and load.
        Assert.True(again.RotateFirst);
    }

    [Fact]
    public void EachSpeakerHasTheirColour()
    {
        // Person decides who gets Accent: a speaker with that name gets it whether the message is
        // User or Agent.
        var p = Palette.Current;
        p.Person = "Ada";
        System.Drawing.Color claude = p.For("Claude", MessageKind.Agent), codex = p.For("Codex", MessageKind.Agent),
              gemini = p.For("Gemini", MessageKind.Agent), grok = p.For("Grok", MessageKind.Agent);
        // The four agents get four different colours, and asking again gives the same colour.
        Assert.Equal(4, new[] { claude, codex, gemini, grok }.Distinct().Count());
        Assert.Equal(grok, p.For("Grok", MessageKind.Agent));
        Assert.Equal(p.Accent, p.For("Ada", MessageKind.User));
        Assert.Equal(p.Accent, p.For("Ada", MessageKind.Agent));
        Assert.Equal(p.Muted, p.For("Claude", MessageKind.System));
        Assert.Equal(p.Error, p.For("Gemini", MessageKind.Error));
        // The page built by Web.Page declares each agent's colour as a CSS variable named after
        // the agent in lower case, written with Web.Hex.
        Assert.Contains("--claude:" + Web.Hex(claude), Web.Page(p, "", "", ""));
    }

    [Fact]
    public void JsonMakesASafeJavaScriptString()
    {
        // The text mixes quotes, LF, CRLF, a closing script tag and U+2028, which some JavaScript
        // parsers treat as a line end.
        const string text = "He said \"no\"\nthen\r\nleft</script><script>alert(1)\u2028";
        var literal = Web.Json(text);
        Assert.StartsWith("\"", literal);
        Assert.DoesNotContain("</script>", literal, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("\n", literal);
        Assert.DoesNotContain("\u2028", literal);
        // Deserializing the literal gives back the original text, so the escaping loses nothing.
        Assert.Equal(text, JsonSerializer.Deserialize<string>(literal));
    }

    [Fact]
    public void KeysThatArentWholeAreRefusedWithTheirReasonAndNotKept()
    {
        var settings = Settings.Load();
        // Three keys are refused for three reasons: a blank key, a key with the wrong prefix, and
        // one with the right prefix but not whole. Each must return a null info and an error
        // holding its reason.
        foreach (var (key, reason) in new[]
                 {
                     ("  \n", "Paste your key first"),
                     ("ZEN1-eyJuYW1lIjoiQSJ9.AAAA", "starts with DAI1-"),
                     ("DAI1-eyJuYW1lIjoiQSJ9", "incomplete or damaged"),
                 })
        {
            var (info, error) = Licence.Save(settings, key);
            Assert.Null(info);
            Assert.Contains(reason, error);
        }
        // A fresh Load shows that no refused key was saved, and Bought stays false.
        Assert.Null(Settings.Load().LicenceKey);
        Assert.False(Licence.Bought(settings));
    }

    [Fact]
    public void TheTrialCountsFiveDiscussionsAndBlocksTheSixth()
    {
        // The trial's registry copy is cleared for the test and put back after.
        var kept = TrialRecord.Keep(null);
        try
        {
            var settings = Settings.Load();
            // Five different discussions are each checked before being counted, and none of them
            // is blocked.
            foreach (var discussion in new[] { "a.md", "b.md", "c.md", "d.md", "e.md" })
            {
                Assert.Null(Licence.Status(settings, discussion).Blocked);
                Licence.Count(settings, discussion);
            }
            // Counting c.md again adds nothing, so the record still holds five.
            Licence.Count(settings, "c.md");
            Assert.Equal(5, Settings.Load().TrialDiscussions.Count);
            // e.md is already counted, so it still opens, with Left at 0. The new f.md is blocked,
            // while "C.md" is not, so names match without regard to case.
            Assert.Equal(0, Licence.Status(settings, "e.md").Left);
            Assert.NotNull(Licence.Status(settings, "f.md").Blocked);
            Assert.Null(Licence.Status(settings, "C.md").Blocked);
        }
        finally { TrialRecord.Keep(kept); }
    }

    [Fact]
    public void ABetaIsActiveThenEndingForItsLastFourteenDaysThenEnded()
    {
        // With a null first argument the state is NotBeta. The dates fix the window at 45 days
        // from the start: on day 30, 15 days are left and the state is Active; on day 31, 14 are
        // left and it is Ending; on day 45 it has Ended.
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(BetaState.NotBeta, BetaExpiry.Evaluate(null, start, null, start).State);
        var active = BetaExpiry.Evaluate("beta", start, null, start.AddDays(30));
        Assert.Equal((BetaState.Active, 15), (active.State, active.DaysLeft));
        var ending = BetaExpiry.Evaluate("beta", start, null, start.AddDays(31));
        Assert.Equal((BetaState.Ending, 14), (ending.State, ending.DaysLeft));
        Assert.Equal(BetaState.Ended, BetaExpiry.Evaluate("beta", start, null, start.AddDays(45)).State);
        // Built 80 days before its first use: the 90-day ceiling ends it after 10 days.
        var late = BetaExpiry.Evaluate("beta", start, start.AddDays(-80), start.AddDays(9));
        Assert.Equal((BetaState.Ending, 1, start.AddDays(10)), (late.State, late.DaysLeft, late.EndsUtc));
        Assert.Equal(BetaState.Ended, BetaExpiry.Evaluate("beta", start, start.AddDays(-80), start.AddDays(10)).State);
    }
}

/// <summary>The trial's copy in the registry (Mono keeps one per user), which the tests of the trial set aside.</summary>
internal static class TrialRecord
{
    /// <summary>Puts <paramref name="value"/> there (null: nothing) and gives back what was there.</summary>
    public static object? Keep(object? value)
    {
        // CreateSubKey opens the key or creates it. DeleteValue with false does not throw when the
        // value is missing. SetValue writes a MultiString, which must be a string array.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DalneVia\ZenrilioAI");
        var was = key.GetValue("TrialDiscussions");
        if (value is null) key.DeleteValue("TrialDiscussions", false);
        else key.SetValue("TrialDiscussions", value, Microsoft.Win32.RegistryValueKind.MultiString);
        return was;
    }
}
