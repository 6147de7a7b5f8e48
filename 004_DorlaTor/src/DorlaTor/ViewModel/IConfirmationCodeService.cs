/*
 * Contract that makes a numeric code array from a pre-shared key, a workspace ID and a user ID.
 */
using System.Security.Cryptography;

namespace DorlaTor.ViewModel
{
    public interface IConfirmationCodeService
    {
        int[] GenerateCode(string preSharedKey, string workspaceID, string userID);
    }
}
