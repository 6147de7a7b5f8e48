using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Configuration queries of the clients.
/// </summary>
public interface IConfigSvc
{
    Task<bool> IsSwgEnabled();

    Task<GlobalConfig> GetGlobalConfig();

    Task<UserConfig> GetUserConfig(string sid);

    Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest request);

    Task<bool> IsConnectedToTrustedNetwork();
}
