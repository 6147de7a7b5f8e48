using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NLog;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Authenticode check of a process's executable through WinVerifyTrust (embedded signature,
    /// no revocation check), giving the subject of the signing certificate. Windows only: elsewhere
    /// there is no signer, and every check fails.
    /// </summary>
    internal static class ProcessSignature
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public UiChoice dwUIChoice;
            public RevocationCheckFlags fdwRevocationChecks;
            public UnionChoice dwUnionChoice;
            public IntPtr pFile;
            public StateAction dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public UIContext dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("wintrust.dll")]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll")]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Subject of the certificate that signed the process's executable, or null when the
        /// executable has no valid signature or cannot be read.
        /// </summary>
        public static string GetVerifiedSignerSubject(int processId)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            try
            {
                string path = GetImagePath(processId);
                return path == null ? null : GetVerifiedSignerSubject(path);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Signature check of process {processId} failed");
                return null;
            }
        }

        private static string GetImagePath(int processId)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var buffer = new StringBuilder(1024);
                uint size = (uint)buffer.Capacity;
                return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString() : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        internal static string GetVerifiedSignerSubject(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = Marshal.StringToHGlobalUni(path)
            };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = UiChoice.NoUI,
                fdwRevocationChecks = RevocationCheckFlags.None,
                dwUnionChoice = UnionChoice.File,
                pFile = pFile,
                dwStateAction = StateAction.Verify,
                dwUIContext = UIContext.Execute
            };
            try
            {
                if (WinVerifyTrust(INVALID_HANDLE_VALUE, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) != 0)
                {
                    return null;
                }
                IntPtr provider = WTHelperProvDataFromStateData(data.hWVTStateData);
                IntPtr signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                if (signer == IntPtr.Zero)
                {
                    return null;
                }
                var signerInfo = Marshal.PtrToStructure<CRYPT_PROVIDER_SGNR_PARTIAL>(signer);
                if (signerInfo.csCertChain == 0 || signerInfo.pasCertChain == IntPtr.Zero)
                {
                    return null;
                }
                var leaf = Marshal.PtrToStructure<CRYPT_PROVIDER_CERT_PARTIAL>(signerInfo.pasCertChain);
                using (var certificate = new X509Certificate2(leaf.pCert))
                {
                    return certificate.Subject;
                }
            }
            finally
            {
                data.dwStateAction = StateAction.Close;
                WinVerifyTrust(INVALID_HANDLE_VALUE, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                Marshal.FreeHGlobal(pFile);
                Marshal.FreeHGlobal(fileInfo.pcwszFilePath);
            }
        }
    }
}
