using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;
using System;

namespace DorlaTor.ViewModel.Wrappers
{
    /// <summary>
    /// Represents an <see cref="WhoAmI"/> wrapper.
    /// </summary>
    public interface IWhoAmIWrapper
    {
        /// <summary>
        /// Returns the current user principal name.
        /// </summary>
        /// <param name="timeOut">
        /// <see cref="System.TimeSpan"/>
        /// <para/>
        /// On timeout expired return an empty string.
        /// </param>
        string GetUserPrincipalName(TimeSpan? timeOut = null);
    }
}
