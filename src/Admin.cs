/*
 * Registers a server-console command, `lanvaro`, whose handler passes its argument array to
 * Execute. Execute picks a subcommand from the second argument, writes its reply into a
 * StringBuilder, logs the reply and returns it. The `status`, `list` and `listall` subcommands
 * only report tracked sessions, the configured lists and the loaded plugins. The `allow` and `sig`
 * subcommands rewrite list files under `_cfgDir`, reload Config, push the new config to every
 * tracked session and post a Discord notice. `_cfgDir` must be set by Register or SetConfigDir
 * before those two run, because both build their file paths from it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace lornetro
{
    // Server-console admin command. Runs on the server process and calls local methods
    // directly.
    internal static class Admin
    {
        /// <summary>
        /// Set only after the command object is built without throwing, so a failed registration
        /// can be tried again on a later call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Config root that the allow and sig subcommands use to locate the lornetro list files.
        /// </summary>
        private static string _cfgDir;

        internal static void Register(string configDir)
        {
            if (_registered)
            {
                return;
            }
            // Stored before the try, so the path stays set even if building the command throws.
            _cfgDir = configDir;
            try
            {
                // Building a Terminal.ConsoleCommand registers it. The reply goes to whichever
                // console issued the command, if it has one.
                new Terminal.ConsoleCommand("lanvaro", "lornetro admin: status|list|reload|allow|sig|kick|ban",
                    (Terminal.ConsoleEventArgs args) => {
                        args.Context?.AddString(Execute(args.Args));
                    },
                    false, false, false, false, false, false, null, false, false, true);
                _registered = true;
                Plugin.Log.LogInfo("[lornetro] admin command 'lanvaro' registered (server console).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[lornetro] could not register command: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the config root without touching command registration.
        /// </summary>
        internal static void SetConfigDir(string configDir)
        {
            _cfgDir = configDir;
        }

        /// <summary>
        /// a[0] is the command word itself, so the subcommand is a[1] and any further operands
        /// start at a[2].
        /// </summary>
        internal static string Execute(string[] a)
        {
            StringBuilder sb = new StringBuilder();
            // Only the subcommand is lowercased; operands keep their case. A bare `lanvaro` runs
            // status.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "status": Status(sb); break;
                case "list": ListCmd(sb); break;
                case "listall": ListAll(sb); break;
                case "reload":
                    // Lists are re-read from disk before pushing, so clients receive the freshly
                    // loaded values.
                    Config.LoadLists();
                    PushToAll();
                    sb.AppendLine("config + lists reloaded, pushed to clients.");
                    Discord.PostLifecycle("lornetro: config reloaded by admin.");
                    break;
                case "allow":
                    Allow(sb, a);
                    break;
                case "sig":
                    Sig(sb, a);
                    break;
                case "kick":
                    KickBan(sb, a, false);
                    break;
                case "ban":
                    KickBan(sb, a, true);
                    break;
                default:
                    sb.AppendLine("usage: lanvaro status|list|listall|reload|allow add/remove <guid> [ver]|sig add/remove <text>|kick <name>|ban <name>");
                    break;
            }
            // TrimEnd drops the newline left by the last AppendLine, so the logged and returned
            // text doesn't end in a blank line.
            string result = sb.ToString().TrimEnd();
            Plugin.Log.LogInfo("[lornetro] " + result);
            return result;
        }

        private static void Status(StringBuilder sb)
        {
            // One snapshot is used for both the count and the rows, so the two always agree.
            List<Session> snap = Sessions.Snapshot();
            sb.AppendLine($"lornetro: {snap.Count} tracked peers, {Config.AllowedMods.Count} required, {Config.OptionalMods.Count} optional, {Config.Signatures.Count} signatures.");
            foreach (Session s in snap)
            {
                // Heartbeat age is the current game time minus the stored time, rounded to whole
                // seconds; a 10.4 s gap prints as `10s ago`.
                sb.AppendLine($"  {s.PlayerName} ({s.SteamId}) verified={s.Verified} lastHB={UnityEngine.Time.time - s.LastHeartbeat:F0}s ago");
            }
        }

        private static void ListAll(StringBuilder sb)
        {
            // Entries with null info or metadata are skipped, and the rest are sorted by GUID
            // ignoring case.
            List<PluginInfo> loaded = Chainloader.PluginInfos.Values
                .Where(p => p?.Metadata != null)
                .OrderBy(p => p.Metadata.GUID, StringComparer.OrdinalIgnoreCase)
                .ToList();
            sb.AppendLine($"Loaded server plugins ({loaded.Count}):");
            foreach (PluginInfo p in loaded)
            {
                sb.AppendLine($"  {p.Metadata.GUID} = {p.Metadata.Version}");
            }
        }

        private static void ListCmd(StringBuilder sb)
        {
            sb.AppendLine("Required mods:");
            foreach (KeyValuePair<string, string> kv in Config.AllowedMods)
            {
                sb.AppendLine("  " + kv.Key + " = " + kv.Value);
            }
            sb.AppendLine("Optional mods:");
            foreach (KeyValuePair<string, string> kv in Config.OptionalMods)
            {
                sb.AppendLine("  " + kv.Key + " = " + kv.Value);
            }
            sb.AppendLine("Signatures:");
            foreach (string s in Config.Signatures)
            {
                sb.AppendLine("  " + s);
            }
        }

        private static void Allow(StringBuilder sb, string[] a)
        {
            // Needs the command word, the subcommand, the operation and a GUID, so at least four
            // arguments.
            if (a.Length < 4)
            {
                sb.AppendLine("usage: lanvaro allow add <guid> [version] | remove <guid>");
                return;
            }
            string op = a[2].ToLowerInvariant();
            string guid = a[3];
            // A missing version becomes `*`; `allow add x` appends the line `x=*`.
            string ver = a.Length > 4 ? a[4] : "*";
            string file = Path.Combine(_cfgDir, "lornetro", "allowed_mods.txt");
            // Any operation other than add or remove changes no file, but the reload, push and
            // Discord post below still happen.
            if (op == "add")
            {
                // There is no duplicate check, so adding the same GUID twice appends a second
                // line.
                File.AppendAllText(file, guid + "=" + ver + Environment.NewLine);
                sb.AppendLine("added " + guid + "=" + ver);
            }
            else if (op == "remove")
            {
                // Drops every line whose trimmed text begins with exactly `guid=`, compared
                // case-sensitively, so a longer GUID that shares the prefix is kept.
                string[] keep = File.ReadAllLines(file).Where(l => !l.Trim().StartsWith(guid + "=")).ToArray();
                File.WriteAllLines(file, keep);
                sb.AppendLine("removed " + guid);
            }
            Config.LoadLists();
            PushToAll();
            Discord.PostLifecycle("lornetro: allow list edited by admin (" + op + " " + guid + ").");
        }

        private static void Sig(StringBuilder sb, string[] a)
        {
            if (a.Length < 4)
            {
                sb.AppendLine("usage: lanvaro sig add <text> | remove <text>");
                return;
            }
            string op = a[2].ToLowerInvariant();
            // Everything after the operation is joined with spaces and lowercased; `sig add Some
            // Tool` stores `some tool`.
            string text = string.Join(" ", a.Skip(3)).ToLowerInvariant();
            string file = Path.Combine(_cfgDir, "lornetro", "signatures.txt");
            if (op == "add")
            {
                File.AppendAllText(file, text + Environment.NewLine);
                sb.AppendLine("added signature '" + text + "'");
            }
            else if (op == "remove")
            {
                // Matches whole trimmed lines ignoring case, so a line stored in mixed case by
                // hand is still removed.
                string[] keep = File.ReadAllLines(file).Where(l => l.Trim().ToLowerInvariant() != text).ToArray();
                File.WriteAllLines(file, keep);
                sb.AppendLine("removed signature '" + text + "'");
            }
            Config.LoadLists();
            PushToAll();
            Discord.PostLifecycle("lornetro: signature list edited by admin (" + op + " " + text + ").");
        }

        /// <summary>
        /// Used for both kick and ban; the flag only picks the ZNet call and the wording of the
        /// reply.
        /// </summary>
        private static void KickBan(StringBuilder sb, string[] a, bool ban)
        {
            if (a.Length < 3)
            {
                sb.AppendLine("usage: lanvaro " + (ban ? "ban" : "kick") + " <player name>");
                return;
            }
            // Player names may contain spaces: `kick Some Name` targets `Some Name`.
            string name = string.Join(" ", a.Skip(2));
            ZNet net = ZNet.instance;
            // Without a ZNet instance there is no session to kick from or ban in.
            if (net == null)
            {
                sb.AppendLine("no ZNet.");
                return;
            }
            if (ban)
            {
                net.Ban(name);
                sb.AppendLine("banned " + name + " (bannedlist.txt).");
                Discord.PostLifecycle("lornetro: admin banned " + name + ".");
            }
            else
            {
                net.Kick(name);
                sb.AppendLine("kicked " + name + ".");
                Discord.PostLifecycle("lornetro: admin kicked " + name + ".");
            }
        }

        /// <summary>
        /// Each tracked session gets its own push, and each push is handed that session's key.
        /// </summary>
        private static void PushToAll()
        {
            foreach (Session s in Sessions.Snapshot())
            {
                ServerModule.PushConfig(s.PeerUid, s.SessionKey);
            }
        }
    }
}
