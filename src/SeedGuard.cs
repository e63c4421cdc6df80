using HarmonyLib;
using System;

namespace lornetro
{
    // Blocks the client console command "printseeds" while enabled. The option is set per
    // session from the server's config push; a Harmony prefix returning false skips the command.
    internal static class SeedGuard
    {
        /// <summary>
        /// Defaults to blocking until a config push turns it off.
        /// </summary>
        internal static bool Enabled = true; // set per session by the ConfigPush

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
        internal static class Terminal_TryRunCommand_Patch
        {
            private static bool Prefix(string text)
            {
                if (!Enabled) return true;
                // Only clients are blocked; the server's own console can still run the command.
                if (Plugin.CurrentRole != Plugin.Role.Client) return true;
                if (string.IsNullOrEmpty(text)) return true;
                // Only the first word is compared, case-insensitively, so "PrintSeeds 1" is caught
                // too.
                string head = text.TrimStart().Split(new[] { ' ' }, 2)[0].ToLowerInvariant();
                if (head != "printseeds") return true;
                try { Console.instance?.AddString("lornetro: 'printseeds' is disabled on this server."); }
                catch { }
                return false; // suppress the command
            }
        }
    }
}
