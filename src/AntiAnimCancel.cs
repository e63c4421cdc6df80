/*
 * A Harmony prefix on Player.StartEmote stops an emote from starting for the local player while
 * Enabled is true and ShouldBlockEmote reports attack activity. The checks run from cheapest to
 * costliest: held attack buttons first, then InAttack, then a reflected read of the current attack
 * and its recovery time. Enabled and RecoveryWindow are plain statics that the client's config
 * push overwrites.
 */
using HarmonyLib;
using System.Reflection;

namespace lornetro
{
    // Client module: refuses to start an emote while the local attack button is held, or
    // while an attack is running or still inside its recovery window, so emotes can't
    // cancel swings or bow draws.
    internal static class AntiAnimCancel
    {
        private static bool AttackButtonDown()
        {
            try
            {
                // Checks primary and secondary attack on both keyboard and controller. An input
                // error counts as not held.
                return ZInput.GetButton("Attack")
                    || ZInput.GetButton("JoyAttack")
                    || ZInput.GetButton("SecondaryAttack")
                    || ZInput.GetButton("JoySecondaryAttack");
            }
            catch
            {
                return false;
            }
        }

        internal static bool ShouldBlockEmote(Player p)
        {
            if (p == null)
            {
                return false;
            }
            if (AttackButtonDown())
            {
                return true;
            }
            if (p.InAttack())
            {
                return true;
            }
            // Read through reflection. If the field lookup failed, `_currentAttack` is null and
            // this stage can't block anything.
            Attack currentAttack = _currentAttack?.GetValue(p) as Attack;
            if (currentAttack == null)
            {
                return false;
            }
            if (!currentAttack.IsDone())
            {
                return true;
            }
            // A finished attack still blocks emotes for RecoveryWindow seconds. With 0.75, an
            // emote 0.5 s after the last attack is refused and one at 0.8 s is allowed.
            return p.GetTimeSinceLastAttack() < RecoveryWindow;
        }

        // Set by the server's config push.
        internal static bool Enabled = true;
        internal static float RecoveryWindow = 0.75f;
        private static readonly FieldInfo _currentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");

        [HarmonyPatch(typeof(Player), "StartEmote")]
        internal static class Player_StartEmote_Patch
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (!Enabled)
                {
                    return true;
                }
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                if (!ShouldBlockEmote(__instance))
                {
                    return true;
                }
                // Returning false skips the original method, and `__result` = false tells the
                // caller that no emote started.
                __result = false;
                return false;
            }
        }
    }
}
