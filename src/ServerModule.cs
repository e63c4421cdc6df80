/*
 * Enforces the server side of the companion check. OnPeerJoined creates a Session, derives its key
 * and sends the nonce challenge. OnManifest and OnHeartbeat parse the client's replies, run them
 * through Verdict.Evaluate and pass any result to Apply. Tick, given the ZNet instance, times out
 * silent peers and drops sessions whose peer has left. Within this file only Apply kicks or bans,
 * and doing so removes the Session, so later handlers for that uid find no session and stop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static lornetro.Protocol;

namespace lornetro
{
    // Server-side authority: the handshake, verification of the client manifest,
    // the timeout/heartbeat monitor, and applying a Verdict.
    internal static class ServerModule
    {
        // InternalKick is fine for a Verdict kick (Kick and Ban both drop the
        // connection; Ban additionally puts the SteamId on the banlist).
        private static readonly MethodInfo _internalKick = AccessTools.Method(typeof(ZNet), "InternalKick",
            new Type[] { typeof(ZNetPeer) });

        /// <summary>
        /// Only announces the module: it logs how many entries Config.AllowedMods holds and posts a
        /// lifecycle message. No state is set up here.
        /// </summary>
        internal static void Init()
        {
            Plugin.Log.LogInfo($"[{Protocol.PluginName}] server module active. Allowed mods: {Config.AllowedMods.Count}.");
            Discord.PostLifecycle($"{Protocol.PluginName} server online (v{Protocol.PluginVersion}).");
        }

        // ---------------- handshake ----------------

        internal static void OnPeerJoined(ZNet net, ZNetPeer peer)
        {
            // A disabled module, a null peer or a peer with uid 0 gets no session, so no later
            // handler and no Tick pass ever acts on it.
            if (!Config.Enabled.Value || peer == null || peer.m_uid == 0) return;

            // The host name serves both as the admin lookup key and, when present, as the identity
            // mixed into the session key. It is null if the socket is missing or GetHostName
            // throws.
            string host = SafeHostName(peer);

            // Exempt server-admins (by host name) — they get no nonce and are never verified/kicked.
            if (Config.ExemptAdmins.Value && !string.IsNullOrEmpty(host) && net.IsAdmin(host))
            {
                Plugin.Log.LogInfo($"[{Protocol.PluginName}] peer {peer.m_uid} is admin — exempt, silent.");
                return;
            }

            // Create replaces any earlier session under the same uid, so a rejoin starts with
            // fresh counters, flags and announcement history.
            Session s = Sessions.Create(peer.m_uid);
            s.HostName = host;
            s.SteamId = SafeSteamId(peer);
            s.PlayerName = peer.m_playerName ?? "";
            // A fresh 16-byte nonce and salt are drawn on each join, so the session key differs
            // between joins even for the same identity.
            s.Nonce = Crypto.RandomBytes(16);
            s.Salt = Crypto.RandomBytes(16);
            // Both clocks start at join. JoinTime drives the handshake timeout in Tick, and
            // LastHeartbeat drives the missed-heartbeat deadline once the peer is verified.
            s.JoinTime = Time.time;
            s.LastHeartbeat = Time.time;

            // Falls back to the numeric uid as text when no host name is available. The same
            // string is written into the Nonce message below, next to the nonce and salt.
            string identity = host ?? peer.m_uid.ToString();
            s.SessionKey = Crypto.DeriveSessionKey(s.Nonce, s.Salt, identity);

            // The Nonce message carries nonce, salt and identity in that order; the derived
            // session key itself is not written.
            Rpc.SendToClient(peer.m_uid, Protocol.MsgType.Nonce, pkg =>
            {
                pkg.Write(s.Nonce);
                pkg.Write(s.Salt);
                pkg.Write(identity);
            });
            Plugin.Log.LogInfo($"[{Protocol.PluginName}] peer {peer.m_uid} joined — challenge sent, awaiting manifest.");
        }

        /// <summary>
        /// Reads a byte array, a plugin count with guid/version string pairs, the findings block,
        /// then a world count with world names. A uid with no Session entry, such as an exempt
        /// admin or an already removed peer, is ignored.
        /// </summary>
        internal static void OnManifest(long uid, ZPackage inner)
        {
            Session s = Sessions.Get(uid);
            if (s == null) return;

            // Lookups ignore case, so guids differing only in case collapse to one entry holding
            // the later version.
            var reported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var findings = new List<Verdict.Finding>();
            var worlds = new List<string>();
            try
            {
                // Read only to advance past it; its value is not checked here.
                inner.ReadByteArray(); // self hash
                int np = inner.ReadInt();
                for (int i = 0; i < np; i++)
                {
                    string guid = inner.ReadString();
                    string ver = inner.ReadString();
                    reported[guid] = ver;
                }
                ReadFindings(inner, findings);
                int nw = inner.ReadInt();
                for (int i = 0; i < nw; i++) worlds.Add(inner.ReadString());
            }
            catch (Exception ex)
            {
                // A read failure leaves Verified false, so the session stays pending and Tick
                // applies MissingCompanion once the handshake timeout passes.
                Plugin.Log.LogWarning($"[{Protocol.PluginName}] malformed manifest from {uid}: {ex.Message}");
                return;
            }

            // Set before the verdict is applied, so even a flagged or log-only peer stops counting
            // toward the handshake timeout and enters heartbeat monitoring.
            s.Verified = true;
            s.LastHeartbeat = Time.time;

            // Character exclusivity — worlds other than this one become a ForeignCharacter finding.
            AddForeignCharacterFinding(worlds, findings);

            // Mod-set problems take precedence: if the mod check fails, the findings do not decide
            // the action.
            Verdict.Result v = Verdict.Evaluate(reported, findings);

            // Surface (log + Discord) audited findings that did not decide the action.
            AuditSecondary(s, findings, v);

            // A null Type means Evaluate found nothing. A found type whose configured action is
            // Allow is also reported as clean here.
            if (v.Action == Config.Action.Allow || v.Type == null)
                Plugin.Log.LogInfo($"[{Protocol.PluginName}] peer {uid} ({s.PlayerName}) verified clean.");
            else
                Apply(s, v);

            // Push the server settings only if the session survived the verdict.
            if (Sessions.Get(uid) != null) PushConfig(uid, s.SessionKey);
        }

        /// <summary>
        /// Reads a counter int followed by the findings block. A malformed beat is dropped silently
        /// and updates nothing, so the missed-heartbeat deadline keeps running.
        /// </summary>
        internal static void OnHeartbeat(long uid, ZPackage inner)
        {
            Session s = Sessions.Get(uid);
            if (s == null) return;

            int counter;
            var findings = new List<Verdict.Finding>();
            try
            {
                counter = inner.ReadInt();
                ReadFindings(inner, findings);
            }
            catch { return; }

            // Replay check: the per-peer counter must be strictly increasing — a replayed
            // beat carries a stale counter.
            if (counter <= s.LastCounter)
            {
                // The counter is compared before it is stored, so a failing beat leaves
                // LastCounter and LastHeartbeat unchanged. Example: after beat 7, a beat carrying
                // 7 or 5 fails here.
                Apply(s, new Verdict.Result
                {
                    Type = "HeartbeatFail", Action = Config.ActHeartbeatFail.Value, Confidence = "single",
                    Detail = $"counter regressed ({counter} <= {s.LastCounter})"
                });
                return;
            }

            s.LastCounter = counter;
            s.LastHeartbeat = Time.time;
            // Resetting to 0 re-arms the missed-heartbeat check in Tick after it has fired.
            s.MissedHeartbeats = 0;

            // Passing null plugins skips the mod check, so on beats only the findings are judged.
            Verdict.Result v = Verdict.Evaluate(null, findings);
            AuditSecondary(s, findings, v);
            if (v.Type != null && v.Action != Config.Action.Allow) Apply(s, v);
        }

        /// <summary>
        /// These five categories get audit-styled posts in Apply and are surfaced by
        /// AuditSecondary. StateAnomaly and ProcessMatch are not among them.
        /// </summary>
        private static bool IsAuditedType(string type)
        {
            return type == "ForeignHarmony" || type == "InjectedAssembly"
                || type == "ForeignCharacter" || type == "ImpostorAssembly" || type == "OrphanBehaviour";
        }

        // Log (+ once-per-session Discord) every finding that was NOT the act, so a detection
        // still surfaces — just without removing the player.
        private static void AuditSecondary(Session s, List<Verdict.Finding> findings, Verdict.Result primary)
        {
            if (findings == null) return;
            string utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var f in findings)
            {
                string t = f.Cat.ToString();
                if (!IsAuditedType(t)) continue;
                // Only the finding that became the verdict is skipped, matched by type and detail.
                // When Evaluate returned Allow, Type is null and every audited finding is
                // surfaced.
                if (t == primary?.Type && f.Detail == primary.Detail) continue; // this one IS the act
                // Example: the same finding repeated in every heartbeat is logged and posted only
                // the first time in a session.
                if (!s.AnnounceOnce(t, f.Detail)) continue;

                // Recorded with action Flag whatever is configured for its type, since it is only
                // surfaced here and not acted on.
                ViolationLog.Write(utc, s.SteamId, s.PlayerName, t, "single", "Flag", f.Detail);
                Plugin.Log.LogWarning($"[{Protocol.PluginName}] flag {s.PlayerName} ({s.SteamId}): {t} — {f.Detail}");
                Discord.PostAudit(ts, s.PlayerName, s.SteamId, t, f.Detail, "flagged for review");
            }
        }

        /// <summary>
        /// First removes sessions whose peer is gone, then applies at most one timeout per session
        /// per pass. The handshake branch continues, so a session that has just timed out is not
        /// also checked for heartbeats.
        /// </summary>
        internal static void Tick(ZNet net)
        {
            if (net == null) return;
            float now = Time.time;
            int handshakeTimeout = Config.HandshakeTimeoutSeconds.Value;
            // Example: an interval of 10 s with MaxMissedHeartbeats 2 gives 30 s of silence before
            // HeartbeatFail.
            float deadline = Config.HeartbeatIntervalSeconds.Value * (Config.MaxMissedHeartbeats.Value + 1);

            // live peer set, to drop sessions whose peer has gone
            var live = new HashSet<long>();
            foreach (ZNetPeer p in net.GetPeers()) if (p != null) live.Add(p.m_uid);

            // Iterates a copy, so calls to Sessions.Remove here or inside Apply do not disturb the
            // loop.
            foreach (Session s in Sessions.Snapshot())
            {
                // A peer that left before any verdict simply loses its session; nothing is logged.
                if (!live.Contains(s.PeerUid)) { Sessions.Remove(s.PeerUid); continue; }

                // Each verdict that keeps the peer is applied once: the time-out once a session,
                // the missed heartbeats once until a beat resets MissedHeartbeats.
                if (!s.Verified && !s.TimedOut && now - s.JoinTime > handshakeTimeout)
                {
                    // The flag is set before Apply, so an action that keeps the peer, such as Flag
                    // or Log, is not re-applied on every later tick.
                    s.TimedOut = true;
                    Apply(s, new Verdict.Result
                    {
                        Type = "MissingCompanion", Action = Config.ActMissingCompanion.Value, Confidence = "single",
                        Detail = "no valid manifest before timeout"
                    });
                    continue;
                }
                if (s.Verified && s.MissedHeartbeats == 0 && now - s.LastHeartbeat > deadline)
                {
                    // A nonzero value marks the failure as applied; only a valid heartbeat, which
                    // resets it to 0, lets it fire again.
                    s.MissedHeartbeats = Config.MaxMissedHeartbeats.Value + 1;
                    Apply(s, new Verdict.Result
                    {
                        Type = "HeartbeatFail", Action = Config.ActHeartbeatFail.Value, Confidence = "single",
                        Detail = $"no heartbeat for {now - s.LastHeartbeat:F0}s"
                    });
                }
            }
        }

        // ---------------- server config push ----------------

        internal static void PushConfig(long uid, byte[] key)
        {
            // The write order is the ConfigPush layout: signature count and strings, then the
            // animation-cancel, dungeon, BlockPrintSeed and boss-altar settings. Null string
            // settings are sent as empty strings. The session key is handed to SendToClient
            // together with the payload.
            Rpc.SendToClient(uid, Protocol.MsgType.ConfigPush, pkg =>
            {
                pkg.Write(Config.Signatures.Count);
                foreach (string sig in Config.Signatures) pkg.Write(sig);
                pkg.Write(Config.PreventAnimationCancel.Value);
                pkg.Write(Config.AnimCancelRecoverySeconds.Value);
                pkg.Write(Config.RestrictDungeonBuilding.Value);
                pkg.Write(Config.DungeonAllowedPieces.Value ?? "");
                pkg.Write(Config.BlockPrintSeed.Value);
                pkg.Write(Config.BlockBuildNearBossAltar.Value);
                pkg.Write(Config.BossAltarNoBuildRadius.Value);
                pkg.Write(Config.BossAltarBlockedPieces.Value ?? "");
            }, key);
        }

        // ---------------- verdict ----------------

        internal static void Apply(Session s, Verdict.Result v)
        {
            // Every verdict is first written to the violation log, whatever its action. Actions
            // without a case below, such as Allow, stop there.
            string utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            ViolationLog.Write(utc, s.SteamId, s.PlayerName, v.Type, v.Confidence, v.Action.ToString(), v.Detail);

            bool audited = IsAuditedType(v.Type); // deep-inspection types → dedicated, audit-styled posts

            switch (v.Action)
            {
                case Config.Action.Log:
                    break;
                case Config.Action.Warn:
                case Config.Action.Flag:
                    // Warn and Flag behave alike: each type and detail pair is logged, and for
                    // audited types posted, once per session. The peer stays connected and the
                    // session is kept.
                    if (s.AnnounceOnce(v.Type, v.Detail))
                    {
                        Plugin.Log.LogWarning($"[{Protocol.PluginName}] flag {s.PlayerName} ({s.SteamId}): {v.Type} — {v.Detail}");
                        if (audited) Discord.PostAudit(ts, s.PlayerName, s.SteamId, v.Type, v.Detail, "flagged for review");
                    }
                    break;
                case Config.Action.Kick:
                case Config.Action.Ban:
                    // Ban only when AutoBanDetections is on and the action is Ban or the finding
                    // is a detection; otherwise kick.
                    bool doBan = Config.AutoBanDetections.Value && (v.Action == Config.Action.Ban || v.Detection);
                    // Example: a ModMismatch with action Kick is never a ban, since Detection is
                    // false. A StateAnomaly with action Kick becomes a ban when AutoBanDetections
                    // is on.
                    if (audited) Discord.PostAudit(ts, s.PlayerName, s.SteamId, v.Type, v.Detail, doBan ? "banned" : "kicked");
                    else Discord.PostDetection(ts, s.PlayerName, s.SteamId, v.Type, v.Detail);
                    if (doBan)
                    {
                        Plugin.Log.LogWarning($"[{Protocol.PluginName}] banning {s.PlayerName} ({s.SteamId}): {v.Type}.");
                        BanPeer(s);
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[{Protocol.PluginName}] kicking {s.PlayerName} ({s.SteamId}): {v.Type}.");
                        KickPeer(s.PeerUid);
                    }
                    // Removing the session makes later manifests and heartbeats from this uid
                    // no-ops. It also stops OnManifest from pushing config.
                    Sessions.Remove(s.PeerUid);
                    break;
            }
        }

        /// <summary>
        /// Does nothing when there is no ZNet instance, the peer is no longer connected, or
        /// InternalKick was not found by reflection.
        /// </summary>
        private static void KickPeer(long uid)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            ZNetPeer peer = net.GetPeer(uid);
            if (peer != null && _internalKick != null) _internalKick.Invoke(net, new object[] { peer });
        }

        // Put the bad actor on the server banlist and drop the connection.
        private static void BanPeer(Session s)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            // A failed ban is only logged; the kick below still runs.
            try { net.Ban(s.SteamId); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[{Protocol.PluginName}] ban of {s.PlayerName} ({s.SteamId}) failed: {ex.Message}"); }
            KickPeer(s.PeerUid); // the banned peer may already be gone; kick is best-effort
        }

        /// <summary>
        /// Block layout: an int count, then a category byte and a detail string per finding. A
        /// truncated block throws, and both callers catch it. A byte outside FindingCat matches no
        /// case in Verdict.Evaluate.
        /// </summary>
        private static void ReadFindings(ZPackage inner, List<Verdict.Finding> outList)
        {
            int n = inner.ReadInt();
            for (int i = 0; i < n; i++)
            {
                FindingCat cat = (FindingCat)inner.ReadByte();
                string detail = inner.ReadString();
                outList.Add(new Verdict.Finding { Cat = cat, Detail = detail });
            }
        }

        // Emits a ForeignCharacter finding for any host world the player has played on
        // that isn't this world. Only active with Config.ExclusiveCharacter on the server.
        private static void AddForeignCharacterFinding(List<string> worlds, List<Verdict.Finding> findings)
        {
            // Adds nothing when the setting is off, no worlds were reported, or the current world
            // name cannot be read.
            if (!Config.ExclusiveCharacter.Value) return;
            if (worlds == null || worlds.Count == 0) return;
            string current = null;
            try { current = ZNet.instance?.GetWorldName(); } catch { }
            if (string.IsNullOrEmpty(current)) return;

            var foreign = new List<string>();
            foreach (string w in worlds)
                if (!string.IsNullOrEmpty(w) && !string.Equals(w, current, StringComparison.OrdinalIgnoreCase))
                    foreign.Add(w);
            if (foreign.Count == 0) return;

            // Example: reported worlds A, Home, B, C, D, E, F while on world home give six foreign
            // worlds. The detail lists A, B, C, D, E and an ellipsis. The comparison ignores case.
            int show = Math.Min(foreign.Count, 5);
            string list = string.Join(", ", foreign.GetRange(0, show).ToArray());
            if (foreign.Count > show) list += ", …";
            findings.Add(new Verdict.Finding
            {
                Cat = FindingCat.ForeignCharacter,
                Detail = $"non-exclusive character — has played {foreign.Count} outside world(s): {list}"
            });
        }

        private static string SafeHostName(ZNetPeer peer)
        {
            try { return peer?.m_socket?.GetHostName(); } catch { return null; }
        }

        /// <summary>
        /// Returns the host name when one is available, else the uid as text. This string is the
        /// ban key passed to ZNet.Ban.
        /// </summary>
        private static string SafeSteamId(ZNetPeer peer)
        {
            string name = SafeHostName(peer);
            if (name == null) name = peer?.m_uid.ToString() ?? "unknown";
            return name;
        }
    }
}
