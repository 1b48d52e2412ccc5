using Markdig;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace IxteVia;

sealed record BetaStatus(BetaState State, DateTime? StartedUtc, DateTime? EndsUtc, int DaysLeft);

/// <summary>Beta expiry worked out per installed version. Each version keeps
/// its own clock: its 45 days start with that version's first use, never past
/// 90 days from the build date, which arrives via assembly metadata. A clock
/// turned back counts from the newest time the installation has seen.</summary>
static class BetaExpiry
{
    public const int Days = 45;
    public const int CeilingDays = 90;
    public const int WarningDays = 14;
    const string RegistryKey = @"Software\DalneVia\ZenrilioAI";
    static readonly System.Reflection.Assembly Build = typeof(BetaExpiry).Assembly;
    const string LastSeenName = "BetaLastSeenUtc";
    public const string AddDaysOverrideVariable = "ZENRILIOAI_BETA_ADD_DAYS";
    /// <summary>
    /// An unset or unparsable variable yields no offset, so normal runs are unshifted.
    /// </summary>
    static readonly int AddDays = int.TryParse(Environment.GetEnvironmentVariable(AddDaysOverrideVariable),
        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var added) ? added : 0;

    public static string? Channel { get; } = Metadata("ReleaseChannel");
    /// <summary>
    /// A missing or unparsable build date leaves only the 45-day limit in force.
    /// </summary>
    public static DateTime? BuildDateUtc { get; } = DateTime.TryParse(
        Metadata("BuildDateUtc"), System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.RoundtripKind, out var built) ? built.ToUniversalTime() : null;
    /// <summary>
    /// Without an assembly version every build shares "0.0.0" and so shares one start marker.
    /// </summary>
    public static string Version { get; } = Build.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>Each version keeps its start marker under its own name, so it
    /// starts with its own first use and carries its own deadline: 45 days from
    /// the start, never past 90 days from the build date.</summary>
    static string MarkerName => "BetaStartedUtc:" + Version;

    /// <summary>
    /// The earlier of the two limits wins. For example, a build on day 0 first used on day 60 gives
    /// 60 + 45 = day 105, but the ceiling is day 90, so it ends on day 90.
    /// </summary>
    public static DateTime EndOf(DateTime startedUtc, DateTime? buildUtc)
    {
        var expected = startedUtc.AddDays(Days);
        return buildUtc is { } shipped && shipped.AddDays(CeilingDays) < expected
            ? shipped.AddDays(CeilingDays) : expected;
    }

    public static BetaStatus Evaluate(string? channel, DateTime? startedUtc, DateTime? buildUtc, DateTime nowUtc)
    {
        // No release channel in the metadata means the build is not a beta, so no dates are
        // reported.
        if (channel == null) return new BetaStatus(BetaState.NotBeta, null, null, 0);
        // A version with no recorded start is treated as starting now, so it shows the full
        // period.
        var started = startedUtc ?? nowUtc;
        var ends = EndOf(started, buildUtc);
        if (nowUtc >= ends) return new BetaStatus(BetaState.Ended, started, ends, 0);
        // Rounding up with a floor of 1 keeps the count from reading 0 before the end. For
        // example, 0.2 days left shows as 1.
        var left = Math.Max(1, (int)Math.Ceiling((ends - nowUtc).TotalDays));
        return new BetaStatus(left <= WarningDays ? BetaState.Ending : BetaState.Active, started, ends, left);
    }

    public static BetaStatus Current(Settings settings) =>
        Evaluate(Channel, Earliest(ReadSettings(settings), ReadRegistry(MarkerName)), BuildDateUtc, Now(settings));

    /// <summary>The newest time the installation has evidence of: the system
    /// clock, the last time it was recorded as seen, and the newest discussion and
    /// data files the app wrote. A clock set back below every one of those counts
    /// from the latest instead, shifted by the day offset from the environment.</summary>
    static DateTime Now(Settings settings)
    {
        var now = DateTime.UtcNow;
        // Only a later time replaces the clock, so a clock set back cannot move "now" earlier than
        // any recorded evidence.
        foreach (var seen in new[] { Parse(settings.BetaLastSeen), ReadRegistry(LastSeenName), NewestOwnFile() })
            if (seen is { } t && t > now) now = t;
        // The offset applies after the maximum is taken, so it shifts the evidence-based time as
        // well.
        return now.AddDays(AddDays);
    }

    static DateTime? NewestOwnFile()
    {
        DateTime? newest = null;
        foreach (var (directory, pattern) in new[] { (AppInfo.Discussions, "*.md"), (AppInfo.Data, "*.json") })
            try
            {
                // Only the top level of each folder is scanned. A missing or unreadable folder
                // counts as having no files.
                foreach (var file in new DirectoryInfo(directory).EnumerateFiles(pattern))
                    if (newest is null || file.LastWriteTimeUtc > newest) newest = file.LastWriteTimeUtc;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return newest;
    }

    /// <summary>Remembers the newest time the installation has seen, in the
    /// settings and the registry, so that rolling the machine's clock back can't
    /// outrun it later. It writes at most once every thirty minutes, and not at
    /// all while a day offset is set.</summary>
    public static void Remember(Settings settings)
    {
        // Storing a time shifted by the offset would carry the shift into later runs, so nothing
        // is written while one is set.
        if (Channel == null || AddDays != 0) return;
        var now = Now(settings);
        // This throttle compares against the settings copy only, so the registry is also written
        // at most every thirty minutes.
        if (Parse(settings.BetaLastSeen) is { } last && now - last < TimeSpan.FromMinutes(30)) return;
        settings.BetaLastSeen = now.ToString("o"); settings.Save();
        WriteRegistry(LastSeenName, now);
    }

    /// <summary>Plants this version's start marker in the settings file and the
    /// user registry, using the earliest one already present or else the current
    /// time, so every version gets its own 45 days from its first use.</summary>
    public static void EnsureStarted(Settings settings)
    {
        if (Channel == null) return;
        var fromSettings = ReadSettings(settings);
        var fromRecord = ReadRegistry(MarkerName);
        // The offset is removed here so the stored start is the unshifted time.
        var started = Earliest(fromSettings, fromRecord) ?? Now(settings).AddDays(-AddDays);
        // Each store is filled from the earliest of the two, so deleting one store cannot restart
        // the period.
        if (fromSettings != started) { settings.BetaStarted[Version] = started.ToString("o"); settings.Save(); }
        if (fromRecord != started) WriteRegistry(MarkerName, started);
    }

    /// <summary>
    /// A null on one side returns the other, and two nulls give null.
    /// </summary>
    static DateTime? Earliest(DateTime? a, DateTime? b) => a is null ? b : b is null || a < b ? a : b;

    static DateTime? ReadSettings(Settings settings) => settings.BetaStarted.TryGetValue(Version, out var value) ? Parse(value) : null;

    static DateTime? ReadRegistry(string name)
    {
        // Any registry failure reads as "no value", which makes that store act as if it were
        // absent.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey); return Parse(key?.GetValue(name) as string); }
        catch (Exception) { return null; }
    }

    static void WriteRegistry(string name, DateTime utc)
    {
        // Write failures are ignored. The settings copy still holds the value.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey); key.SetValue(name, utc.ToString("o")); }
        catch (Exception) { }
    }

    /// <summary>
    /// Empty or unparsable text becomes null. Parsed times are converted to UTC before comparison.
    /// </summary>
    static DateTime? Parse(string? value) =>
        value is { Length: > 0 } && DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var moment) ? moment.ToUniversalTime() : null;

    /// <summary>
    /// An empty metadata value counts as missing, so an empty channel also means not a beta.
    /// </summary>
    static string? Metadata(string key) => Build.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value ? value : null;
}
