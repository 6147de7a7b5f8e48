/*
 * Registry value types numbered 0 through 11 in sequence rather than as bit flags. A type is
 * therefore compared for equality, not masked; for example, 0x0B is REG_QWORD.
 */
namespace Zenrora.SelfProtection.Events.Constants
{
    /// <summary>
    /// Windows registry value type constants supplied by the kernel-mode driver.
    /// </summary>
    public static class RegistryValueTypes
    {
        public const uint REG_NONE = 0x00000000;
        public const uint REG_SZ = 0x00000001;
        public const uint REG_EXPAND_SZ = 0x00000002;
        public const uint REG_BINARY = 0x00000003;
        public const uint REG_DWORD = 0x00000004;
        public const uint REG_DWORD_BIG_ENDIAN = 0x00000005;
        public const uint REG_LINK = 0x00000006;
        public const uint REG_MULTI_SZ = 0x00000007;
        public const uint REG_RESOURCE_LIST = 0x00000008;
        public const uint REG_FULL_RESOURCE_DESCRIPTOR = 0x00000009;
        public const uint REG_RESOURCE_REQUIREMENTS_LIST = 0x0000000A;
        public const uint REG_QWORD = 0x0000000B;
    }
}
