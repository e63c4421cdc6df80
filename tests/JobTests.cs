/*
 * Drives each job of the plug-in end to end through Host. A peer joins with Host.Join, Host.Pump
 * carries its challenge and replies between the two roles, Host.Frame runs frames and Host.Run
 * runs console lines. HostTest's constructor resets shared state before every test, because all
 * tests share one loaded plug-in and one server ZNet and never run in parallel. For the same
 * reason, tests that change a Config value, a file or a list restore it in a finally block.
 * Outcomes are read from the peers ZNet still holds, from Sessions, and from the violations log,
 * whose tab-separated lines carry host, player, category, action and detail.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Bootstrap;
using HarmonyLib;
using lornetro;
using UnityEngine;
using Xunit;

namespace tests
{
    // One test a job of the plan, through the plug-in as the host loads and joins it.
    public class JobTests : HostTest
    {
        [Fact]
        public void Start_binds_loads_patches_and_takes_the_server_role()
        {
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Protocol.PluginGuid].Instance);
            // Loading writes the config file with its defaults and seeds allowed_mods.txt with the
            // plug-in's own guid at its version, both under Host.ConfigDir.
            Assert.Contains("HandshakeTimeoutSeconds = 30", File.ReadAllText(Path.Combine(Host.ConfigDir, "com.callemex.lornetro.cfg")));
            Assert.Contains("com.callemex.lornetro=0.9.0", File.ReadAllText(Path.Combine(Host.ConfigDir, "lornetro", "allowed_mods.txt")));
            // Harmony names the plug-in as an owner of a patch on ZNet.Update, which is how
            // Host.Frame reaches the plug-in's per-frame code. ZNet's own Update does nothing
            // here: m_port was never set, so Awake returned before creating a listener or a server
            // socket.
            Assert.Contains(Protocol.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "Update")).Owners);
            Assert.True(Terminal.commands.ContainsKey("lanvaro"));
        }

        [Fact]
        public void Handshake_verifies_a_clean_client_and_pushes_the_settings()
        {
            // The value is changed before the handshake so it can be seen arriving on the client
            // side; the finally puts back 0.75, the recovery window the emote guard test counts
            // on.
            Config.AnimCancelRecoverySeconds.Value = 0.5f;
            try
            {
                // Join only queues the challenge; Pump carries it to the client side and each
                // reply back until the queue is empty, while Output captures what the plug-in
                // printed.
                long uid = Host.Join("Alice", "76561");
                string log = Host.Output(() => Host.Pump(uid));
                Assert.Contains("verified clean", log);
                Assert.True(Sessions.Get(uid).Verified);
                // RecoveryWindow is read in the same process on the client side, so 0.5 shows the
                // pushed settings were applied there.
                Assert.Equal(0.5f, AntiAnimCancel.RecoveryWindow);
            }
            finally { Config.AnimCancelRecoverySeconds.Value = 0.75f; }
        }

        [Fact]
        public void Mod_list_check_kicks_a_client_missing_a_required_mod()
        {
            // A required mod at version 1.0 that nothing in this process provides makes the next
            // verification fail the mod-list check.
            Host.Run(Plugin.Role.Server, "lanvaro allow add some.mod 1.0");
            try
            {
                long uid = Host.Verified();
                // Dropping a peer joined with a null socket only removes it from the peer list,
                // since Send returns at once without a TCP client; GetPeer then returns null.
                Assert.Null(Host.Net.GetPeer(uid));
                Assert.Contains("ModMismatch\tsingle\tKick\tMissing required mod: some.mod", Host.Violations);
            }
            finally { Host.Run(Plugin.Role.Server, "lanvaro allow remove some.mod"); }
        }

        [Fact]
        public void Heartbeats_keep_a_client_while_its_counter_rises()
        {
            long uid = Host.Verified();
            // Each client frame moves game time on by 10 s and sends one heartbeat; after the pump
            // the session holds counter 1, then 2.
            for (int beat = 1; beat <= 2; beat++)
            {
                Host.Frame(Plugin.Role.Client, 10f);
                Host.Pump(uid);
                Assert.Equal(beat, Sessions.Get(uid).LastCounter);
            }
            // A server frame 30 s after the last beat still keeps the peer, whereas the Tick rule
            // test shows that 41 s without a beat gets one kicked.
            Host.Frame(Plugin.Role.Server, 30f);
            Assert.NotNull(Host.Net.GetPeer(uid));
        }

        [Fact]
        public void Client_scans_find_nothing_on_a_clean_client_and_god_mode_gets_it_kicked()
        {
            var findings = new System.Collections.Generic.List<Verdict.Finding>();
            // The assembly scan must add no finding for the assemblies loaded in this process as
            // it stands.
            ScanAssembly.Collect(findings);
            Assert.Empty(findings);
            long uid = Host.Verified();
            // God mode on the local player is the state the next client heartbeat reports; the
            // server then kicks with a StateAnomaly line.
            Player.m_localPlayer.m_godMode = true;
            Host.Frame(Plugin.Role.Client, 10f);
            Host.Pump(uid);
            Assert.Null(Host.Net.GetPeer(uid));
            Assert.Contains("StateAnomaly\tsingle\tKick\tgod mode", Host.Violations);
        }

        [Fact]
        public void Exclusive_character_flags_worlds_other_than_the_servers()
        {
            Config.ExclusiveCharacter.Value = true;
            try
            {
                var stats = new PlayerProfile.PlayerStats();
                // Midgard is the world Host gave the server, so only Elsewhere counts, which makes
                // the detail read 1 outside world.
                stats.m_knownWorlds["Midgard"] = 1f;
                stats.m_knownWorlds["Elsewhere"] = 1f;
                Game.instance.m_playerProfile.m_playerStats.Add(stats);
                long uid = Host.Verified();
                // The Flag action writes the log line but keeps the peer connected.
                Assert.NotNull(Host.Net.GetPeer(uid));
                Assert.Contains("ForeignCharacter\tsingle\tFlag\tnon-exclusive character — has played 1 outside world(s): Elsewhere", Host.Violations);
            }
            finally { Config.ExclusiveCharacter.Value = false; }
        }

        [Fact]
        public void Verdict_ban_with_AutoBanDetections_puts_the_player_on_the_ban_list()
        {
            Config.AutoBanDetections.Value = true;
            try
            {
                long uid = Host.Verified("Mallory", "666");
                // The verdict is built from a single StateAnomaly finding with no mod list; with
                // AutoBanDetections on, the peer is dropped and its host 666, not its name,
                // becomes a line of bannedlist.txt.
                ServerModule.Apply(Sessions.Get(uid), Verdict.Evaluate(null, new() { new Verdict.Finding { Cat = Protocol.FindingCat.StateAnomaly, Detail = "ghost mode" } }));
                Assert.Null(Host.Net.GetPeer(uid));
                Assert.Contains("666", File.ReadAllLines("bannedlist.txt"));
                Assert.Contains("666\tMallory\tStateAnomaly\tsingle\tKick\tghost mode", Host.Violations);
            }
            finally { Config.AutoBanDetections.Value = false; }
        }

        [Fact]
        public void Server_console_lanvaro_status_lists_the_peers()
        {
            Host.Verified("Alice", "76561");
            // Verified leaves exactly one tracked peer, listed by the server with its host and
            // session flag.
            string output = Host.Run(Plugin.Role.Server, "lanvaro status");
            Assert.Contains("1 tracked peers", output);
            Assert.Contains("Alice (76561) verified=True", output);
        }

        [Fact]
        public void Remote_admin_runs_an_admins_command_on_the_server_and_shows_the_reply()
        {
            File.WriteAllText("adminlist.txt", "admin-1\n");
            // Root's host is on the admin list, so Join starts no challenge, as the admin rule
            // test checks.
            long uid = Host.Join("Root", "admin-1");
            // On the client the command is queued as a routed package; the pump runs it on the
            // server and brings the reply back, compared here with line breaks reduced to \n.
            Host.Run(Plugin.Role.Client, "lanvaro list");
            string output = Host.Output(() => Host.Pump(uid));
            Assert.Contains("Required mods:\n  com.callemex.lornetro = 0.9.0", output.Replace("\r", ""));
        }

        [Fact]
        public void Settings_push_on_reload_reaches_the_client()
        {
            long uid = Host.Verified();
            string cfg = Path.Combine(Host.ConfigDir, "com.callemex.lornetro.cfg");
            string before = File.ReadAllText(cfg);
            try
            {
                // The file on disk is rewritten and 'lanvaro reload' makes the server read it and
                // push the settings. Through the pump the client then turns SeedGuard off and
                // keeps the piece name in lower case, 'Torch' becoming 'torch'.
                File.WriteAllText(cfg, before.Replace("BlockPrintSeed = True", "BlockPrintSeed = False").Replace("DungeonAllowedPieces = ", "DungeonAllowedPieces = Torch"));
                Host.Run(Plugin.Role.Server, "lanvaro reload");
                Host.Pump(uid);
                Assert.False(SeedGuard.Enabled);
                Assert.Equal(new[] { "torch" }, DungeonBuild.Allowed);
            }
            finally
            {
                // Restores the file and reloads the lists so later tests see the defaults again.
                File.WriteAllText(cfg, before);
                Config.LoadLists();
            }
        }

        [Fact]
        public void Guards_refuse_an_emote_during_an_attack_and_its_recovery_window()
        {
            Player p = Player.m_localPlayer;
            // The attack starts now and lasts 1 s. At 1.5 s it is done, but the 0.75 s recovery
            // window ends at 1.75 s, so the emote is refused. At 1.8 s the window is over and the
            // emote starts.
            p.m_currentAttack = new Attack { m_startTime = Time.time, m_duration = 1f };
            Assert.False(p.StartEmote("wave"));
            Time.time += 1.5f; // done, 0.5 s into the 0.75 s recovery window
            Assert.False(p.StartEmote("wave"));
            Time.time += 0.3f;
            Assert.True(p.StartEmote("wave"));
        }

        [Fact]
        public void Discord_gets_a_post_when_a_verdict_kicks()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the port
            // can be handed to DiscordWebhook, whose second argument collects each body it
            // receives.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var bodies = new BlockingCollection<string>();
            new DiscordWebhook(port, bodies.Add).Start();
            Config.DiscordWebhookUrl.Value = $"http://127.0.0.1:{port}/";
            try
            {
                long uid = Host.Verified("Eve", "777");
                ServerModule.Apply(Sessions.Get(uid), new Verdict.Result { Type = "ProcessMatch", Action = Config.Action.Kick, Detail = "sig 'x'" });
                // Waits up to 10 000 ms for a body to arrive.
                Assert.True(bodies.TryTake(out string body, 10000));
                Assert.Contains("Eve (777)", body);
                Assert.Contains("ProcessMatch", body);
            }
            finally { Config.DiscordWebhookUrl.Value = ""; }
        }

        [Fact]
        public void Transport_drops_a_packet_with_a_bad_tag()
        {
            long uid = Host.Join("Alice", "76561");
            // Join queues the server's first package for the client. Its last byte belongs to the
            // tag written after the body, as in the wire-version test, so flipping its lowest bit
            // must make the client drop the package and set no session key.
            var (_, method, pkg) = ZRoutedRpc.instance.m_pending.Dequeue();
            byte[] data = pkg.GetArray();
            data[^1] ^= 1;
            Plugin.CurrentRole = Plugin.Role.Client;
            string log = Host.Output(() => ZRoutedRpc.instance.HandleRoutedRPC(ZRoutedRpc.instance.m_id, method, new ZPackage(data)));
            Assert.Contains("dropped packet with bad tag", log);
            Assert.Null(ClientModule.SessionKey);
        }
    }
}
