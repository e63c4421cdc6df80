/*
 * A Harmony postfix on Player.UpdatePlacementGhost runs for the local player while Enabled is
 * true. It sets the placement status to Invalid when the selected piece matches a blocked name
 * fragment and the ghost lies within Radius of any OfferingBowl. The bowl list is cached and
 * rescanned at most once every 5 seconds. The on-screen warning is limited to one every 2 seconds.
 * SetBlocked replaces the fragment list when the server pushes config.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace lornetro
{
    // Client module: marks blocked pieces as invalid to place within a radius of boss altars.
    internal static class BossGuard
    {
        private static float _nextScan;
        private static float _lastMsg;

        /// <summary>
        /// Splits on commas or semicolons, then trims, lowercases and drops empty entries: `Fire,
        /// torch;;Stake` becomes [fire, torch, stake]. A null or empty list yields an empty list,
        /// which PieceBlocked treats as blocking every piece.
        /// </summary>
        internal static void SetBlocked(string list)
        {
            List<string> blocked = new List<string>();
            if (!string.IsNullOrEmpty(list))
            {
                foreach (string part in list.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string entry = part.Trim().ToLowerInvariant();
                    if (entry.Length > 0)
                    {
                        blocked.Add(entry);
                    }
                }
            }
            // The field is replaced by a new list rather than edited in place, so a loop already
            // walking the old list is unaffected.
            Blocked = blocked;
        }

        private static OfferingBowl[] Bowls()
        {
            // `_nextScan` starts at 0, so the first call always scans.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 5f;
                try
                {
                    // If the search throws, the previous array is kept.
                    _bowls = UnityEngine.Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None);
                }
                catch
                {
                }
            }
            return _bowls ?? new OfferingBowl[0];
        }

        private static bool PieceBlocked(string prefabName)
        {
            // An empty fragment list blocks every piece, not none.
            if (Blocked.Count == 0)
            {
                return true;
            }
            // Matching is by lowercase substring: a prefab named `wood_torch` matches the fragment
            // `torch`.
            string name = (prefabName ?? "").ToLowerInvariant();
            foreach (string fragment in Blocked)
            {
                if (name.Contains(fragment))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Off until the server's config push turns it on.
        /// </summary>
        internal static bool Enabled = false;
        internal static float Radius = 20f;
        internal static List<string> Blocked = new List<string> { "fire", "torch", "stake", "spike", "sharp" };
        private static readonly FieldInfo _placementStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly FieldInfo _placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static OfferingBowl[] _bowls = new OfferingBowl[0];

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        internal static class Player_UpdatePlacementGhost_BossPatch
        {
            private static void Postfix(Player __instance)
            {
                if (!Enabled)
                {
                    return;
                }
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (_placementGhost == null || _placementStatus == null)
                {
                    return;
                }
                GameObject ghost = _placementGhost.GetValue(__instance) as GameObject;
                if (ghost == null || !ghost.activeSelf)
                {
                    return;
                }
                Piece piece = __instance.GetSelectedPiece();
                if (piece == null)
                {
                    return;
                }
                // The clone suffix is removed, so the instance name is matched as the prefab name.
                if (!PieceBlocked(piece.gameObject.name.Replace("(Clone)", "").Trim()))
                {
                    return;
                }
                Vector3 pos = ghost.transform.position;
                // Compares squared distances to avoid a square root. Radius 20 gives 400, and a
                // bowl 15 units away gives 225, which is inside.
                float radiusSq = Radius * Radius;
                foreach (OfferingBowl bowl in Bowls())
                {
                    if (bowl == null)
                    {
                        continue;
                    }
                    if ((bowl.transform.position - pos).sqrMagnitude <= radiusSq)
                    {
                        try
                        {
                            // The status enum is only reachable through reflection, so Invalid is
                            // parsed by name from the field's own type.
                            _placementStatus.SetValue(__instance, Enum.Parse(_placementStatus.FieldType, "Invalid"));
                        }
                        catch
                        {
                        }
                        if (Time.time - _lastMsg > 2f)
                        {
                            _lastMsg = Time.time;
                            try
                            {
                                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Can't build this near a boss altar", 0, null, false, true);
                            }
                            catch
                            {
                            }
                        }
                        // One bowl in range is enough, so the loop ends at the first hit.
                        return;
                    }
                }
            }
        }
    }
}
