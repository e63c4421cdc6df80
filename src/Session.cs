/*
 * Holds per-peer verification state, plus a locked table of these states keyed by peer uid that
 * the handshake, heartbeat and Tick code share. Only the table is guarded by the lock; the Session
 * fields themselves are read and written without it.
 */
using System.Collections.Generic;

namespace lornetro
{
    internal class Session
    {
        internal long PeerUid;
        internal string HostName;   // GetHostName() — server-side identity for exemption + signing
        internal string SteamId;    // ban key
        internal string PlayerName;
        internal byte[] Nonce;
        internal byte[] Salt;
        internal byte[] SessionKey;
        internal float JoinTime;
        internal float LastHeartbeat;
        internal int MissedHeartbeats;
        internal bool Verified;
        internal bool TimedOut;

        /// <summary>
        /// Returns true only the first time a type and detail pair is seen in this session, and
        /// false on every repeat.
        /// </summary>
        internal bool AnnounceOnce(string type, string detail) => _announced.Add(type + "|" + detail);
        /// <summary>
        /// Starts at -1, so a first heartbeat carrying 0 is accepted.
        /// </summary>
        internal int LastCounter = -1;

        private readonly HashSet<string> _announced = new HashSet<string>();
    }

    internal static class Sessions
    {
        private static readonly Dictionary<long, Session> _byUid = new Dictionary<long, Session>();
        private static readonly object _gate = new object();

        internal static Session Create(long uid)
        {
            lock (_gate)
            {
                var s = new Session { PeerUid = uid };
                _byUid[uid] = s;
                return s;
            }
        }

        internal static Session Get(long uid)
        {
            lock (_gate)
            {
                _byUid.TryGetValue(uid, out Session s);
                return s;
            }
        }

        internal static void Remove(long uid)
        {
            lock (_gate) { _byUid.Remove(uid); }
        }

        internal static byte[] KeyFor(long uid)
        {
            // Returns null when no session exists for the uid.
            lock (_gate) { return _byUid.TryGetValue(uid, out Session s) ? s.SessionKey : null; }
        }

        internal static List<Session> Snapshot()
        {
            // Returns a copy, so callers can remove sessions while iterating it.
            lock (_gate) return new List<Session>(_byUid.Values);
        }

        internal static int Count { get { lock (_gate) return _byUid.Count; } }
    }
}
