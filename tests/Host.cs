using System;
using System.IO;
using BepInEx.Bootstrap;
using lornetro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Plays the host as the example program does, for a server and a client in one process: the
    // stand-in loader loads lornetro.dll, a client ZNet and then a server ZNet wake, and the
    // packages they queue are handed on with Plugin.CurrentRole switched.
    internal static class Host
    {
        internal static readonly ZNet Net;
        internal static readonly string ConfigDir;
        private static readonly Terminal.ConsoleCommand ClientCommand, ServerCommand;

        static Host()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("lornetro-tests").FullName);
            string plugins = Directory.CreateDirectory(Path.Combine("BepInEx", "plugins")).FullName;
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "lornetro.dll"));
            Chainloader.LoadPlugins(plugins);
            ConfigDir = BepInEx.Paths.ConfigPath;
            Game.instance = new Game();
            new GameObject("client").AddComponent<ZNet>();
            ClientCommand = Terminal.commands["lanvaro"];
            ZNet.m_openServer = true;
            ZNet.m_world = "Midgard";
            Net = new GameObject("server").AddComponent<ZNet>();
            ServerCommand = Terminal.commands["lanvaro"];
        }

        internal static void Reset()
        {
            foreach (ZNetPeer p in Net.GetPeers()) Net.Kick(p.m_playerName);
            foreach (Session s in Sessions.Snapshot()) Sessions.Remove(s.PeerUid);
            ZRoutedRpc.instance.m_pending.Clear();
            ClientModule.Init();
            Plugin.CurrentRole = Plugin.Role.Server;
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Game.instance.m_playerProfile = new PlayerProfile();
            File.Delete("adminlist.txt");
            Time.time += 100f;
        }

        // A peer connects: the server learns its uid, name and host, and the plug-in challenges it.
        internal static long Join(string name, string host)
        {
            var info = new ZPackage();
            long uid = Random.Shared.NextInt64(1, long.MaxValue);
            info.Write(uid);
            info.Write(name);
            info.Write(host);
            Net.RPC_PeerInfo(new ZRpc(new ZSocket(null)), new ZPackage(info.GetArray()));
            return uid;
        }

        // Hands the queued packages on until none is left: the server's to the client, the
        // client's to the server as from `client`.
        internal static void Pump(long client)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            while (rpc.m_pending.TryDequeue(out var p))
            {
                bool toClient = p.method == Protocol.RpcServerToClient;
                Plugin.CurrentRole = toClient ? Plugin.Role.Client : Plugin.Role.Server;
                rpc.HandleRoutedRPC(toClient ? rpc.m_id : client, p.method, p.pkg);
            }
            Plugin.CurrentRole = Plugin.Role.Server;
        }

        internal static long Verified(string name = "Alice", string host = "76561")
        {
            long uid = Join(name, host);
            Pump(uid);
            return uid;
        }

        // Runs a frame on one side: ZNet.Update and the plug-in's postfix.
        internal static void Frame(Plugin.Role role, float seconds)
        {
            Time.time += seconds;
            Plugin.CurrentRole = role;
            Net.Update();
            Plugin.CurrentRole = Plugin.Role.Server;
        }

        // Runs a console line on one side and returns what it printed.
        internal static string Run(Plugin.Role role, string line)
        {
            Terminal.commands["lanvaro"] = role == Plugin.Role.Client ? ClientCommand : ServerCommand;
            Plugin.CurrentRole = role;
            try { return Output(() => Console.instance.TryRunCommand(line)); }
            finally { Plugin.CurrentRole = Plugin.Role.Server; }
        }

        internal static string Output(Action action)
        {
            var writer = new StringWriter();
            TextWriter was = System.Console.Out;
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(was); }
            return writer.ToString();
        }

        internal static string Violations => File.ReadAllText(Path.Combine(ConfigDir, "lornetro", "violations.log"));
    }

    public abstract class HostTest
    {
        protected HostTest() => Host.Reset();
    }
}
