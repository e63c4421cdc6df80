/*
 * Wires the plug-in into the game. Awake sets up logging, settings, lists, the violation log,
 * admin files and all Harmony patches, and three postfixes on ZNet route network events by role.
 * The role starts as None, so nothing is dispatched until ZNet's Awake has run.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace lornetro
{
    // Entry point: BepInEx creates this on load, on the dedicated server and on each client.
    // The role is taken when the game's network object wakes.
    [BepInPlugin(Protocol.PluginGuid, Protocol.PluginName, Protocol.PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        internal enum Role { None, Client, Server }

        internal const string ModName = Protocol.PluginName;
        internal static ManualLogSource Log;
        internal static Role CurrentRole = Role.None;

        private void Awake()
        {
            // Set first, so the steps below can already log.
            Log = Logger;
            // Written with the full namespace because BaseUnityPlugin's own Config property hides
            // the class name here; Bind must come before LoadLists.
            lornetro.Config.Bind(Config);
            lornetro.Config.LoadLists();
            ViolationLog.Init(Paths.ConfigPath);
            Admin.SetConfigDir(Paths.ConfigPath);
            new Harmony(Protocol.PluginGuid).PatchAll();
            Log.LogInfo($"[{ModName}] v{Protocol.PluginVersion} loaded.");
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class ZNet_Awake_Patch
        {
            private static void Postfix(ZNet __instance)
            {
                // Runs on each ZNet Awake, so a network object that is created again registers
                // again and picks its role afresh.
                Rpc.Reset();
                Rpc.Register();
                if (__instance.IsServer())
                {
                    CurrentRole = Role.Server;
                    ServerModule.Init();
                    Admin.Register(Paths.ConfigPath);
                }
                else
                {
                    CurrentRole = Role.Client;
                    ClientModule.Init();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        internal static class ZNet_RPC_PeerInfo_Patch
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                // Only the server reacts to a peer's info; GetPeer looks up the peer for this
                // connection.
                if (CurrentRole == Role.Server) ServerModule.OnPeerJoined(__instance, __instance.GetPeer(rpc));
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        internal static class ZNet_Update_Patch
        {
            private static void Postfix(ZNet __instance)
            {
                // Runs after every ZNet frame; while the role is None, neither module ticks.
                if (CurrentRole == Role.Server) ServerModule.Tick(__instance);
                else if (CurrentRole == Role.Client) ClientModule.Tick();
            }
        }
    }
}
