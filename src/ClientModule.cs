/*
 * Runs the client side of the session. Init clears the session state and registers a `lanvaro`
 * command that forwards its text to the server. OnNonce derives SessionKey from the server's
 * nonce, salt and identity, then sends a manifest at once: a self hash, plugin GUIDs with
 * versions, scan findings and known world names. Tick is a no-op until a key exists; after that it
 * sends a heartbeat every 10 seconds with a rising counter and fresh findings. OnConfigPush
 * applies server settings to the other client modules, and every outgoing packet is passed
 * SessionKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace lornetro
{
    // Client logic: respond to NONCE with MANIFEST, then send HEARTBEATs on a timer.
    internal static class ClientModule
    {
        /// <summary>
        /// Null until a challenge is handled. Marked volatile, so a write on one thread is seen by
        /// reads on other threads.
        /// </summary>
        internal static volatile byte[] SessionKey;
        /// <summary>
        /// Incremented before each heartbeat, so the first heartbeat after Init carries 1.
        /// </summary>
        private static int _counter;
        private static float _lastBeat;
        private const float BeatInterval = 10f;
        private static bool _cmdRegistered;

        internal static void Init()
        {
            // Resetting the key and counter makes a new connection wait for its own challenge and
            // restart the counter.
            SessionKey = null;
            _counter = 0;
            _lastBeat = 0f;
            RegisterInGameCommand();
            Plugin.Log.LogInfo("[lornetro] client module active — awaiting challenge.");
        }

        // In-game `lanvaro <...>` client command — forwards the command line to the server.
        private static void RegisterInGameCommand()
        {
            if (_cmdRegistered)
            {
                return;
            }
            try
            {
                new Terminal.ConsoleCommand("lanvaro", "lornetro admin (sent to server)",
                    (Terminal.ConsoleEventArgs args) => {
                        // Everything after the command word is sent as one string; a bare
                        // `lanvaro` sends `status`. The send is attempted even if no key exists
                        // yet.
                        string cmd = args.Args.Length > 1
                            ? string.Join(" ", args.Args.Skip(1))
                            : "status";
                        Rpc.SendToServer(Protocol.MsgType.AdminCmd,
                            (ZPackage pkg) => pkg.Write(cmd), SessionKey);
                        args.Context?.AddString("lornetro: sent to server…");
                    },
                    false, false, false, false, false, false, null, false, false, true);
                _cmdRegistered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[lornetro] client command register failed: " + e.Message);
            }
        }

        // Payload: nonce, salt, identity.
        internal static void OnNonce(ZPackage inner)
        {
            try
            {
                // The read order must match the server's write order: nonce, salt, then identity.
                byte[] nonce = inner.ReadByteArray();
                byte[] salt = inner.ReadByteArray();
                string identity = inner.ReadString();
                // If any read or the derivation throws, the assignment is skipped and the previous
                // key stays in place.
                SessionKey = Crypto.DeriveSessionKey(nonce, salt, identity);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[lornetro] bad nonce: " + e.Message);
                return;
            }

            // First manifest right away, before the first heartbeat.
            var findings = new List<Verdict.Finding>();
            RunScans(findings);
            // Manifest layout: self hash, then the plugin count and its pairs, then the findings,
            // then the world count and names.
            byte[] selfHash = SelfHash.Compute();
            Dictionary<string, string> plugins = CollectPlugins();
            string[] worlds = CollectKnownWorlds();
            Rpc.SendToServer(Protocol.MsgType.Manifest, (ZPackage pkg) => {
                pkg.Write(selfHash);
                pkg.Write(plugins.Count);
                foreach (var kv in plugins)
                {
                    pkg.Write(kv.Key);
                    pkg.Write(kv.Value);
                }
                WriteFindings(pkg, findings);
                pkg.Write(worlds.Length);
                foreach (string w in worlds)
                {
                    pkg.Write(w);
                }
            }, SessionKey);
            // Stamping the beat time here delays the first heartbeat by a full interval after the
            // manifest.
            _lastBeat = Time.time;
            Plugin.Log.LogInfo(string.Format("[lornetro] manifest sent ({0} mods, {1} findings, {2} known worlds).",
                plugins.Count, findings.Count, worlds.Length));
        }

        // S2C config push: Signatures, AntiAnimCancel, DungeonBuild (restrict + allowed
        // prefab list), SeedGuard (enable), BossGuard (enable + radius + blocked fragments).
        // Wire layout must stay in lockstep with ServerModule.PushConfig.
        internal static void OnConfigPush(ZPackage inner)
        {
            try
            {
                // The packet's count sizes the array; a negative count throws and ends up in the
                // catch below.
                int count = inner.ReadInt();
                string[] sigs = new string[count];
                // Signatures are applied only after all of them are read. A failure later in the
                // packet is logged, and any fields assigned before it keep their new values.
                for (int i = 0; i < count; i++)
                {
                    sigs[i] = inner.ReadString();
                }
                ScanProcess.Signatures = sigs;
                AntiAnimCancel.Enabled = inner.ReadBool();
                AntiAnimCancel.RecoveryWindow = inner.ReadSingle();
                DungeonBuild.Restrict = inner.ReadBool();
                DungeonBuild.SetAllowed(inner.ReadString());
                SeedGuard.Enabled = inner.ReadBool();
                BossGuard.Enabled = inner.ReadBool();
                BossGuard.Radius = inner.ReadSingle();
                BossGuard.SetBlocked(inner.ReadString());
                Plugin.Log.LogInfo($"[lornetro] received {count} signatures; " +
                    $"anti-anim-cancel={(AntiAnimCancel.Enabled ? "on" : "off")} ({AntiAnimCancel.RecoveryWindow:0.##}s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[lornetro] bad config push: " + e.Message);
            }
        }

        internal static void Tick()
        {
            if (SessionKey == null)
            {
                return;
            }
            // With the manifest at t=100, a tick at 105 returns early and a tick at 110 sends.
            if (Time.time - _lastBeat < BeatInterval)
            {
                return;
            }
            _lastBeat = Time.time;
            var findings = new List<Verdict.Finding>();
            RunScans(findings);
            // Copied into a local so the packet-writing lambda writes this beat's value.
            int counter = ++_counter;
            Rpc.SendToServer(Protocol.MsgType.Heartbeat, (ZPackage pkg) => {
                pkg.Write(counter);
                WriteFindings(pkg, findings);
            }, SessionKey);
        }

        private static void RunScans(List<Verdict.Finding> findings)
        {
            ScanAssembly.Collect(findings);
            ScanState.Collect(findings);
            ScanProcess.Collect(findings);
        }

        private static Dictionary<string, string> CollectPlugins()
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in Chainloader.PluginInfos)
                {
                    BepInEx.BepInPlugin meta = kv.Value?.Metadata;
                    if (meta != null)
                    {
                        // Keys ignore case, so GUIDs that differ only in case merge into one
                        // entry, and the last one wins. A null version is reported as "0".
                        dict[meta.GUID] = meta.Version?.ToString() ?? "0";
                    }
                }
            }
            catch
            {
            }
            return dict;
        }

        private static string[] CollectKnownWorlds()
        {
            // World names from every stats entry on the profile are merged, ignoring case and
            // skipping empty names.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                PlayerProfile prof = Game.instance?.GetPlayerProfile();
                if (prof?.m_playerStats != null)
                {
                    foreach (PlayerProfile.PlayerStats s in prof.m_playerStats)
                    {
                        if (s?.m_knownWorlds != null)
                        {
                            foreach (string w in s.m_knownWorlds.Keys)
                            {
                                if (!string.IsNullOrEmpty(w))
                                {
                                    set.Add(w);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[lornetro] known-worlds read error: " + e.Message);
            }
            return set.ToArray();
        }

        private static void WriteFindings(ZPackage pkg, List<Verdict.Finding> findings)
        {
            pkg.Write(findings.Count);
            foreach (Verdict.Finding f in findings)
            {
                // The category goes out as a single byte, and a null detail is sent as an empty
                // string.
                pkg.Write((byte)f.Cat);
                pkg.Write(f.Detail ?? "");
            }
        }
    }
}
