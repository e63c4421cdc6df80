/*
 * Appends one tab-separated line per verdict or flag to violations.log, inside a lornetro folder
 * under the directory given to Init. Writes made before Init runs are dropped.
 */
using System;
using System.IO;

namespace lornetro
{
    internal static class ViolationLog
    {
        private static readonly object _gate = new object();
        private static string _path;

        internal static void Init(string configDir)
        {
            _path = Path.Combine(configDir, "lornetro", "violations.log");
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
        }

        internal static void Write(string utc, string steamId, string name,
                                   string type, string confidence, string action, string detail)
        {
            if (_path == null) return;
            string line = utc + "\t" + steamId + "\t" + name + "\t" + type + "\t" + confidence + "\t" + action + "\t" + detail;
            try
            {
                // The lock serializes appends from concurrent callers. A failed write is logged as
                // a warning and is not passed on to the caller.
                lock (_gate) File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[{Protocol.PluginName}] violation log write failed: {ex.Message}");
            }
        }
    }
}
