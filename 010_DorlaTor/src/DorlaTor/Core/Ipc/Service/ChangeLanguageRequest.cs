namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of IConfigSvc.UpdateUserLanguageConfigAsync.
/// </summary>
public class ChangeLanguageRequest
{
    public string Sid { get; set; }

    public string Language { get; set; }
}
