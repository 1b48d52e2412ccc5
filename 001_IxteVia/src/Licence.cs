using System.Text.Json;
using System.Net.Http;

namespace IxteVia;

/// <summary>The licence for ZenrilioAI: a trial counted in discussions, then a key.</summary>
    internal static class Licence
    {
        /// <summary>
        /// The same registry key holds the trial list as a second copy, beside the one in the
        /// settings file.
        /// </summary>
        private const string RegistryKey = @"Software\DalneVia\ZenrilioAI";
        private const string TrialName = "TrialDiscussions";

        /// <summary>True unless this is a beta build.</summary>
        public static bool HasTrial => BetaExpiry.Channel == null;

        /// <summary>The key entered on this PC, valid for this app, or null.</summary>
        public static DalneViaKeyInfo Current(Settings settings) =>
            DalneViaKey.Read(settings.LicenceKey, "zenrilio1").Item1;

        /// <summary>True for a beta build, or with a key that hasn't been refused.</summary>
        public static bool Bought(Settings settings) =>
            !HasTrial || (Current(settings) != null && settings.KeyRefused == null);

        /// <summary>The reason to show someone whose key can't be used any more, or null.</summary>
        public static string? Refused(Settings settings) => Current(settings) == null ? null :
            settings.KeyRefused switch { "refunded" => ZenrilioTaste.Why(ZenrilioTaste.KeyAnswer.Refunded),
                "too_many" => ZenrilioTaste.Why(ZenrilioTaste.KeyAnswer.TooMany), _ => null };

        /// <summary>Checks a key on this PC and keeps it if it's good.</summary>
        public static (DalneViaKeyInfo? key, string? error) Save(Settings settings, string key)
        {
            var (info, error) = DalneViaKey.Read(key, "zenrilio1");
            if (info is not null)
            {
                // The key is stored with every space and line break removed, so a key pasted
                // across several lines from an email reads the same when it is read again.
                settings.LicenceKey = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
                // A new key starts with no refusal and no check date, so Bought is true at once
                // and the next CheckKeyAsync call asks the server straight away.
                settings.KeyRefused = null;
                settings.KeyChecked = null;
                settings.Save();
            }
            return (info, error);
        }

        /// <summary>Takes the key off this PC.</summary>
        public static void Remove(Settings settings)
        {
            settings.LicenceKey = null;
            settings.KeyRefused = null;
            settings.KeyChecked = null;
            settings.Save();
        }

        /// <summary>
        /// Checks the key with the server, once a week, and takes it back if it's been refunded or used on
        /// too many PCs. True when that changes what this PC does, so the rest of the app should be updated.
        /// </summary>
        public static async Task<bool> CheckKeyAsync(Settings settings)
        {
            // Nothing is sent for a beta build, when the user has turned off online checks, or
            // when there is no key that still reads as valid.
            if (!HasTrial || !settings.CheckUpdates || settings.LicenceKey is not { } key ||
                Current(settings) is null) return false;
            // Checked at most once every 7 days: after a check on the 1st, calls before the 8th
            // return false without asking.
            if (settings.KeyChecked is { } last && DateTime.Now - last < TimeSpan.FromDays(7)) return false;
            var answer = await ZenrilioTaste.CheckKeyAsync(key, PcFingerprint.Current);
            // An Unknown answer keeps the earlier verdict and does not set KeyChecked, so the next
            // call tries again instead of waiting a week.
            if (answer == ZenrilioTaste.KeyAnswer.Unknown) return false;
            var before = settings.KeyRefused;
            settings.KeyRefused = answer switch
            {
                ZenrilioTaste.KeyAnswer.Refunded => "refunded",
                ZenrilioTaste.KeyAnswer.TooMany => "too_many",
                _ => null,
            };
            settings.KeyChecked = DateTime.Now;
            settings.Save();
            // True only when the verdict changes. A good answer for a key that was already good
            // returns false.
            return before != settings.KeyRefused;
        }

        /// <summary>
        /// The three free taste discussions. Past those they are still there to read and carry on; new ones
        /// need the user's own AIs. Null when there's room.
        /// </summary>
        public static string? TasteBlocked(Settings settings, string discussionFile)
        {
            var names = settings.TasteDiscussions;
            // A discussion that is already counted stays open after the limit is reached, so
            // reopening one never uses up another of the 3.
            if (names.Contains(Key(discussionFile), StringComparer.OrdinalIgnoreCase) ||
                names.Count < 3) return null;
            return "That's the 3 free taste discussions. They stay here to read and " +
                "can carry on. To start new ones, add your own AI account or key: Settings → Free taste → Use my " +
                "own AIs. Your next 5 discussions are free, then it's $4.99 once.";
        }

        /// <summary>Counts one of the free taste discussions, so a new one is recognised.</summary>
        public static void CountTaste(Settings settings, string discussionFile)
        {
            if (settings.TasteDiscussions.Contains(Key(discussionFile), StringComparer.OrdinalIgnoreCase)) return;
            settings.TasteDiscussions.Add(Key(discussionFile));
            settings.Save();
        }

        /// <summary>Where the trial stands.</summary>
        public static TrialStatus Status(Settings settings, string discussionFile) =>
            ZenrilioTrial.Evaluate(Bought(settings), Counted(settings), Key(discussionFile));

        /// <summary>Counts a discussion; opened again is no more.</summary>
        public static void Count(Settings settings, string discussionFile)
        {
            if (Bought(settings)) return;
            var all = Counted(settings);
            // Even when the name was already known, the list is saved again if the registry copy
            // held names the settings file lacked, so both stores end up with the full set.
            if (!all.Add(Key(discussionFile)) && settings.TrialDiscussions.Count == all.Count) return;   // already known
            Keep(settings, all);
        }

        /// <summary>Follows a discussion when its file changes, so it counts once.</summary>
        public static void Renamed(Settings settings, string oldFile, string newFile)
        {
            var i = settings.TasteDiscussions.FindIndex(
                n => string.Equals(n, Key(oldFile), StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { settings.TasteDiscussions[i] = Key(newFile); settings.Save(); }
            var all = Counted(settings);
            // Only a name that was already counted is moved, so renaming a file never adds a
            // count.
            if (all.Remove(Key(oldFile))) { all.Add(Key(newFile)); Keep(settings, all); }
        }

        /// <summary>
        /// Only the bare file name is used, and comparisons ignore case, so the same name in two
        /// folders counts once.
        /// </summary>
        private static string Key(string file) => Path.GetFileNameWithoutExtension(file);

        private static HashSet<string> Counted(Settings settings)
        {
            // The trial is the union of both stores, so clearing either one alone does not reset
            // it.
            var set = new HashSet<string>(settings.TrialDiscussions, StringComparer.OrdinalIgnoreCase);
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey);
                if (key?.GetValue(TrialName) is string[] names) set.UnionWith(names);
            }
            catch (Exception) { }   // the file setting is enough
            return set;
        }

        private static void Keep(Settings settings, HashSet<string> all)
        {
            // Sorting keeps the saved list in a stable order.
            settings.TrialDiscussions = all.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            settings.Save();
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey, true);
                // The settings file is saved first, so if the registry write fails it is ignored
                // and the count is still kept.
                key!.SetValue(TrialName, settings.TrialDiscussions.ToArray(),
                    Microsoft.Win32.RegistryValueKind.MultiString);
            }
            catch (Exception) { }   // best effort
        }
    }
