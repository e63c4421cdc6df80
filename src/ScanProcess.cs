/*
 * Reports which configured signatures appear as substrings of running process names or of the
 * titles of visible top-level windows, as one finding per matched signature. Both sources fill one
 * case-insensitive set, so a signature found in several places is reported once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;

namespace lornetro
{
    // Process/window scan: signatures are matched as substrings of lowercase process names
    // and visible window titles.
    internal static class ScanProcess
    {
        /// <summary>
        /// Replaced as a whole array and marked volatile; Collect reads it once into a local, so
        /// one scan uses a single list.
        /// </summary>
        internal static volatile string[] Signatures = new string[0];

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        internal static void Collect(List<Verdict.Finding> outList)
        {
            string[] sigs = Signatures;
            if (sigs == null || sigs.Length == 0) return;
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A failure in one source is logged inside it and does not stop the other.
            CollectProcessNames(sigs, matched);
            CollectWindowTitles(sigs, matched);
            foreach (string m in matched)
                outList.Add(new Verdict.Finding { Cat = Protocol.FindingCat.ProcessMatch, Detail = "sig '" + m + "'" });
        }

        private static void CollectProcessNames(string[] sigs, HashSet<string> matched)
        {
            try
            {
                // Each Process is disposed in the finally block, even when reading its name fails
                // and the loop continues.
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                {
                    string name;
                    try { name = p.ProcessName?.ToLowerInvariant() ?? ""; }
                    catch { continue; } // process exited between enumeration and read
                    finally { try { p.Dispose(); } catch { } }
                    // An empty name never matches, so an empty signature cannot match every
                    // process.
                    foreach (string sig in sigs)
                        if (name.Length > 0 && name.Contains(sig)) matched.Add(sig);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] process scan error: {e.Message}"); }
        }

        private static void CollectWindowTitles(string[] sigs, HashSet<string> matched)
        {
            try
            {
                // EnumWindows calls back synchronously, so the set is complete when it returns;
                // returning true keeps enumeration going.
                EnumWindows((h, l) =>
                {
                    if (!IsWindowVisible(h)) return true;
                    int len = GetWindowTextLength(h);
                    if (len <= 0) return true;
                    // One extra character leaves room for the terminating null that GetWindowText
                    // writes.
                    var sb = new StringBuilder(len + 1);
                    GetWindowText(h, sb, sb.Capacity);
                    string title = sb.ToString().ToLowerInvariant();
                    // The title can be empty if the window changed after its length was read.
                    if (title.Length == 0) return true;
                    foreach (string sig in sigs)
                        if (title.Contains(sig)) matched.Add(sig);
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[{Plugin.ModName}] window scan error: {e.Message}"); }
        }
    }
}
