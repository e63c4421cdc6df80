/*
 * Turns a client report into a single Result. The reported plugin set is checked against the
 * required and optional mod lists first; only if that passes are the findings ranked by a fixed
 * priority. The first rule that matches wins, and other findings are left to the caller to
 * surface. A Result with a null Type and action Allow means nothing was found.
 */
using System;
using System.Collections.Generic;
using static lornetro.Protocol;

namespace lornetro
{
    internal static class Verdict
    {
        internal class Result
        {
            internal string Type;
            internal Config.Action Action;
            internal string Confidence = "single";
            internal string Detail = "";
            // The detection effectively proved cheating (vs. an operational mismatch: mod set,
            // missed companion, heartbeat). Drives the optional AutoBanDetections escalation.
            internal bool Detection;
        }

        internal struct Finding
        {
            internal FindingCat Cat;
            internal string Detail;
        }

        /// <summary>
        /// Passing null plugins skips the mod check entirely, as heartbeats do. When a category
        /// appears more than once, the detail of its last finding is the one reported.
        /// </summary>
        internal static Result Evaluate(Dictionary<string, string> plugins, List<Finding> findings)
        {
            if (plugins != null)
            {
                Result mods = CheckMods(plugins);
                if (mods != null) return mods;
            }

            bool injected = false, foreignHarm = false, anomaly = false, procMatch = false, foreignChar = false;
            bool impostor = false, orphan = false;
            string impostorDetail = "", orphanDetail = "";
            string injDetail = "", harmDetail = "", anomDetail = "", procDetail = "", charDetail = "";

            foreach (Finding f in findings)
            {
                switch (f.Cat)
                {
                    case FindingCat.InjectedAssembly: injected = true; injDetail = f.Detail; break;
                    case FindingCat.ForeignHarmony:   foreignHarm = true; harmDetail = f.Detail; break;
                    case FindingCat.StateAnomaly:     anomaly = true; anomDetail = f.Detail; break;
                    case FindingCat.ProcessMatch:     procMatch = true; procDetail = f.Detail; break;
                    case FindingCat.ForeignCharacter: foreignChar = true; charDetail = f.Detail; break;
                    case FindingCat.ImpostorAssembly: impostor = true; impostorDetail = f.Detail; break;
                    case FindingCat.OrphanBehaviour:  orphan = true; orphanDetail = f.Detail; break;
                }
            }

            // Highest priority first.
            if (impostor)
                return new Result { Type = "ImpostorAssembly", Action = Config.ActImpostorAssembly.Value, Confidence = "single", Detail = impostorDetail, Detection = true };
            if (foreignHarm)
                return new Result { Type = "ForeignHarmony", Action = Config.ActForeignHarmony.Value, Confidence = "single", Detail = harmDetail, Detection = true };
            if (anomaly)
                return new Result { Type = "StateAnomaly", Action = Config.ActStateAnomaly.Value, Confidence = "single", Detail = anomDetail, Detection = true };
            if (procMatch)
                return new Result { Type = "ProcessMatch", Action = Config.ActProcessMatch.Value, Confidence = "single", Detail = procDetail, Detection = true };
            if (injected)
                return new Result { Type = "InjectedAssembly", Action = Config.ActInjectedAssembly.Value, Confidence = "single", Detail = injDetail, Detection = true };
            if (orphan)
                return new Result { Type = "OrphanBehaviour", Action = Config.ActOrphanBehaviour.Value, Confidence = "single", Detail = orphanDetail, Detection = true };
            // ForeignCharacter ranks lowest and is the only finding-based result without
            // Detection, so it never triggers the AutoBanDetections escalation.
            if (foreignChar)
                return new Result { Type = "ForeignCharacter", Action = Config.ActForeignCharacter.Value, Confidence = "single", Detail = charDetail };

            return new Result { Action = Config.Action.Allow };
        }

        /// <summary>
        /// Returns the first failure found, or null when the set passes. Each required guid must be
        /// reported with an equal version, ignoring case, unless the required version is *. Each
        /// other reported guid must be listed as optional with a matching version or *. Example:
        /// required A=1.0, optional B=*, reported A=1.0, B=3, C=2 fails on C.
        /// </summary>
        private static Result CheckMods(Dictionary<string, string> reported)
        {
            Dictionary<string, string> required = Config.AllowedMods;

            foreach (KeyValuePair<string, string> kv in required)
            {
                if (!reported.TryGetValue(kv.Key, out string ver))
                    return Fail($"Missing required mod: {kv.Key} (version {kv.Value}). Please install it.");
                if (kv.Value != "*" && !string.Equals(kv.Value, ver, StringComparison.OrdinalIgnoreCase))
                    return Fail($"Wrong version of {kv.Key}: you have {ver}, the server requires {kv.Value}.");
            }

            // checked BEFORE optional mods, so AllowedMods overrides OptionalMods on conflict
            Dictionary<string, string> optional = Config.OptionalMods;
            foreach (KeyValuePair<string, string> kv in reported)
            {
                if (required.ContainsKey(kv.Key)) continue;
                if (optional.TryGetValue(kv.Key, out string optVer))
                {
                    if (optVer == "*" || string.Equals(optVer, kv.Value, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return Fail($"Wrong version of {kv.Key}: you have {kv.Value}, the server allows {optVer}.");
                }
                return Fail($"Remove this mod: {kv.Key} (version {kv.Value}) is not allowed on this server.");
            }

            return null;
        }

        private static Result Fail(string detail)
        {
            // Mod-set failures are not marked Detection, so with AutoBanDetections on they ban
            // only when ActModMismatch itself is Ban.
            return new Result { Type = "ModMismatch", Action = Config.ActModMismatch.Value, Confidence = "single", Detail = detail };
        }
    }
}
