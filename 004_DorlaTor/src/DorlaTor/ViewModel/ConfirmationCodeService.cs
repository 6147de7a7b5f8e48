/*
 * Derives a six-digit confirmation code from the current UTC date, a workspace ID, a pre-shared
 * key and a user ID, with each digit from 0 to 8. GenerateCode joins those strings and inverts
 * every byte. It hashes the result with SHA-256 through GetFinalMaterial, then getConfirmationCode
 * reverses the digest, shifts each byte left by two and reduces six chosen bytes modulo 9. If
 * hashing throws or any input is empty, the -9 sentinel array is returned instead. Because the
 * date is part of the input, the code changes at UTC midnight.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.ViewModel
{
    public class ConfirmationCodeService : IConfirmationCodeService
    {
        /// <summary>
        /// Indices into the reversed 32-byte SHA-256 digest, one per output digit; each index must
        /// stay below the digest length.
        /// </summary>
        public static readonly int[] chosenBitsListFromDigest = { 2, 7, 12, 10, 19, 6 };
        /// <summary>
        /// Returned on failure. A byte modulo 9 can never give -9, so callers can tell this array
        /// from a real code; its length also sets the minimum digest size checked in
        /// getConfirmationCode.
        /// </summary>
        public static readonly int[] codeValidationErrorTryAgin = { -9, -9, -9, -9, -9, -9 };

        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public int[] GenerateCode(string preSharedKey, string workspaceID, string userID)
        {
            Logger.Trace("Start GenerateCode before quite/signout");
            // The strings are joined with no separator, so the order date, workspace, key, user
            // fixes the hashed input; a null argument concatenates as empty.
            var strData = GetTimestampMaterial() + workspaceID + preSharedKey + userID;
            // The byte values depend on Encoding.Default, so the same strings can hash differently
            // where the default encoding differs.
            var data = Encoding.Default.GetBytes(strData);
            int[] result;

            for (int i = 0; i < data.Length; i++)
            {
                # region Reverse bits

                // Bitwise NOT of each byte, for example 0x41 becomes 0xBE.
                data[i] = (byte)~data[i];

                #endregion
            }

            var finalMaterial = GetFinalMaterial(data);
            // Reference comparison: GetFinalMaterial returns the very same array only when hashing
            // threw.
            if (finalMaterial == data)
            {
                result = codeValidationErrorTryAgin;
            }
            else
            {
                result = getConfirmationCode(finalMaterial, preSharedKey, workspaceID, userID);
            }

            return result;
        }
       
        private int[] getConfirmationCode(byte[] fromDigest, string preSharedKey, string workspaceID, string userID)
        {
            List<int> resultList = new List<int>();

            // A SHA-256 digest has 32 bytes, so the length test passes for normal input; an empty
            // key, workspace or user gives the sentinel.
            if (fromDigest.Length < codeValidationErrorTryAgin.Length || string.IsNullOrEmpty(preSharedKey)
                   || string.IsNullOrEmpty(workspaceID) || string.IsNullOrEmpty(userID))
            {
                Logger.Trace("Fail to Get ConfirmationCode because missing some input data.");
                resultList.AddRange(codeValidationErrorTryAgin);
            }
            else
            {

                byte[] fromDigestReverse = fromDigest.Reverse().ToArray();
                int res;
                for (int i = 0; i < fromDigestReverse.Length; i++)
                {
                    // The cast keeps only the low eight bits, so 0xC5 (197) shifts to 788 and
                    // becomes 20; every result is a multiple of 4 from 0 to 252.
                    fromDigestReverse[i] = (byte)(fromDigestReverse[i] << 2);
                }

                for (int i = 0; i < chosenBitsListFromDigest.Length; i++)
                {
                    // For example 20 % 9 gives 2; index 2 of the reversed array is digest byte 29.
                    res = fromDigestReverse[chosenBitsListFromDigest[i]] % 9;
                    resultList.Add(res);
                }
            }
            return resultList.ToArray();
        }

        private string GetTimestampMaterial()
        {
            DateTime now = DateTime.Now.ToUniversalTime();
            // Zero padding gives a fixed year/MM/dd form, so month 3 and day 5 become 03 and 05.
            string day = now.Day.ToString().PadLeft(2, '0');
            string month = now.Month.ToString().PadLeft(2, '0');
            string year = now.Year.ToString();
            string dateStr = $"{year}/{month}/{day}";
            Logger.Trace("The date we using for code calculation is : " + dateStr + ".");
            return dateStr;
        }

        private byte[] GetFinalMaterial(byte[] value)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) //Create SHA256 object 
            {
                try
                {
                    Logger.Trace("in GetFinalMaterial to Get hash code.");
                    // Only ArgumentNullException and ObjectDisposedException are caught; either
                    // one returns the input array unchanged, which GenerateCode detects by
                    // reference.
                    hash = sha.ComputeHash(value); //retrive the hash value
                }
                catch (ArgumentNullException exp)
                {
                    Logger.Warn("Fail to Get hash code : exp " + exp.Message);
                    hash = value;
                }
                catch (ObjectDisposedException exp)
                {
                    Logger.Warn("Fail to Get hash code : exp " + exp.Message);
                    hash = value;
                }
            }
            return hash;
        }
    }
}
