namespace lornetro
{
    // Wire protocol constants shared with the client plugin.
    public static class Protocol
    {
        public const string PluginGuid    = "com.callemex.lornetro";
        public const string PluginName    = "lornetro";
        public const string PluginVersion = "0.9.0";

        public const string RpcClientToServer = "talravik_gpsync_a";
        public const string RpcServerToClient = "talravik_gpsync_b";

        public const int WireVersion = 5;

        /// <summary>
        /// MsgType values travel as single bytes shared with the client plugin, so renumbering or
        /// reusing a value breaks the exchange.
        /// </summary>
        public enum MsgType : byte
        {
            Ping        = 0,
            Nonce       = 1, // S->C: issue nonce + salt + signing identity
            Manifest    = 2, // C->S: plugin manifest + findings
            Heartbeat   = 3, // periodic keepalive (counter + findings)
            ConfigPush  = 4, // S->C: signed server-controlled detection settings
            Verdict     = 5,
            AdminCmd    = 6,
            AdminReply  = 7,
        }

        /// <summary>
        /// FindingCat is read as one raw byte, and its member names are compared as strings by
        /// IsAuditedType and Verdict, so a rename changes which findings are audited.
        /// </summary>
        public enum FindingCat : byte
        {
            InjectedAssembly = 0,
            ForeignHarmony   = 1,
            StateAnomaly     = 2,
            ProcessMatch     = 3,
            ForeignCharacter = 4,
            ImpostorAssembly = 5,
            OrphanBehaviour  = 6,
        }
    }
}
