using DorlaTor.Core.Updater;
using System.Collections.Generic;

namespace UpdateContracts
{
    public interface IUpdateConfiguration
    {
        /// <summary>
        /// Parameters, which determine the process of updating.
        /// </summary>
        UpdaterParams GetUpdaterParams();

        string ProductFullName { get; }

        /// <summary>
        /// Names left out of the update; the returned set is read-only to callers.
        /// </summary>
        IReadOnlySet<string> GetExcludedNames();
    }
}
