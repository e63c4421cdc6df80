/*
 * Reads six private boolean fields of the local player through reflection and adds one finding for
 * each field that is true. It produces nothing when no local player exists.
 */
using HarmonyLib;
using System.Reflection;

namespace lornetro
{
    // Cheat states on the live local Player: god, ghost, debug fly, debug mode, no placement
    // cost, flying. Client-side only.
    internal static class ScanState
    {
        /// <summary>
        /// Looked up once by name; a field that is not found stays null, and Check then skips it.
        /// </summary>
        private static readonly FieldInfo fGod = AccessTools.Field(typeof(Player), "m_godMode");
        private static readonly FieldInfo fGhost = AccessTools.Field(typeof(Player), "m_ghostMode");
        private static readonly FieldInfo fDebugFly = AccessTools.Field(typeof(Player), "m_debugFly");
        private static readonly FieldInfo fDebug = AccessTools.Field(typeof(Player), "m_debugMode");
        private static readonly FieldInfo fNoCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        /// <summary>
        /// This field is declared on Character, the base type of Player, so it is looked up there.
        /// </summary>
        private static readonly FieldInfo fFlying = AccessTools.Field(typeof(Character), "m_flying");

        internal static void Collect(System.Collections.Generic.List<Verdict.Finding> outList)
        {
            // Null in the menus or on a host without a local player.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Check(outList, fGod, p, "god mode");
            Check(outList, fGhost, p, "ghost mode");
            Check(outList, fDebugFly, p, "debug fly");
            Check(outList, fDebug, p, "debug mode");
            Check(outList, fNoCost, p, "no placement cost");
            Check(outList, fFlying, p, "flying");
        }

        private static void Check(System.Collections.Generic.List<Verdict.Finding> outList, FieldInfo fi, object inst, string label)
        {
            if (fi == null) return;
            // Only a boxed true adds a finding; a non-bool value or a reflection exception adds
            // nothing.
            try { if (fi.GetValue(inst) is bool b && b) outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.StateAnomaly, Detail = label }); }
            catch { }
        }
    }
}
