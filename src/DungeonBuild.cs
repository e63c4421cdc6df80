using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace lornetro
{
    // Client module: inside a dungeon, only pieces on the allowed list can be placed.
    internal static class DungeonBuild
    {
        private static float _lastMsg;

        internal static void SetAllowed(string list)
        {
            List<string> allowed = new List<string>();
            if (!string.IsNullOrEmpty(list))
            {
                // Parsed as BossGuard.SetBlocked parses its list: commas and semicolons, trimmed,
                // lowercase, empty parts dropped.
                foreach (string part in list.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string entry = part.Trim().ToLowerInvariant();
                    if (entry.Length > 0)
                    {
                        allowed.Add(entry);
                    }
                }
            }
            Allowed = allowed;
        }

        // Set by the server's config push.
        internal static bool Restrict = false;
        internal static List<string> Allowed = new List<string>();
        private static readonly FieldInfo _placementStatus = AccessTools.Field(typeof(Player), "m_placementStatus");

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        internal static class Player_UpdatePlacementGhost_DungeonPatch
        {
            private static void Postfix(Player __instance)
            {
                if (!Restrict)
                {
                    return;
                }
                if (__instance == null || __instance != Player.m_localPlayer || !__instance.InInterior())
                {
                    return;
                }
                if (_placementStatus == null)
                {
                    return;
                }
                Piece piece = __instance.GetSelectedPiece();
                if (piece == null)
                {
                    return;
                }
                // Whole prefab names, case-insensitive; an empty list allows none.
                string name = piece.gameObject.name.Replace("(Clone)", "").Trim().ToLowerInvariant();
                if (Allowed.Contains(name))
                {
                    return;
                }
                try
                {
                    _placementStatus.SetValue(__instance, Enum.Parse(_placementStatus.FieldType, "Invalid"));
                }
                catch
                {
                }
                // At most one message every 2 s, because this postfix runs on every ghost update.
                if (Time.time - _lastMsg > 2f)
                {
                    _lastMsg = Time.time;
                    try
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Only allowed pieces can be built in dungeons", 0, null, false, true);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
