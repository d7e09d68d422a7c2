/*
 * Plans disposable bots for soak tests. BotCycleCommand validates a whispered "cycle" command from
 * a soak host. The checks run in order: host name, argument count, slot, profile, minutes, then
 * whether the derived bot is already running; the first failure sets a fixed error code.
 * BotSoakPlan turns a comma-separated profile list into a per-machine schedule that Advance steps
 * through in a loop. BotName builds a bot name from a host and slot that IsPoolBot recognises:
 * "bothost0001" with slot 7 gives "bot0001007", ten characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace forever.RuntimeSupport
{
    /// <summary>Lowercase whisper parser for one disposable soak bot.</summary>
    public sealed class BotCycleCommand
    {
        public const string NotSoakHost = "not_soak_host";
        public const string Usage = "usage";
        public const string InvalidSlot = "invalid_slot";
        public const string UnknownProfile = "unknown_profile";
        public const string InvalidMinutes = "invalid_minutes";
        public const string AlreadyActive = "already_active";
        /// <summary>
        /// Also caps BotSoakPlan.BotName, where D3 formatting keeps every slot at three digits up
        /// to 100.
        /// </summary>
        public const int MaxSlot = 100;
        public const int MaxMinutes = 24 * 60;

        public string Host = "";
        public int Slot;
        public string Profile = "";
        public int Minutes;
        public string BotName = "";

        /// <summary>
        /// At the 1440-minute cap this is 86400 seconds.
        /// </summary>
        public int Seconds => Minutes * 60;

        public static bool IsCycle(string[] args) =>
            args != null && args.Length >= 2 && string.Equals(args[1], "cycle", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Expects args[1] = "cycle", args[2] = slot, args[3] = profile and args[4] = minutes;
        /// args[0] is not read. Returns false with error still Usage when the command is not a
        /// cycle or the count is not five.
        /// </summary>
        public static bool TryParse(string[] args, string issuer, ICollection<string> profiles, Func<string, bool> isActive,
            out BotCycleCommand command, out string error)
        {
            command = null;
            error = Usage;
            if (!IsCycle(args)) return false;
            if (!IsSoakHost(issuer))
            {
                error = NotSoakHost;
                return false;
            }
            if (args.Length != 5) return false;
            // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" fail as
            // invalid_slot.
            if (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ||
                slot < 1 || slot > MaxSlot)
            {
                error = InvalidSlot;
                return false;
            }
            // The profile is lowercased before lookup, so the profiles collection must hold
            // lowercase names.
            var profile = args[3].ToLowerInvariant();
            if (!profiles.Contains(profile))
            {
                error = UnknownProfile;
                return false;
            }
            if (!int.TryParse(args[4], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) ||
                minutes < 1 || minutes > MaxMinutes)
            {
                error = InvalidMinutes;
                return false;
            }
            var botName = BotSoakPlan.BotName(issuer, slot);
            // The caller-supplied isActive decides whether this host's slot already has a running
            // bot.
            if (isActive(botName))
            {
                error = AlreadyActive;
                return false;
            }
            command = new BotCycleCommand { Host = issuer, Slot = slot, Profile = profile, Minutes = minutes, BotName = botName };
            error = "";
            return true;
        }

        /// <summary>
        /// Matches "bot" followed by seven digits, the shape BotSoakPlan.BotName produces.
        /// </summary>
        public static bool IsPoolBot(string name) =>
            name != null && name.Length == 10 && name.StartsWith("bot", StringComparison.Ordinal) && Digits(name, start: 3);

        /// <summary>
        /// Matches "bothost" followed by four digits, 11 characters in all.
        /// </summary>
        public static bool IsSoakHost(string name) =>
            name != null && name.Length == "bothost0001".Length && name.StartsWith("bothost", StringComparison.Ordinal) && Digits(name, start: 7);

        private static bool Digits(string text, int start)
        {
            for (var index = start; index < text.Length; ++index)
                if (text[index] is < '0' or > '9') return false;
            return true;
        }
    }

    /// <summary>One independent machine's deterministic profile schedule; no shared RNG or global reset.</summary>
    public sealed class BotSoakPlan
    {
        /// <summary>
        /// These names are the only profiles accepted by the specification parser.
        /// </summary>
        public static readonly string[] DefaultProfiles = { "walk", "chat", "wood", "house", "travel", "gather", "observe" };
        private readonly (string Profile, int Minutes)[] entries;
        /// <summary>
        /// Position in entries; wraps back to zero in Advance.
        /// </summary>
        private int index;

        /// <summary>
        /// Parses entries such as "walk,house:30" into (walk,10) and (house,30). Without minutes,
        /// house defaults to 45, wood to 20 and others to 10. An empty specification throws because
        /// "" is not a profile.
        /// </summary>
        public BotSoakPlan(string specification)
        {
            if (specification == null) throw new ArgumentNullException(nameof(specification));
            var parsed = new List<(string, int)>();
            foreach (var raw in specification.Split(','))
            {
                var parts = raw.Trim().Split(':');
                if (parts.Length > 2 || Array.IndexOf(DefaultProfiles, parts[0]) < 0)
                    throw new ArgumentException("Profiles: " + string.Join(",", DefaultProfiles) + "; optional :minutes.");
                var minutes = parts[0] == "house" ? 45 : parts[0] == "wood" ? 20 : 10;
                if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes is < 1 or > BotCycleCommand.MaxMinutes))
                    throw new ArgumentException("Profile minutes must be between 1 and 1440.");
                parsed.Add((parts[0], minutes));
            }
            entries = parsed.ToArray();
        }

        public string Profile => entries[index].Profile;
        public int Minutes => entries[index].Minutes;
        /// <summary>
        /// Wraps modulo the entry count, so the schedule repeats indefinitely.
        /// </summary>
        public void Advance() => index = (index + 1) % entries.Length;

        /// <summary>
        /// Host must be "bothost" plus four digits. The result is "bot" + those digits + the slot
        /// padded to three.
        /// </summary>
        public static string BotName(string host, int slot)
        {
            if (host == null || host.Length != 11 || !host.StartsWith("bothost", StringComparison.Ordinal)) throw new ArgumentException("Expected host bothostNNNN.", nameof(host));
            for (var index = 7; index < host.Length; ++index)
                if (host[index] is < '0' or > '9') throw new ArgumentException("Expected host bothostNNNN.", nameof(host));
            if (slot is < 1 or > BotCycleCommand.MaxSlot) throw new ArgumentOutOfRangeException(nameof(slot));
            return "bot" + host.Substring(7) + slot.ToString("D3", CultureInfo.InvariantCulture);
        }
    }
}
