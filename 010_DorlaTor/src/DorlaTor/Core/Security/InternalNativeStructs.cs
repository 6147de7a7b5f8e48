/*
 * Sequential-layout structs that mirror the leading fields of native records read through a
 * pointer; field order and types fix each offset, so members must not be reordered.
 */
using System;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Security
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_PROVIDER_CERT_PARTIAL
    {
        public uint cbStruct;
        public IntPtr pCert;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CRYPT_PROVIDER_SGNR_PARTIAL
    {
        public uint cbStruct;
        public uint sftVerifyAsOf_Low;
        public uint sftVerifyAsOf_High;
        public uint csCertChain;
        public IntPtr pasCertChain;
    }
}
