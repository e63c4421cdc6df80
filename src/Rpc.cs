using HarmonyLib;
using System;
using System.Reflection;

namespace lornetro
{
    // Transport for every message between client and server. Two routed RPCs are registered:
    // talravik_gpsync_a carries client → server traffic, talravik_gpsync_b carries server → client traffic.
    //
    // Packet layout: [byte[] body][byte[] HMAC tag over body]
    //     body = [byte wire version][byte Protocol.MsgType][payload...]
    internal static class Rpc
    {
        /// <summary>
        /// Sent as the first byte of every body; a receiver with a different value drops the whole
        /// packet, so both sides must be built with the same number.
        /// </summary>
        private const byte WireVersion = Protocol.WireVersion;

        private static bool s_registered;

        internal static void Register()
        {
            // Registering the same RPC names twice on one instance is avoided; Reset clears this
            // flag so a new session can register again.
            if (s_registered) return;
            // Nothing to register on yet; a later call retries because the flag stays false.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(Protocol.RpcClientToServer, OnClientToServer);
            ZRoutedRpc.instance.Register<ZPackage>(Protocol.RpcServerToClient, OnServerToClient);
            s_registered = true;
            Plugin.Log.LogInfo($"[{Plugin.ModName}] transport registered ({Protocol.RpcClientToServer}, {Protocol.RpcServerToClient}).");
        }

        // Allows registration again on a fresh session.
        internal static void Reset() { s_registered = false; }

        // ─── Send: pick the right direction and the right addressing ───
        internal static void SendToServer(Protocol.MsgType type, Action<ZPackage> writeBody, byte[] key = null)
        {
            var z = ZRoutedRpc.instance;
            // Without the reflected method there is no way to address the server, so the message
            // is silently not sent.
            if (z == null || _getServerPeerID == null) return;
            long serverUid = (long)_getServerPeerID.Invoke(z, null);
            ZPackage pkg = Build(type, writeBody, key);
            z.InvokeRoutedRPC(serverUid, Protocol.RpcClientToServer, pkg);
        }

        internal static void SendToClient(long peerUid, Protocol.MsgType type, Action<ZPackage> writeBody, byte[] key = null)
        {
            var z = ZRoutedRpc.instance;
            // Zero is not a valid peer; such calls do nothing.
            if (z == null || peerUid == 0) return;
            ZPackage pkg = Build(type, writeBody, key);
            z.InvokeRoutedRPC(peerUid, Protocol.RpcServerToClient, pkg);
        }

        // Writes the body, then the HMAC tag computed over it with the given key.
        private static ZPackage Build(Protocol.MsgType type, Action<ZPackage> writeBody, byte[] key)
        {
            var inner = new ZPackage();
            inner.Write(WireVersion);
            inner.Write((byte)type);
            writeBody?.Invoke(inner);
            // The tag covers exactly these bytes, version and type included, so a changed type
            // byte fails verification.
            byte[] body = inner.GetArray();
            var envelope = new ZPackage();
            envelope.Write(body);
            envelope.Write(Crypto.Hmac(body, key));
            return envelope;
        }

        // Returns the inner ZPackage or null if framing is wrong or the tag doesn't verify.
        private static ZPackage Open(ZPackage pkg, out Protocol.MsgType type, byte[] key)
        {
            // Callers get Ping when null is returned, so they must check the result before
            // trusting the type.
            type = Protocol.MsgType.Ping;
            if (pkg == null) return null;
            byte[] body, tag;
            // A truncated or malformed envelope throws on read; it is treated like a bad tag.
            try { body = pkg.ReadByteArray(); tag = pkg.ReadByteArray(); } catch { return null; }
            // Constant-time comparison keeps the check from leaking how many leading tag bytes
            // matched.
            if (!Crypto.FixedTimeEquals(tag, Crypto.Hmac(body, key)))
            {
                Plugin.Log.LogWarning($"[{Plugin.ModName}] dropped packet with bad tag.");
                return null;
            }
            var inner = new ZPackage(body);
            try
            {
                int w = inner.ReadByte();
                if (w != WireVersion)
                {
                    // Another wire version; parsing the rest would not be safe.
                    Plugin.Log.LogWarning($"[{Plugin.ModName}] wire mismatch (got {w}, want {WireVersion}) — ignored.");
                    return null;
                }
                // The type is only read after the tag and version pass, so an unverified packet
                // never reaches a handler.
                type = (Protocol.MsgType)inner.ReadByte();
            }
            catch { return null; }
            return inner;
        }

        private static void OnClientToServer(long sender, ZPackage pkg)
        {
            if (Plugin.CurrentRole != Plugin.Role.Server) return; // only the server handles this
            // Each peer has its own key, so a packet signed with another peer's key fails to open.
            byte[] key = Sessions.KeyFor(sender);
            ZPackage inner = Open(pkg, out var type, key);
            if (inner == null) return;
            switch (type)
            {
                case Protocol.MsgType.Ping:
                    Plugin.Log.LogInfo($"[{Plugin.ModName}] server: ping reply from peer {sender}. Round-trip OK.");
                    break;
                case Protocol.MsgType.Manifest:
                    ServerModule.OnManifest(sender, inner);
                    break;
                case Protocol.MsgType.Heartbeat:
                    ServerModule.OnHeartbeat(sender, inner);
                    break;
                case Protocol.MsgType.AdminCmd:
                    HandleAdminCmd(sender, inner);
                    break;
                case Protocol.MsgType.Nonce:       // server doesn't send these — ignore
                case Protocol.MsgType.ConfigPush:
                case Protocol.MsgType.Verdict:
                default:
                    break;
            }
        }

        // Remote admin command. The sender's account is taken from its connection, and only
        // accounts on the server's own admin list are accepted.
        private static void HandleAdminCmd(long sender, ZPackage inner)
        {
            string cmd;
            try { cmd = inner.ReadString(); } catch { return; }

            ZNet net = ZNet.instance;
            ZNetPeer peer = net?.GetPeer(sender);
            string account = null;
            try { account = peer?.m_socket?.GetHostName(); } catch { }

            // A missing network, missing account name, or an account not on the admin list all
            // reject the command the same way.
            if (net == null || string.IsNullOrEmpty(account) || !net.IsAdmin(account))
            {
                Plugin.Log.LogWarning($"[{Plugin.ModName}] rejected admin command from non-admin {sender}.");
                return;
            }

            // Only this mod's own command namespace runs; the output is sent back to the caller.
            string[] args = ("kougp " + cmd).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string reply = Admin.Execute(args);
            byte[] key = Sessions.KeyFor(sender);
            // A null reply is sent as an empty string so the client always reads a string.
            SendToClient(sender, Protocol.MsgType.AdminReply, pkg => pkg.Write(reply ?? ""), key);
        }

        private static void OnServerToClient(long sender, ZPackage pkg)
        {
            if (Plugin.CurrentRole != Plugin.Role.Client) return; // only a client handles this
            // Server traffic is checked against this client's session key.
            byte[] key = ClientModule.SessionKey;
            ZPackage inner = Open(pkg, out var type, key);
            if (inner == null) return;
            switch (type)
            {
                case Protocol.MsgType.Ping:
                    Plugin.Log.LogInfo($"[{Plugin.ModName}] client: ping from server. Replying.");
                    // Signed with the session key so the server's per-peer key check accepts the
                    // reply.
                    SendToServer(Protocol.MsgType.Ping, null, ClientModule.SessionKey);
                    break;
                case Protocol.MsgType.Nonce:
                    ClientModule.OnNonce(inner);
                    break;
                case Protocol.MsgType.ConfigPush:
                    ClientModule.OnConfigPush(inner);
                    break;
                case Protocol.MsgType.AdminReply:
                    // The reply is shown only when a console exists; a failed read is ignored.
                    if (Console.instance is Terminal t) { try { t.AddString(inner.ReadString()); } catch { } }
                    break;
                case Protocol.MsgType.Manifest:   // client has none of these
                case Protocol.MsgType.Heartbeat:
                default:
                    break;
            }
        }

        // ZRoutedRpc.GetServerPeerID is not public, so it is looked up by name.
        private static readonly MethodInfo _getServerPeerID =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    }
}
