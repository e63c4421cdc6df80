using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace lornetro
{
    // SHA-256 of this mod's own assembly file, computed once and cached. An empty location or
    // missing file hashes an empty array; any failure yields an empty result.
    internal static class SelfHash
    {
        private static byte[] _cached;

        internal static byte[] Compute()
        {
            // The hash is computed once per process; a failure is cached as an empty array and not
            // retried.
            if (_cached != null) return _cached;
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                // With no readable file the hash is of zero bytes, which still yields a 32-byte
                // result.
                byte[] raw = !string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                using (var sha = SHA256.Create()) _cached = sha.ComputeHash(raw);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[{Plugin.ModName}] self-hash failed: {e.Message}");
                _cached = new byte[0];
            }
            return _cached;
        }
    }
}
