// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Enums
{
    /// <summary>
    /// Registry operation codes of registry events; single bits, so a rule can name several at
    /// once. The values are the stand-in's own.
    /// </summary>
    public static class REG_OPERATIONS
    {
        public const uint DELETE_KEY = 0x00000001;
        public const uint DELETE_KEY_2 = 0x00000002;
        public const uint SET_VALUE = 0x00000004;
        public const uint DELETE_VALUE = 0x00000008;
        public const uint HIVE_LOAD = 0x00000010;
        public const uint HIVE_UNLOAD = 0x00000020;
        public const uint SET_INFORMATION_KEY = 0x00000040;
        public const uint SET_KEY_SECURITY = 0x00000080;
        public const uint POST_SET_VALUE = 0x00000100;
        public const uint KEY_HANDLE_CLOSE_POST = 0x00000200;
        public const uint OPEN_KEY = 0x00000400;
        public const uint OPEN_KEY_EX = 0x00000800;
    }
}
