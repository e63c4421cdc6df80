using System.Security.Cryptography;
using System.Text;

namespace lornetro
{
    // Randomness, session keys and packet tags for the transport.
    internal static class Crypto
    {
        // Signs traffic before a session key exists (the challenge, an exempt admin's commands);
        // both sides hold it, so it authenticates nothing beyond the build.
        private static readonly byte[] PreSessionKey = Encoding.UTF8.GetBytes(Protocol.PluginGuid + "/" + Protocol.WireVersion);

        internal static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

        // HMAC-SHA256 keyed by the salt over the nonce and the identity; server and client derive
        // the same key from the same three values.
        internal static byte[] DeriveSessionKey(byte[] nonce, byte[] salt, string identity)
        {
            byte[] id = Encoding.UTF8.GetBytes(identity ?? "");
            byte[] data = new byte[nonce.Length + id.Length];
            nonce.CopyTo(data, 0);
            id.CopyTo(data, nonce.Length);
            return HMACSHA256.HashData(salt, data);
        }

        internal static byte[] Hmac(byte[] body, byte[] key) => HMACSHA256.HashData(key ?? PreSessionKey, body);

        // Compares every byte before answering; false on null or different lengths.
        internal static bool FixedTimeEquals(byte[] a, byte[] b) =>
            a != null && b != null && a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
