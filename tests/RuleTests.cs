/*
 * Checks the plug-in's rules one at a time in the same Host harness as the job tests: handshake
 * and heartbeat timing, how verdicts are chosen and applied, the lanvaro console commands, the
 * process and Harmony scans, and the building and console guards. Many tests call the plug-in's
 * static parts directly, such as Verdict.Evaluate, ServerModule.Apply and ScanProcess.Collect,
 * instead of running a full exchange. Any Config value, list or static a test changes is restored
 * in a finally block, because everything Host.Reset does not clear survives into the next test.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using lornetro;
using UnityEngine;
using Xunit;
using static lornetro.Protocol;

namespace tests
{
    public class HandshakeAndHeartbeatRules : HostTest
    {
        [Fact]
        public void An_admin_is_exempt_and_gets_no_challenge()
        {
            // The admin list holds one host per line; an admin who joins gets no session and
            // nothing is queued for it, so no challenge goes out.
            File.WriteAllText("adminlist.txt", "admin-1\n");
            long uid = Host.Join("Root", "admin-1");
            Assert.Null(Sessions.Get(uid));
            Assert.Empty(ZRoutedRpc.instance.m_pending);
        }

        [Fact]
        public void A_replayed_heartbeat_fails()
        {
            long uid = Host.Verified();
            Host.Frame(Plugin.Role.Client, 10f);
            // Peek keeps the first heartbeat while Pump delivers it. HandleRoutedRPC hands each
            // method a fresh copy built from the whole package, so the kept one can be replayed
            // from its first byte, repeating counter 1, which the session already holds.
            var beat = ZRoutedRpc.instance.m_pending.Peek();
            Host.Pump(uid);
            ZRoutedRpc.instance.HandleRoutedRPC(uid, beat.method, beat.pkg);
            Assert.Null(Host.Net.GetPeer(uid));
            Assert.Contains("HeartbeatFail\tsingle\tKick\tcounter regressed (1 <= 1)", Host.Violations);
        }

        [Fact]
        public void A_peer_without_a_manifest_or_without_heartbeats_is_dealt_with_by_Tick()
        {
            long silent = Host.Join("Silent", "s-1");
            // The challenge is thrown away, so no manifest ever comes back; 31 s later the server
            // frame is past the 30 s HandshakeTimeoutSeconds default and Tick kicks the peer.
            ZRoutedRpc.instance.m_pending.Clear(); // its challenge is never answered
            Host.Frame(Plugin.Role.Server, 31f);
            Assert.Null(Host.Net.GetPeer(silent));
            Assert.Contains("s-1\tSilent\tMissingCompanion\tsingle\tKick\tno valid manifest before timeout", Host.Violations);

            long quiet = Host.Verified("Quiet", "q-1");
            // Quiet is verified but never beats; 41 s of silence is past the heartbeat limit.
            Host.Frame(Plugin.Role.Server, 41f);
            Assert.Null(Host.Net.GetPeer(quiet));
            Assert.Contains("q-1\tQuiet\tHeartbeatFail\tsingle\tKick\tno heartbeat for 41s", Host.Violations);
        }

        [Fact]
        public void A_verdict_that_keeps_the_peer_is_applied_once_by_Tick_until_it_beats_again()
        {
            Config.ActMissingCompanion.Value = Config.Action.Log;
            Config.ActHeartbeatFail.Value = Config.Action.Log;
            try
            {
                long silent = Host.Join("Silent", "s-2");
                ZRoutedRpc.instance.m_pending.Clear();
                long quiet = Host.Verified("Quiet", "q-2");
                // With both actions set to Log the peers stay connected, and three server frames
                // of 41 s each still produce one line per peer, since the same verdict is not
                // applied again while nothing changes.
                for (int i = 0; i < 3; i++) Host.Frame(Plugin.Role.Server, 41f);
                Assert.NotNull(Host.Net.GetPeer(silent));
                Assert.Single(Host.Violations.Split('\n'), l => l.Contains("s-2\tSilent\tMissingCompanion\tsingle\tLog"));
                Assert.Single(Host.Violations.Split('\n'), l => l.Contains("q-2\tQuiet\tHeartbeatFail\tsingle\tLog"));
                // One beat from Quiet ends its lapse; the next 41 s gap is a new one, so its line
                // appears a second time.
                Host.Frame(Plugin.Role.Client, 10f);
                Host.Pump(quiet);
                Host.Frame(Plugin.Role.Server, 41f);
                Assert.Equal(2, Host.Violations.Split('\n').Count(l => l.Contains("q-2\tQuiet\tHeartbeatFail\tsingle\tLog")));
            }
            finally
            {
                Config.ActMissingCompanion.Value = Config.Action.Kick;
                Config.ActHeartbeatFail.Value = Config.Action.Kick;
            }
        }

        [Fact]
        public void Transport_drops_another_wire_version()
        {
            // A hand-built envelope: a body holding the wire version minus one and the Nonce
            // message type, followed by Crypto.Hmac of that body with null as its second argument.
            // The client reports a wire mismatch instead of a bad tag, and since WireVersion minus
            // one is 4 the message reads 4 against 5.
            var body = new ZPackage();
            body.Write((byte)(WireVersion - 1));
            body.Write((byte)MsgType.Nonce);
            var envelope = new ZPackage();
            envelope.Write(body.GetArray());
            envelope.Write(Crypto.Hmac(body.GetArray(), null));
            Plugin.CurrentRole = Plugin.Role.Client;
            string log = Host.Output(() => ZRoutedRpc.instance.HandleRoutedRPC(1, RpcServerToClient, envelope));
            Assert.Contains("wire mismatch (got 4, want 5)", log);
        }
    }

    public class VerdictRules : HostTest
    {
        private static Verdict.Finding F(FindingCat cat) => new Verdict.Finding { Cat = cat, Detail = cat + " detail" };

        [Fact]
        public void Mod_list_rules()
        {
            // Required: req exactly at 1.0, any at any version ('*'). Optional: opt at 2.0 and
            // free at any version. req is also listed as optional at 9, yet req=9 is reported
            // against the required 1.0, so the required entry decides. Names match without regard
            // to case, as REQ=1.0 passes.
            Config.AllowedMods = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { ["req"] = "1.0", ["any"] = "*" };
            Config.OptionalMods = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { ["opt"] = "2.0", ["free"] = "*", ["req"] = "9" };
            string Check(params string[] mods) =>
                Verdict.Evaluate(mods.ToDictionary(m => m.Split('=')[0], m => m.Split('=')[1], System.StringComparer.OrdinalIgnoreCase), new()).Detail;
            try
            {
                // Evaluate gets only a mod list and no findings; an empty Detail means the list
                // passed, and each failing case reports a single problem.
                Assert.Equal("", Check("REQ=1.0", "any=7", "opt=2.0", "free=3"));
                Assert.Equal("Missing required mod: any (version *). Please install it.", Check("req=1.0"));
                Assert.Equal("Wrong version of req: you have 9, the server requires 1.0.", Check("req=9", "any=1"));
                Assert.Equal("Wrong version of opt: you have 2.1, the server allows 2.0.", Check("req=1.0", "any=1", "opt=2.1"));
                Assert.Equal("Remove this mod: other (version 1) is not allowed on this server.", Check("req=1.0", "any=1", "other=1"));
            }
            finally { Config.LoadLists(); }
        }

        [Fact]
        public void Evaluate_takes_the_highest_priority_finding()
        {
            // Categories from highest priority to lowest. Step i passes the categories from i to
            // the end in reverse, so the expected winner is the last finding given: at i = 5,
            // ForeignCharacter then OrphanBehaviour, and OrphanBehaviour must win. Only
            // ForeignCharacter is not a detection, and no findings give a null Type.
            var order = new[] { FindingCat.ImpostorAssembly, FindingCat.ForeignHarmony, FindingCat.StateAnomaly, FindingCat.ProcessMatch,
                FindingCat.InjectedAssembly, FindingCat.OrphanBehaviour, FindingCat.ForeignCharacter };
            for (int i = 0; i < order.Length; i++)
            {
                Verdict.Result v = Verdict.Evaluate(null, order.Skip(i).Reverse().Select(F).ToList());
                Assert.Equal(order[i].ToString(), v.Type);
                Assert.Equal(order[i] + " detail", v.Detail);
                Assert.Equal(order[i] != FindingCat.ForeignCharacter, v.Detection);
            }
            Assert.Null(Verdict.Evaluate(null, new()).Type);
        }

        [Fact]
        public void A_flag_is_announced_once_a_session_and_logged_each_time()
        {
            long uid = Host.Verified("Flo", "f-1");
            var v = new Verdict.Result { Type = "ForeignHarmony", Action = Config.Action.Flag, Detail = "patch" };
            // The same Flag verdict applied twice prints the announcement once but writes two log
            // lines, and the peer stays connected.
            string log = Host.Output(() => { ServerModule.Apply(Sessions.Get(uid), v); ServerModule.Apply(Sessions.Get(uid), v); });
            Assert.Single(log.Split('\n'), l => l.Contains("flag Flo (f-1): ForeignHarmony"));
            Assert.Equal(2, Host.Violations.Split('\n').Count(l => l.Contains("f-1\tFlo\tForeignHarmony\tsingle\tFlag\tpatch")));
            Assert.NotNull(Host.Net.GetPeer(uid));
        }

        [Fact]
        public void Only_a_detection_or_a_Ban_action_with_AutoBanDetections_bans()
        {
            void Judge(string host, Config.Action action, bool detection)
            {
                // Each call joins a peer whose name and host are the same text and applies a
                // ModMismatch verdict with the given action; every case drops the peer.
                long uid = Host.Verified(host, host);
                ServerModule.Apply(Sessions.Get(uid), new Verdict.Result { Type = "ModMismatch", Action = action, Detection = detection });
                Assert.Null(Host.Net.GetPeer(uid));
            }
            Judge("ban-off", Config.Action.Ban, true);
            Config.AutoBanDetections.Value = true;
            try
            {
                Judge("mismatch-on", Config.Action.Kick, false);
                Judge("ban-on", Config.Action.Ban, false);
            }
            finally { Config.AutoBanDetections.Value = false; }
            // bannedlist.txt is never cleared between tests and may not exist yet, so a missing
            // file reads as empty and the hosts here are names no other test uses. Ban with
            // AutoBanDetections off does not ban, a non-detection Kick with it on does not either,
            // and Ban with it on does.
            string[] banned = File.Exists("bannedlist.txt") ? File.ReadAllLines("bannedlist.txt") : new string[0];
            Assert.DoesNotContain("ban-off", banned);
            Assert.DoesNotContain("mismatch-on", banned);
            Assert.Contains("ban-on", banned);
        }

        [Fact]
        public void Findings_that_did_not_decide_the_action_are_audited()
        {
            long uid = Host.Verified("Aud", "a-1");
            // A heartbeat built by hand and given straight to OnHeartbeat: the ints 1 and 2, the 2
            // matching the two findings that follow, each as a category byte and a detail string.
            var beat = new ZPackage();
            beat.Write(1);
            beat.Write(2);
            foreach (FindingCat cat in new[] { FindingCat.StateAnomaly, FindingCat.InjectedAssembly })
            {
                beat.Write((byte)cat);
                beat.Write(cat + " detail");
            }
            ServerModule.OnHeartbeat(uid, new ZPackage(beat.GetArray()));
            Assert.Null(Host.Net.GetPeer(uid));
            // StateAnomaly ranks above InjectedAssembly and decides the Kick; the lower finding is
            // still logged with its own Flag action.
            Assert.Contains("a-1\tAud\tInjectedAssembly\tsingle\tFlag\tInjectedAssembly detail", Host.Violations);
            Assert.Contains("a-1\tAud\tStateAnomaly\tsingle\tKick\tStateAnomaly detail", Host.Violations);
        }
    }

    public class AdminRules : HostTest
    {
        [Fact]
        public void Lanvaro_edits_and_reloads_the_lists()
        {
            // Guids are stored in lower case and a missing version becomes '*'. Signature text is
            // lowered, and the two spaces in 'Cheat  Engine' end up as one.
            Host.Run(Plugin.Role.Server, "lanvaro allow add Some.Mod");
            Assert.Equal("*", Config.AllowedMods["some.mod"]);
            Host.Run(Plugin.Role.Server, "lanvaro allow remove Some.Mod");
            Assert.False(Config.AllowedMods.ContainsKey("some.mod"));
            Host.Run(Plugin.Role.Server, "lanvaro sig add Cheat  Engine");
            Assert.Contains("cheat engine", Config.Signatures);
            Host.Run(Plugin.Role.Server, "lanvaro sig remove cheat engine");
            Assert.DoesNotContain("cheat engine", Config.Signatures);
        }

        [Fact]
        public void Lanvaro_shows_its_usage_on_a_wrong_call()
        {
            // A missing argument or an unknown subcommand prints the usage line for that command.
            Assert.Contains("usage: lanvaro allow add <guid> [version] | remove <guid>", Host.Run(Plugin.Role.Server, "lanvaro allow add"));
            Assert.Contains("usage: lanvaro kick <player name>", Host.Run(Plugin.Role.Server, "lanvaro kick"));
            Assert.Contains("usage: lanvaro status|list|listall|reload", Host.Run(Plugin.Role.Server, "lanvaro frobnicate"));
        }

        [Fact]
        public void Lanvaro_kick_takes_a_name_with_spaces()
        {
            // The kick argument is the rest of the line, so a name with spaces still finds its
            // peer.
            long uid = Host.Verified("Bob The Brave", "b-1");
            Assert.Contains("kicked Bob The Brave.", Host.Run(Plugin.Role.Server, "lanvaro kick Bob The Brave"));
            Assert.Null(Host.Net.GetPeer(uid));
        }

        [Fact]
        public void Remote_admin_is_refused_for_a_non_admin()
        {
            // Reset deletes adminlist.txt, so Alice's host is no admin; the server refuses the
            // routed command and no status text comes back.
            long uid = Host.Verified();
            Host.Run(Plugin.Role.Client, "lanvaro status");
            string output = Host.Output(() => Host.Pump(uid));
            Assert.Contains("rejected admin command from non-admin", output);
            Assert.DoesNotContain("tracked peers", output);
        }
    }

    public class ScanRules : HostTest
    {
        [Fact]
        public void A_signature_matching_this_process_is_found()
        {
            var findings = new List<Verdict.Finding>();
            // The only signature is this process's own name in lower case, so the scan must yield
            // one ProcessMatch finding; the finally empties the list again.
            ScanProcess.Signatures = new[] { Process.GetCurrentProcess().ProcessName.ToLowerInvariant() };
            try { Host.Output(() => ScanProcess.Collect(findings)); }
            finally { ScanProcess.Signatures = new string[0]; }
            Assert.Equal(FindingCat.ProcessMatch, Assert.Single(findings).Cat);
        }

        [Fact]
        public void A_Harmony_patch_that_no_installed_mod_owns_is_foreign()
        {
            // Harmony id 'tests.foreign' patches Attack.IsDone with an empty postfix. No installed
            // mod owns that id, so the scan reports a ForeignHarmony finding naming the assembly
            // 'tests'. The patch is removed in the finally, before the assert, so it cannot reach
            // other tests.
            var harmony = new Harmony("tests.foreign");
            harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.IsDone)), postfix: new HarmonyMethod(typeof(ScanRules), nameof(Postfix)));
            var findings = new List<Verdict.Finding>();
            try { ScanAssembly.Collect(findings); }
            finally { harmony.UnpatchAll("tests.foreign"); }
            Assert.StartsWith("Harmony patch from 'tests'", Assert.Single(findings, f => f.Cat == FindingCat.ForeignHarmony).Detail);
        }

        /// <summary>
        /// Does nothing; only its presence as a patch on Attack.IsDone matters.
        /// </summary>
        private static void Postfix() { }
    }

    public class GuardRules : HostTest
    {
        /// <summary>
        /// Selects a piece with the given prefab name, puts the ghost at (x, 0, 5000) and returns
        /// the status UpdatePlacementGhost leaves. The ghost is made once for the player and
        /// reused, named after the first prefab placed.
        /// </summary>
        private static Player.PlacementStatus Place(string prefab, float x)
        {
            Player p = Player.m_localPlayer;
            p.m_selectedPiece = new GameObject(prefab).AddComponent<Piece>();
            p.m_placementGhost ??= new GameObject(prefab + "(Clone)");
            p.m_placementGhost.transform.position = new Vector3(x, 0f, 5000f);
            p.UpdatePlacementGhost();
            return p.m_placementStatus;
        }

        [Fact]
        public void Printseeds_is_blocked_on_a_client_only()
        {
            // Registers a printseeds command in this process. The client guard refuses it, even
            // typed as 'PrintSeeds', while the server runs it and prints the seed line.
            new Terminal.ConsoleCommand("printseeds", "", a => a.Context.AddString("seed: Midgard"), false, false, false, false, false, false, null, false, false, true);
            Assert.Contains("'printseeds' is disabled", Host.Run(Plugin.Role.Client, "PrintSeeds"));
            Assert.Contains("seed: Midgard", Host.Run(Plugin.Role.Server, "printseeds"));
        }

        [Fact]
        public void A_blocked_piece_inside_the_altar_radius_is_invalid()
        {
            // The bowl at (0, 0, 5000) marks the altar. With BossGuard on, a firepit 19 units away
            // is refused, a bench at the same spot is allowed, and a firepit 21 units away is
            // allowed, so the radius lies between 19 and 21.
            new GameObject("altar").AddComponent<OfferingBowl>().transform.position = new Vector3(0f, 0f, 5000f);
            BossGuard.Enabled = true;
            try
            {
                Assert.Equal(Player.PlacementStatus.Invalid, Place("piece_firepit", 19f));
                Assert.Equal(Player.PlacementStatus.Valid, Place("piece_bench", 19f));
                Assert.Equal(Player.PlacementStatus.Valid, Place("piece_firepit", 21f));
            }
            finally { BossGuard.Enabled = false; }
        }

        [Fact]
        public void Only_allowed_pieces_can_be_built_in_a_dungeon()
        {
            DungeonBuild.Restrict = true;
            // The list text holds Piece_Bench and a trailing separator. Outside a dungeon a
            // firepit is valid; once the player is marked interior it becomes invalid, while the
            // bench, matched without regard to case, stays valid.
            DungeonBuild.SetAllowed("Piece_Bench; ");
            try
            {
                Assert.Equal(Player.PlacementStatus.Valid, Place("piece_firepit", 100f));
                Player.m_localPlayer.m_interior = true;
                Assert.Equal(Player.PlacementStatus.Invalid, Place("piece_firepit", 100f));
                Assert.Equal(Player.PlacementStatus.Valid, Place("piece_bench", 100f));
            }
            finally { DungeonBuild.Restrict = false; }
        }
    }
}
