/*
 * Holds the plug-in's settings as static BepInEx config entries, plus three list files read into
 * static collections that other modules read directly. Bind must run first, on the plug-in's
 * config file. LoadLists then reloads that file and rebuilds the lists, and it can be run again
 * later because each call replaces the collections whole. A missing list file is created;
 * allowed_mods.txt starts out holding this plug-in's own GUID and version, so by default that is
 * the one required mod.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;

namespace lornetro
{
    // The server's settings (com.callemex.lornetro.cfg) and its three lists in
    // <config>/lornetro/: allowed_mods.txt and optional_mods.txt as "guid=version" lines,
    // signatures.txt one a line.
    internal static class Config
    {
        /// <summary>
        /// Each Act* entry below holds one of these, and the config file stores it by name, for
        /// example Kick.
        /// </summary>
        internal enum Action { Allow, Log, Warn, Flag, Kick, Ban }

        /// <summary>
        /// Kept so LoadLists can reload the same file; it is null until Bind runs, and then
        /// LoadLists only reads the lists.
        /// </summary>
        private static ConfigFile _file;

        internal static ConfigEntry<bool> Enabled, ExemptAdmins, AutoBanDetections, ExclusiveCharacter;
        internal static ConfigEntry<int> HandshakeTimeoutSeconds, HeartbeatIntervalSeconds, MaxMissedHeartbeats;
        internal static ConfigEntry<Action> ActModMismatch, ActMissingCompanion, ActHeartbeatFail, ActStateAnomaly,
            ActProcessMatch, ActImpostorAssembly, ActForeignHarmony, ActInjectedAssembly, ActOrphanBehaviour,
            ActForeignCharacter;
        internal static ConfigEntry<bool> PreventAnimationCancel, RestrictDungeonBuilding, BlockPrintSeed, BlockBuildNearBossAltar;
        internal static ConfigEntry<float> AnimCancelRecoverySeconds, BossAltarNoBuildRadius;
        internal static ConfigEntry<string> DungeonAllowedPieces, BossAltarBlockedPieces, DiscordWebhookUrl;

        // Required and optional mods: GUID (any case) to version, or "*" for any version.
        internal static Dictionary<string, string> AllowedMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These start empty and LoadLists replaces rather than fills them, so code still holding
        /// an older dictionary keeps seeing the old list.
        /// </summary>
        internal static Dictionary<string, string> OptionalMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Process-name and window-title fragments, lowercase.
        internal static List<string> Signatures = new List<string>();

        /// <summary>
        /// Must run once, before LoadLists and before any entry is read; a value already in the
        /// file for a section and key replaces the default given here.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _file = cfg;
            Enabled = cfg.Bind("General", "Enabled", true, "Check joining clients.");
            ExemptAdmins = cfg.Bind("General", "ExemptAdmins", true, "Players on the server's admin list are not checked.");
            AutoBanDetections = cfg.Bind("General", "AutoBanDetections", false, "Ban instead of kick when a detection proves cheating.");
            ExclusiveCharacter = cfg.Bind("General", "ExclusiveCharacter", false, "A character that has played other worlds is a finding.");
            HandshakeTimeoutSeconds = cfg.Bind("Timing", "HandshakeTimeoutSeconds", 30, "Seconds a joining client has to send its manifest.");
            HeartbeatIntervalSeconds = cfg.Bind("Timing", "HeartbeatIntervalSeconds", 10, "Seconds between a client's heartbeats.");
            MaxMissedHeartbeats = cfg.Bind("Timing", "MaxMissedHeartbeats", 3, "Heartbeats a client may miss before it fails.");
            ActModMismatch = cfg.Bind("Actions", "ActModMismatch", Action.Kick, "Action on a mod list that does not match.");
            ActMissingCompanion = cfg.Bind("Actions", "ActMissingCompanion", Action.Kick, "Action on a client that never sends a manifest.");
            ActHeartbeatFail = cfg.Bind("Actions", "ActHeartbeatFail", Action.Kick, "Action on a missing or replayed heartbeat.");
            ActStateAnomaly = cfg.Bind("Actions", "ActStateAnomaly", Action.Kick, "Action on a cheat state (god, ghost, fly, debug, no cost).");
            ActProcessMatch = cfg.Bind("Actions", "ActProcessMatch", Action.Kick, "Action on a process or window matching a signature.");
            ActImpostorAssembly = cfg.Bind("Actions", "ActImpostorAssembly", Action.Kick, "Action on an assembly posing as an installed mod.");
            ActForeignHarmony = cfg.Bind("Actions", "ActForeignHarmony", Action.Flag, "Action on a Harmony patch nothing installed owns.");
            ActInjectedAssembly = cfg.Bind("Actions", "ActInjectedAssembly", Action.Flag, "Action on an in-memory assembly nothing installed owns.");
            ActOrphanBehaviour = cfg.Bind("Actions", "ActOrphanBehaviour", Action.Flag, "Action on a live component nothing installed owns.");
            ActForeignCharacter = cfg.Bind("Actions", "ActForeignCharacter", Action.Flag, "Action on a character that has played other worlds.");
            PreventAnimationCancel = cfg.Bind("Client", "PreventAnimationCancel", true, "Refuse emotes during an attack and its recovery.");
            AnimCancelRecoverySeconds = cfg.Bind("Client", "AnimCancelRecoverySeconds", 0.75f, "Seconds after an attack during which emotes are refused.");
            RestrictDungeonBuilding = cfg.Bind("Client", "RestrictDungeonBuilding", false, "Only allowed pieces can be built in dungeons.");
            // DungeonBuild.SetAllowed parses this into whole lowercase names, and an empty list
            // allows none, so turning on RestrictDungeonBuilding while this is left empty blocks
            // every piece in dungeons.
            DungeonAllowedPieces = cfg.Bind("Client", "DungeonAllowedPieces", "", "Prefab names that can be built in dungeons, comma separated.");
            BlockPrintSeed = cfg.Bind("Client", "BlockPrintSeed", true, "Block the printseeds console command on clients.");
            BlockBuildNearBossAltar = cfg.Bind("Client", "BlockBuildNearBossAltar", false, "Block some pieces near boss altars.");
            BossAltarNoBuildRadius = cfg.Bind("Client", "BossAltarNoBuildRadius", 20f, "Radius around a boss altar where those pieces are blocked.");
            // Described as name fragments, unlike DungeonAllowedPieces, which DungeonBuild matches
            // as whole prefab names.
            BossAltarBlockedPieces = cfg.Bind("Client", "BossAltarBlockedPieces", "fire,torch,stake,spike,sharp", "Name fragments of the blocked pieces, comma separated.");
            DiscordWebhookUrl = cfg.Bind("Discord", "DiscordWebhookUrl", "", "Discord webhook for posts; empty posts nothing.");
        }

        // Re-reads the config file and the three lists; a missing list is created.
        internal static void LoadLists()
        {
            // Reloaded first so changed settings take effect together with the new lists.
            _file?.Reload();
            string dir = Path.Combine(Paths.ConfigPath, "lornetro");
            // The default line makes this plug-in itself required at its own version; it is
            // written only when the file does not exist, so an edited file keeps its edits.
            AllowedMods = ReadMods(Path.Combine(dir, "allowed_mods.txt"), Protocol.PluginGuid + "=" + Protocol.PluginVersion);
            OptionalMods = ReadMods(Path.Combine(dir, "optional_mods.txt"), null);
            var sigs = new List<string>();
            // Lowercased here, so the stored fragments are lowercase whatever case the file uses.
            foreach (string line in ReadLines(Path.Combine(dir, "signatures.txt"), null)) sigs.Add(line.ToLowerInvariant());
            // Filled in a local list and assigned at the end, so Signatures is never seen half
            // filled.
            Signatures = sigs;
        }

        private static Dictionary<string, string> ReadMods(string file, string firstLine)
        {
            var mods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in ReadLines(file, firstLine))
            {
                // Splits at the first '=' only: "some.guid = 1.2.0" gives key "some.guid" and
                // version "1.2.0", while a bare "some.guid" gives "*" for any version; a GUID
                // listed twice, in any case, keeps its last line.
                int eq = line.IndexOf('=');
                if (eq < 0) mods[line] = "*";
                else mods[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return mods;
        }

        // Trimmed, non-blank lines; a missing file is created holding firstLine.
        private static List<string> ReadLines(string file, string firstLine)
        {
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // A null firstLine leaves an empty file, which reads as an empty list.
                File.WriteAllText(file, firstLine == null ? "" : firstLine + Environment.NewLine);
            }
            var lines = new List<string>();
            foreach (string raw in File.ReadAllLines(file))
                if (raw.Trim().Length > 0) lines.Add(raw.Trim());
            return lines;
        }
    }
}
