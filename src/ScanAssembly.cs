/*
 * Finds loaded code on a client that the installed BepInEx plugins do not account for, and appends
 * findings to the caller's list in four passes: foreign Harmony patches, injected assemblies,
 * impostors and orphan components. Trust is rebuilt on every pass from the Chainloader's live
 * plugin instances plus every name referenced by a file-backed assembly. A fixed prefix list adds
 * frameworks and game assemblies, but for in-memory assemblies it excludes names any mod could
 * claim. Each pass catches its own exceptions and logs a warning, so one failing pass leaves the
 * findings of the others in place. DescribeOwner turns an assembly name into a readable owner for
 * finding details.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace lornetro
{
    // Code on a client that nothing installed explains. Signals:
    //   1) foreign Harmony patches — patch methods whose assembly is neither a loaded plugin,
    //      a dependency of one, nor a known framework
    //   2) injected assemblies — in-memory, non-GAC assemblies that aren't trusted
    //   3) impostors — an assembly carrying the name of a loaded plugin but not being it
    //   4) orphan behaviours — live components whose in-memory assembly nothing installed owns
    // The trusted set is computed at scan time from what is actually installed.
    internal static class ScanAssembly
    {
        // Assembly name prefixes of frameworks, the game and common libraries.
        private static readonly string[] GoodPrefixes =
        {
            "mscorlib", "System", "netstandard", "Microsoft.", "UnityEngine", "Unity.", "BepInEx", "0Harmony",
            "HarmonyX", "MonoMod", "Mono.", "assembly_valheim", "assembly_utils", "assembly_googleanalytics",
            "assembly_postprocessing", "assembly_sunshafts", "assembly_guiutils", "gui_framework",
            "SoftReferenceableAssets", "Splatform", "PlayFab", "com.rlabrecque.steamworks.net", "steamworks",
            "ConnectorSteamworks", "Newtonsoft.Json", "YamlDotNet", "ServerSync", "Jotunn", "SoftReference",
            "lornetro", "Anonymously Hosted", "MMHOOK", "DOTween", "Splatform", "HarmonySharedState"
        };

        // Prefixes any mod could claim by name; they don't vouch for an in-memory assembly.
        private static readonly HashSet<string> NameOnlyFrameworks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Newtonsoft.Json", "YamlDotNet", "ServerSync", "Jotunn", "SoftReference", "lornetro", "DOTween"
        };

        /// <summary>
        /// An exact trusted name wins; otherwise a prefix counts only if it is not name-only.
        /// Example: an in-memory "Jotunn.Extras" is not trusted by prefix because "Jotunn" is
        /// name-only, while "UnityEngine.Foo" is.
        /// </summary>
        private static bool IsTrustedInMemory(string name, HashSet<string> trusted) =>
            trusted.Contains(name) || GoodPrefixes.Any(
                pre => !NameOnlyFrameworks.Contains(pre) && name.StartsWith(pre, StringComparison.OrdinalIgnoreCase));

        // The assemblies of the plugin instances BepInEx holds, by assembly name.
        private static Dictionary<string, Assembly> PluginAssemblies()
        {
            // Keys are case-insensitive, and several plugin classes in one assembly write the same
            // entry, so the map holds one assembly per name.
            var map = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            // An exception while enumerating leaves the map with whatever was gathered so far,
            // rather than failing the scan.
            try
            {
                foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
                {
                    BaseUnityPlugin bup = pi?.Instance;
                    if (bup == null) continue;
                    Assembly asm = bup.GetType().Assembly;
                    map[asm.GetName().Name] = asm;
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Returns null if Location throws; an assembly loaded from memory gives an empty string,
        /// which callers treat the same as null.
        /// </summary>
        private static string Loc(Assembly a) { try { return a.Location; } catch { return null; } }

        /// <summary>
        /// Uses the same source as PluginAssemblies but keeps only names, as a fresh set that
        /// callers may extend.
        /// </summary>
        private static HashSet<string> PluginAssemblyNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
                {
                    BaseUnityPlugin bup = pi?.Instance;
                    if (bup != null)
                        names.Add(bup.GetType().Assembly.GetName().Name);
                }
            }
            catch { }
            return names;
        }

        // Plugin assemblies plus everything a file-backed assembly references.
        private static HashSet<string> TrustedAssemblyNames()
        {
            // Each call returns a new set, so AllowedAssemblies can add to it without touching
            // other passes.
            var trusted = PluginAssemblyNames();
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Dynamic assemblies have no file and contribute no references.
                    if (asm.IsDynamic) continue;
                    string loc;
                    try { loc = asm.Location; } catch { loc = null; }
                    // Only file-backed assemblies may vouch, so in-memory code cannot make its own
                    // dependencies trusted.
                    if (string.IsNullOrEmpty(loc)) continue; // in-memory: not a candidate
                    try
                    {
                        foreach (AssemblyName an in asm.GetReferencedAssemblies())
                            trusted.Add(an.Name);
                    }
                    catch { }
                }
            }
            catch { }
            return trusted;
        }

        /// <summary>
        /// Findings arrive in pass order: Harmony, injected, impostors, then orphan components.
        /// </summary>
        internal static void Collect(List<Verdict.Finding> outList)
        {
            CollectForeignHarmony(outList);
            CollectInjectedAssemblies(outList);
            CollectImpostors(outList);
            CollectOrphanBehaviours(outList);
        }

        // Same name as a loaded plugin, different assembly object: one finding per name.
        private static void CollectImpostors(List<Verdict.Finding> outList)
        {
            try
            {
                // Maps each plugin assembly name to the exact assembly object BepInEx loaded the
                // plugin from.
                Dictionary<string, Assembly> owned = PluginAssemblies();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic) continue;
                    string name = a.GetName().Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // Only names that belong to a loaded plugin are candidates.
                    if (!owned.TryGetValue(name, out Assembly real)) continue; // not impersonating anything
                    // The genuine plugin assembly is the same object, so it is skipped; any other
                    // copy with that name is flagged.
                    if (ReferenceEquals(a, real)) continue;
                    // Several copies under one name yield a single finding.
                    if (!seen.Add(name)) continue;
                    string where = string.IsNullOrEmpty(Loc(a)) ? "loaded from memory" : "file '" + System.IO.Path.GetFileName(Loc(a)) + "'";
                    outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.ImpostorAssembly, Detail = "assembly '" + name + "' impersonates installed mod '" + name + "' (" + where + ")" });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] impostor scan error: {e.Message}"); }
        }

        // Live components from in-memory, non-GAC assemblies that no plugin owns and nothing
        // trusted vouches for. Up to five examples per assembly.
        private static void CollectOrphanBehaviours(List<Verdict.Finding> outList)
        {
            try
            {
                // Same trust set as the injected-assembly pass, with plugin assemblies checked by
                // identity below.
                HashSet<string> trusted = TrustedAssemblyNames();
                Dictionary<string, Assembly> owned = PluginAssemblies();
                var byAssembly = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
                // Unsorted search is enough because results are sorted into the dictionary below.
                foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    // A destroyed Unity object compares equal to null and is skipped.
                    if (mb == null) continue;
                    Assembly asm = mb.GetType().Assembly;
                    // Only non-dynamic, non-GAC assemblies without a file location go on.
                    if (asm.IsDynamic || IsGac(asm) || !string.IsNullOrEmpty(Loc(asm))) continue;
                    string name = asm.GetName().Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // A genuine plugin assembly loaded from memory is owned and passes.
                    if (owned.TryGetValue(name, out Assembly real) && ReferenceEquals(real, asm)) continue;
                    if (IsTrustedInMemory(name, trusted)) continue;
                    // Sorted collections keep the finding order and example list the same between
                    // scans.
                    if (!byAssembly.TryGetValue(name, out SortedSet<string> examples))
                        byAssembly[name] = examples = new SortedSet<string>();
                    // Caps examples at five distinct strings per assembly; later components still
                    // count toward the assembly but add nothing.
                    if (examples.Count < 5)
                        examples.Add(mb.GetType().Name + " on '" + mb.gameObject.name + "'");
                }
                // One finding per assembly, listing its examples joined by commas.
                foreach (KeyValuePair<string, SortedSet<string>> kv in byAssembly)
                    outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.OrphanBehaviour, Detail = "unowned component(s) from in-memory assembly '" + kv.Key + "': " + string.Join(", ", kv.Value) });
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] behaviour scan error: {e.Message}"); }
        }

        // Human-readable owner of an assembly name: a mod, a mod's dependency, or a file.
        internal static string DescribeOwner(string asmName)
        {
            // Checks run in order: a plugin's own assembly, then a plugin's reference, then a
            // loaded file, so the first match decides the text.
            if (string.IsNullOrEmpty(asmName)) return "unknown";
            try
            {
                // First pass: the name is a plugin's own assembly; the plugin metadata name is
                // used, falling back to the assembly name.
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    BaseUnityPlugin bup = kv.Value?.Instance;
                    if (bup == null) continue;
                    if (string.Equals(bup.GetType().Assembly.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase))
                        return "mod '" + (kv.Value.Metadata?.Name ?? asmName) + "' (" + kv.Key + ")";
                }
                // Second pass: the name is referenced by some plugin assembly.
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    BaseUnityPlugin bup = kv.Value?.Instance;
                    if (bup == null) continue;
                    try
                    {
                        foreach (AssemblyName an in bup.GetType().Assembly.GetReferencedAssemblies())
                            if (string.Equals(an.Name, asmName, StringComparison.OrdinalIgnoreCase))
                                return "dependency of mod '" + (kv.Value.Metadata?.Name ?? kv.Key) + "' (" + kv.Key + ")";
                    }
                    catch { }
                }
                // Third pass: the first loaded assembly with that name gives its file name, or the
                // not-owned text if it has no location.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic || !string.Equals(a.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase)) continue;
                    string loc = null;
                    try { loc = a.Location; } catch { }
                    return string.IsNullOrEmpty(loc) ? "not owned by any installed mod" : "file '" + System.IO.Path.GetFileName(loc) + "'";
                }
            }
            catch { }
            // Also reached when enumeration throws.
            return "not owned by any installed mod";
        }

        // One finding per foreign assembly that owns at least one Harmony patch.
        private static void CollectForeignHarmony(List<Verdict.Finding> outList)
        {
            try
            {
                // Trusted names plus the Harmony and MonoMod runtime names.
                HashSet<string> allowed = AllowedAssemblies();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Covers every method patched by any Harmony instance in the process.
                foreach (MethodBase target in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(target);
                    if (info == null) continue;
                    foreach (Patch p in AllPatches(info))
                    {
                        string owner = PatchAssembly(p);
                        // Unresolved owners are skipped, and each foreign assembly is reported
                        // once however many patches it owns.
                        if (owner != null && !IsAllowed(owner, allowed) && seen.Add(owner))
                            outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.ForeignHarmony, Detail = "Harmony patch from '" + owner + "' — " + DescribeOwner(owner) });
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] harmony scan error: {e.Message}"); }
        }

        /// <summary>
        /// Yields prefixes, postfixes, transpilers, then finalizers.
        /// </summary>
        private static IEnumerable<Patch> AllPatches(Patches info)
        {
            foreach (Patch p in info.Prefixes) yield return p;
            foreach (Patch p in info.Postfixes) yield return p;
            foreach (Patch p in info.Transpilers) yield return p;
            foreach (Patch p in info.Finalizers) yield return p;
        }

        /// <summary>
        /// Null when the patch method, its type or its assembly is missing, or when reading the
        /// name throws.
        /// </summary>
        private static string PatchAssembly(Patch p)
        {
            try { return p.PatchMethod?.DeclaringType?.Assembly?.GetName().Name; }
            catch { return null; }
        }

        /// <summary>
        /// Starts from a fresh trusted set, so the extra names stay local to the Harmony pass.
        /// </summary>
        private static HashSet<string> AllowedAssemblies()
        {
            HashSet<string> allowed = TrustedAssemblyNames();
            allowed.Add("0Harmony");
            allowed.Add("HarmonyX");
            allowed.Add("MonoMod.RuntimeDetour");
            return allowed;
        }

        /// <summary>
        /// Unlike IsTrustedInMemory, any prefix in GoodPrefixes counts here, including the
        /// name-only ones.
        /// </summary>
        private static bool IsAllowed(string name, HashSet<string> allowed) =>
            allowed.Contains(name) || GoodPrefixes.Any(pre => name.StartsWith(pre, StringComparison.OrdinalIgnoreCase));

        private static void CollectInjectedAssemblies(List<Verdict.Finding> outList)
        {
            try
            {
                // Recomputed here instead of shared with the other passes.
                HashSet<string> trusted = TrustedAssemblyNames();
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.IsDynamic) continue;
                    string name = asm.GetName().Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // GAC assemblies are skipped before any other test.
                    if (IsGac(asm)) continue;                                      // BCL: never touch it
                    // Trusted names are skipped before Location is read.
                    if (IsTrustedInMemory(name, trusted)) continue;                     // in-memory but approved
                    string loc;
                    try { loc = asm.Location; } catch { loc = null; }
                    // A non-empty location means a file on disk, so only in-memory assemblies are
                    // reported.
                    if (!string.IsNullOrEmpty(loc)) continue;                           // file-backed
                    outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.InjectedAssembly, Detail = "in-memory assembly '" + name + "' — " + DescribeOwner(name) });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] assembly scan error: {e.Message}"); }
        }

        /// <summary>
        /// An exception counts as not in the GAC.
        /// </summary>
        private static bool IsGac(Assembly a) { try { return a.GlobalAssemblyCache; } catch { return false; } }
    }
}
