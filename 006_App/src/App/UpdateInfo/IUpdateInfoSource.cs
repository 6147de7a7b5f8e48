using System.Threading.Tasks;
using DorlaTor.Core.Updater;

namespace App.UpdateInfo
{
    /// <summary>
    /// The updater's core (Updater/UpdateRunner): runs the call type of the updater
    /// parameters and returns the process result.
    /// </summary>
    public interface IUpdateInfoSource
    {
        Task<ErrorCode> GetUpdateInfoAsync();
    }
}
