/*
 * Declares asynchronous updater operations: checking for and executing updates, rolling back,
 * installing a package from a path, and removal.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Updater;


namespace UpdaterContracts
{
    public interface IUpdaterClient
    {
        Task RollbackAsync();
        Task<bool> IsUpdateAvailableAsync();
        Task<UpdateResult> ExecuteAsync();
        Task InstallPackageAsync(string packagePath);
        Task RemoveAsync();
        /// <summary>
        /// Unlike the parameterless overload, this one names the product to remove.
        /// </summary>
        Task RemoveAsync(string product);
    }
}
