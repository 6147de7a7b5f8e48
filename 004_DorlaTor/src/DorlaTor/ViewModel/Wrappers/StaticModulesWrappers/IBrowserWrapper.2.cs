/*
 * Contract with a single method that opens a given URL.
 */
using System.Net.NetworkInformation;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    public interface IBrowserWrapper
    {
        void OpenUrl(string url);
    }
}
