using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.Core.Misc
{
    using System;
    using System.IO;
    using NLog;

    public static class StringProtection
    {
        // Versioned prefix: "DPAPI1:" + Base64(ProtectedData.Protect(utf8, _entropy, LocalMachine)).
        // LocalMachine scope (not CurrentUser) so different Windows users on the same box — including
        // the service (LocalSystem) and the GUI (interactive user) — derive the same plaintext from
        // the same blob. The _entropy here is the same hardware id the legacy AES path used.
        // Any value without the prefix is treated as legacy and routed through the AES path below,
        // so older installs migrate transparently on the next write.
        private const string DpapiPrefix = "DPAPI1:";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tied to Hardware.Current.Id, so if that id changes (for example falling back to the
        /// machine name) existing blobs no longer decrypt.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes(Hardware.Current.Id);

        // ---- Legacy AES material: used only to decrypt blobs written before the DPAPI format. ----
        private static readonly byte[] Key;

        private static readonly byte[] IV =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly byte[] Salt = { 0, 0, 0, 0, 0, 0, 0, 0 };
        // ---- End legacy AES material. ----

        static StringProtection()
        {
            // Legacy AES key derivation — kept for decrypt of pre-DPAPI blobs on disk.
            var key = new Rfc2898DeriveBytes(Hardware.Current.Id, Salt, 10);
            // 16 bytes selects AES-128 for the legacy key.
            var keySize = 128 / 8;  // Aes.KeySize / 8 = 16 bytes (AES-128)
            Key = key.GetBytes(keySize);
        }

        public static string Protect(string rawData)
        {
            return DpapiPrefix + DpapiEncryptToBase64(rawData);
        }

        public static string Unprotect(string encryptedData)
        {
            // Only the exact case-sensitive prefix selects DPAPI; null falls to the legacy path.
            if (HasDpapiPrefix(encryptedData))
            {
                return DpapiDecryptFromBase64(encryptedData.Substring(DpapiPrefix.Length));
            }

            // Legacy AES-Base64 path (pre-DPAPI blob).
            Logger.Warn("StringProtection: legacy AES blob detected; decrypted via legacy path.");
            // Legacy input that is not valid Base64 or fails padding throws rather than returning
            // a value.
            return LegacyAesDecrypt(encryptedData);
        }

        /// <summary>
        /// Decrypts a blob of the format before DPAPI (AES), as older profiles hold it.
        /// </summary>
        public static string LegacyUnprotect(string encryptedData)
        {
            return LegacyAesDecrypt(encryptedData);
        }

        /// <summary>
        /// Read a protected text file. Detects the DPAPI prefix; otherwise treats the content as a
        /// legacy plaintext file — we return it as-is and the next write will promote it to the
        /// DPAPI form.
        /// </summary>
        public static string ReadAllText(string path)
        {
            // Trimming drops whitespace or trailing newlines around the prefix, so plaintext files
            // are also returned trimmed.
            var content = File.ReadAllText(path).Trim();
            if (HasDpapiPrefix(content))
            {
                return DpapiDecryptFromBase64(content.Substring(DpapiPrefix.Length));
            }

            Logger.Warn("StringProtection: legacy plaintext at {0}; will be migrated on next write.", path);
            return content;
        }

        public static void WriteAllText(string path, string content)
        {
            File.WriteAllText(path, Protect(content));
        }

        public static void WriteAllBytes(string path, byte[] content)
        {
            // Raw bytes carry no prefix, so readers can only tell the format by attempting
            // Unprotect.
            var protectedContent = ProtectedData.Protect(content, _entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(path, protectedContent);
        }

        public static byte[] ReadAllBytes(string path)
        {
            var fileContent = File.ReadAllBytes(path);
            try
            {
                // Plaintext that happens to fail decryption is returned unchanged; a protected
                // file written under a different entropy is also returned as raw protected bytes.
                return ProtectedData.Unprotect(fileContent, _entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // Not DPAPI yet — legacy plaintext. Migration-read: return as-is and promote
                // to DPAPI on next WriteAllBytes.
                Logger.Warn("StringProtection: legacy plaintext at {0}; will be migrated on next write.", path);
                return fileContent;
            }
        }

        /// <summary>
        /// Migration-only helper: for a text file, guarantee the stored file is in DPAPI
        /// form. Idempotent — blobs already carrying the "DPAPI1:" prefix, or missing files, are
        /// left untouched.
        /// </summary>
        public static void EnsureProtectedText(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var content = File.ReadAllText(path).Trim();
            if (HasDpapiPrefix(content))
            {
                return;
            }

            // Rewrites the trimmed content, so surrounding whitespace in the original file is
            // lost.
            WriteAllText(path, content);
            Logger.Info("StringProtection: migrated plaintext at {0} to DPAPI form.", path);
        }

        /// <summary>
        /// Migration-only byte-form sibling of EnsureProtectedText for DPAPI-raw-byte files.
        /// Attempts an unprotect; if decryption fails, treats the on-disk bytes as
        /// legacy plaintext and rewrites them DPAPI-protected. Raw-byte files carry no prefix,
        /// so idempotence comes from the exception path.
        /// </summary>
        public static void EnsureProtectedBytes(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var raw = File.ReadAllBytes(path);
            try
            {
                _ = ProtectedData.Unprotect(raw, _entropy, DataProtectionScope.LocalMachine);
                // Already DPAPI-protected, leave alone.
            }
            catch (CryptographicException)
            {
                // Any file that fails to unprotect is wrapped again, including one protected under
                // different entropy, which then becomes doubly protected.
                WriteAllBytes(path, raw);
                Logger.Info("StringProtection: migrated plaintext at {0} to DPAPI form.", path);
            }
        }

        /// <summary>True for a value Protect wrote (it carries the DPAPI prefix).</summary>
        public static bool IsProtected(string data)
        {
            return HasDpapiPrefix(data);
        }

        private static bool HasDpapiPrefix(string data)
        {
            return data != null && data.StartsWith(DpapiPrefix, StringComparison.Ordinal);
        }

        private static string DpapiEncryptToBase64(string raw)
        {
            var utf8 = Encoding.UTF8.GetBytes(raw);
            var encrypted = ProtectedData.Protect(utf8, _entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        private static string DpapiDecryptFromBase64(string encoded)
        {
            var encrypted = Convert.FromBase64String(encoded);
            var utf8 = ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(utf8);
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }

        private static string LegacyAesDecrypt(string encryptedData)
        {
            using var aes = CreateAes();
            using var decryptTransform = aes.CreateDecryptor();
            var encryptedBytes = Convert.FromBase64String(encryptedData);
            var decryptedBytes = decryptTransform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
