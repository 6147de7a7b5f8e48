/*
 * Exposes WhoAmI's user-principal-name lookup through IWhoAmIWrapper and passes the optional
 * timeout on unchanged, null included.
 */
using System;
using DorlaTor.Core.Extensions;

namespace DorlaTor.ViewModel.Wrappers
{
    public class WhoAmIWrapper : IWhoAmIWrapper
    {
        public string GetUserPrincipalName(TimeSpan? timeOut = null)
        {
            return WhoAmI.GetUserPrincipalNameFromOutput(timeOut);
        }
    }
}
