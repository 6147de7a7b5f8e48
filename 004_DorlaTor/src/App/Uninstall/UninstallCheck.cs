/*
 * Decides at startup whether an uninstall may go ahead, and reports the answer as the process exit
 * code: 0 lets it proceed and 1 refuses it. A constructor reads the startup arguments and the
 * profile's DisableSignOut flag. RunUninstallCheck then takes a global named mutex so a second
 * concurrent check is refused. It derives an admin confirmation code and accepts either that code
 * among the arguments or a code confirmed in a modal window. The code is built from a preshared
 * key decrypted from the per-user global config, plus the profile's tenant and user IDs. When that
 * config exists only under the UI user's SID, that user's config also supplies the IDs.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;

namespace App.Uninstall;

public class UninstallGuard
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    // dependencies
    private readonly DorlaTor.Contracts.IVpnService? _appContext;
    private IProcessExitService _environmentWrapper;
    private readonly ISkinManager _skinManager;
    private readonly Mutex? _uninstallCheckMutex;
    private IConfirmationCodeService _confirmationCodeService;


    /// <summary>
    /// Cache for LoadPresharedKey. It stays empty until a non-empty key is read, so an empty result
    /// is read again on each call.
    /// </summary>
    private string _preSharedKey = string.Empty;

    /// <summary>
    /// Defaults to true, so uninstall stays guarded unless a loaded profile has DisableSignOut set
    /// to false.
    /// </summary>
    private readonly bool _shouldDisableUninstall = true;

    private string? uninstallCheckMutexName;
    /// <summary>
    /// SID of the account running this process, read once for the type. It is null when
    /// WindowsIdentity has no user SID.
    /// </summary>
    private static string? _currentWinUserSid = WindowsIdentity.GetCurrent().User?.Value;


    /// <summary>
    /// Null when the app context or its profile is absent; code generation then falls back to
    /// default tenant and user IDs.
    /// </summary>
    private UserProfile? _CurrentProfile => _appContext?.CurrentProfile;
    public bool IsUninstallAllowed { get; }

    /// <summary>True when the uninstaller started this instance with the allow-uninstall switch.</summary>
    public bool IsLaunchedWithFlag() => IsUninstallAllowed;

    /// <summary>
    /// Kept for RunUninstallCheck, which also looks for the confirmation code itself among these
    /// arguments.
    /// </summary>
    private string[]? args;

    /// <summary>
    /// Takes the arguments from WPF startup and sets IsUninstallAllowed. It builds the mutex name,
    /// which needs _skinManager assigned first. DisableSignOut is copied from the current profile
    /// only when both context and profile exist; otherwise _shouldDisableUninstall keeps its
    /// default of true.
    /// </summary>
    public UninstallGuard(StartupEventArgs e, InternalDependenciesManager internalDependenciesManager, IProcessExitService environmentWrapper, IConfirmationCodeService confirmationCodeService)
    {
        _environmentWrapper = environmentWrapper;
        _confirmationCodeService = confirmationCodeService;
        _appContext = internalDependenciesManager.AppContext;
        _skinManager = internalDependenciesManager.SkinManager;

        args = e.Args;
        IsUninstallAllowed = args.Contains(JumpLists.JumpListArguments.UninstallEnforcement);

        Logger.Info($"CheckUninstallAllowed {IsUninstallAllowed}");

        InitializeMutexName();

        if (internalDependenciesManager.AppContext != null && internalDependenciesManager.AppContext.CurrentProfile != null)
        {
            Logger.Info($"AppContext and CurrentProfile are not null. DisableSignOut {internalDependenciesManager.AppContext.CurrentProfile.DisableSignOut}");
            _shouldDisableUninstall = (bool)internalDependenciesManager?.AppContext?.CurrentProfile?.DisableSignOut!;
        }
        else
        {
            Logger.Info($"internalDependenciesManager : {internalDependenciesManager}");
            Logger.Info($"AppContext {internalDependenciesManager?.AppContext} and CurrentProfile {_CurrentProfile} are not null, reading DisableSignOut value.");
        }
    }

    /// <summary>
    /// Same steps as the StartupEventArgs constructor, but the arguments come through
    /// StartupArgsHolder. Both the ?? true line and the block after it leave true when the context
    /// or profile is missing.
    /// </summary>
    public UninstallGuard(StartupArgsHolder startupArgs, InternalDependenciesManager internalDependenciesManager, IProcessExitService environmentWrapper, IConfirmationCodeService confirmationCodeService)
    {
        _environmentWrapper = environmentWrapper;
        _confirmationCodeService = confirmationCodeService;
        _appContext = internalDependenciesManager.AppContext;
        _skinManager = internalDependenciesManager.SkinManager;
        
        args = startupArgs.GetArgs();
        IsUninstallAllowed = args.Contains(JumpLists.JumpListArguments.UninstallEnforcement);

        Logger.Info($"CheckUninstallAllowed {IsUninstallAllowed}");

        InitializeMutexName();
        _shouldDisableUninstall = internalDependenciesManager.AppContext?.CurrentProfile?.DisableSignOut ?? true;

        if (internalDependenciesManager.AppContext != null && internalDependenciesManager.AppContext.CurrentProfile != null)
        {
            Logger.Info($"AppContext and CurrentProfile are not null.");
            _shouldDisableUninstall = (bool)internalDependenciesManager.AppContext?.CurrentProfile?.DisableSignOut!;
        }
        else
        {
            Logger.Info($"internalDependenciesManager : {internalDependenciesManager}");
            Logger.Info($"AppContext {internalDependenciesManager?.AppContext} and CurrentProfile {_CurrentProfile} are not null, reading DisableSignOut value.");
        }
    }

    /// <summary>
    /// Every path ends with an exit call: 0 lets the uninstall go ahead and 1 refuses it.
    /// </summary>
    public void RunUninstallCheck()
    {
        Logger.Info($"_shouldDisableUninstall {_shouldDisableUninstall}.");
        // DisableSignOut false means the profile does not guard uninstall, so it is allowed at
        // once, with no mutex or code.
        if (!_shouldDisableUninstall)
        {
            Logger.Info("Uninstall not disabled. Proceeding to uninstall.");
            _environmentWrapper.ForceExit(0);
            return;
        }
        
        bool createdNew = false;
        try
        {
            // Asks for initial ownership of a Global\\ mutex. createdNew is false when another
            // process already has a mutex of this name, and that check wins.
            using (Mutex isAppRunningMutex = new(true, uninstallCheckMutexName, out createdNew))
            {
                isAppRunningMutex.SetAccessControl(DorlaTorProcess.GetDefaultMutexAccessRights());

                if (!createdNew)
                {
                    Logger.Info("Uninstall check mutex already exists, exiting.");
                    _environmentWrapper.ForceExit(1);
                    return;
                }

                // Computed before the window opens so the same code can be compared with the
                // arguments and then given to the window.
                var confirmationCode = GenerateAdminConfirmationCode();

                // An uninstaller that already passes the correct code as a startup argument skips
                // the dialog.
                if (confirmationCode != null && args?.Contains(confirmationCode) == true)
                {
                    Logger.Info("Code is inside the startup args. Proceeding to uninstall.");
                    _environmentWrapper.ForceExit(0);
                    return;
                }

                // Blocks on the modal dialog; a true result means the code was confirmed.
                var confirmationResult = OpenUninstallWindow(confirmationCode);

                var exitCode = confirmationResult ? 0 : 1;
                Logger.Info($"Sending result to uninstaller: {exitCode}");

                _environmentWrapper.ForceExit(confirmationResult ? 0 : 1);
                return;
            }
        }
        catch (FileNotFoundException ex)
        {
            // A missing config file or folder while loading the key allows the uninstall with exit
            // 0. This path, like the next one, calls Environment.Exit instead of the wrapper.
            Logger.Error(ex, "error reading file, proceeding to uninstall.");
            Environment.Exit(0);
            return;
        }
        catch (DirectoryNotFoundException dex)
        {
            Logger.Error(dex, "error reading directory, proceeding to uninstall.");
            Environment.Exit(0);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the mutex or the dialog, refuses the uninstall
            // with exit 1.
            Logger.Error($"Error during uninstall check: {ex.Message}");
            _environmentWrapper.ForceExit(1);
            return;
        }
        finally
        {
            if (createdNew && _uninstallCheckMutex != null)
            {
                _uninstallCheckMutex.ReleaseMutex();
                _uninstallCheckMutex.Dispose();
            }
        }
    }

    protected void InitializeMutexName()
    {
        // The Global\\ prefix makes the name visible across sessions, so checks run by different
        // users still collide. For example, an AppNameLong of X gives
        // Global\\XUninstallCheckMutex.
        uninstallCheckMutexName = $"Global\\{_skinManager.AppNameLong}UninstallCheckMutex";
    }

    /// <summary>
    /// Returns the cached key if there is one. Otherwise it reads globalConfig.json from the
    /// service app-data folder under this process's SID, or else under the UI user's SID. It
    /// decrypts the file and caches TrueAlwaysOnConfirmationPresharedKey, returning string.Empty
    /// when that key is null or empty.
    /// </summary>
    protected string LoadPresharedKey()
    {
        if (!string.IsNullOrEmpty(_preSharedKey))
        {
            return _preSharedKey;
        }

        string sid = _currentWinUserSid;
        string configFilePathWithCurUserSid = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sid, "globalConfig.json");
        // The file can be missing under this SID when the process runs as another account, such as
        // an elevated one. The UI user's SID is then used, and that user's userConfig.json
        // supplies the tenant and user IDs.
        if (!File.Exists(configFilePathWithCurUserSid))
        {
            sid = ProcessExtensions.GetCurrentWinUserSidFromUI().Value;
            Logger.Info("Using sid location to get config: " + sid + ", probably elevated request.");
            configFilePathWithCurUserSid = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sid, "globalConfig.json");

            LoadElevatedUserConfig(sid);
        }

        FileStorage<GlobalConfig> globalConfigFileStorage = FileStorage<GlobalConfig>.ForFile(configFilePathWithCurUserSid);
        // The file is stored either fully encrypted as one string or as a GlobalConfig with
        // encrypted fields. Each form has its own path into GlobalConfigDecrypted.
        bool isGlobalConfigFullyEncrypted = globalConfigFileStorage.IsFullyEncrypted(configFilePathWithCurUserSid);

        GlobalConfigDecrypted fullyDecryptedGlobalConfig = new GlobalConfigDecrypted();
        if (isGlobalConfigFullyEncrypted)
        {
            string loadEncrypted = globalConfigFileStorage.LoadEncrypted();
            fullyDecryptedGlobalConfig.DecryptFullyEncrypted(loadEncrypted);
        }
        else
        {
            GlobalConfig globalConfig = globalConfigFileStorage.Load();
            fullyDecryptedGlobalConfig.DecryptPartiallyEncrypted(globalConfig);
        }

        _preSharedKey = fullyDecryptedGlobalConfig.TrueAlwaysOnConfirmationPresharedKey;

        if (string.IsNullOrEmpty(_preSharedKey))
        {
            Logger.Warn("Empty preshared key received.");
            return string.Empty;
        }

        return _preSharedKey;

    }

    /// <summary>
    /// Reads userConfig.json for the given SID, decrypting it in either stored form. It copies
    /// TenantId and UserId into the current profile so the code is built for that user. A missing
    /// file or a failed read is only logged.
    /// </summary>
    private void LoadElevatedUserConfig(string sid)
    {
        // loading user config from elevated sid.
        string userConfigFilePathWithSid = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sid, "userConfig.json");
        if (File.Exists(userConfigFilePathWithSid))
        {
            try
            {
                FileStorage<UserConfig> userConfigFileStorage = FileStorage<UserConfig>.ForFile(userConfigFilePathWithSid);
                bool isUserConfigFullyEncrypted = userConfigFileStorage.IsFullyEncrypted(userConfigFilePathWithSid);

                UserConfigDecrypted decryptedUserConfig = new UserConfigDecrypted();
                if (isUserConfigFullyEncrypted)
                {
                    string loadEncrypted = userConfigFileStorage.LoadEncrypted();
                    decryptedUserConfig.DecryptFullyEncrypted(loadEncrypted);
                }
                else
                {
                    UserConfig userConfig = userConfigFileStorage.Load();
                    decryptedUserConfig.DecryptPartiallyEncrypted(userConfig);
                }
                Logger.Info($"Loaded UserConfig for elevated SID. UserID: {decryptedUserConfig.UserId}");
                if (_appContext is not null)
                {
                    _appContext.CurrentProfile.TenantId = decryptedUserConfig.TenantId;
                    _appContext.CurrentProfile.UserID = decryptedUserConfig.UserId;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load UserConfig.");
            }
        }
        else
        {
            Logger.Error("Failed to load UserConfig.");
        }
    }

    /// <summary>
    /// Passes the preshared key and the tenant and user IDs to the confirmation code service; the
    /// IDs are defaults when there is no profile. The returned parts are joined with no separator
    /// into a single string.
    /// </summary>
    public virtual string GenerateAdminConfirmationCode()
    {
        string? presharedKey = LoadPresharedKey();
        
        return string.Join("", _confirmationCodeService.GenerateCode(presharedKey, _CurrentProfile?.TenantId ?? default, _CurrentProfile?.UserID ?? default));
    }

    /// <summary>
    /// Resolves the window's dependencies from WpfApplication.ServiceProvider, so that provider
    /// must be built before this runs.
    /// </summary>
    public virtual bool OpenUninstallWindow(string confirmationCode)
    {
        ExternalDependenciesManager externalDependenciesManager = WpfApplication.ServiceProvider.GetRequiredService<ExternalDependenciesManager>();
        StaticDependenciesManager staticDependenciesManager =
            WpfApplication.ServiceProvider.GetRequiredService<StaticDependenciesManager>();
        return ShowUninstallDialog(confirmationCode,
            new CodeConfirmationWindowWrapper(externalDependenciesManager, staticDependenciesManager));
    }

    /// <summary>
    /// When the code equals the joined ConfirmationCodeService.codeValidationErrorTryAgin value,
    /// the window shows the validation-error message instead of the incorrect-code message.
    /// </summary>
    public virtual bool ShowUninstallDialog(string confirmationCode,
        ICodeConfirmationWindowWrapper confirmationWindow)
    {
        bool IsErrorMsg = confirmationCode == string.Join(string.Empty, ConfirmationCodeService.codeValidationErrorTryAgin);
        
        return ShowCodeConfirmationWindow(confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.Uninstall,
            _skinManager.UninstallWindowTitle, confirmationCode, IsErrorMsg, _skinManager.UninstallWindowText);
    }

    /// <summary>
    /// Sets the window's position, dialog type, texts and OriginalCode, calls ShowCode(false) and
    /// keeps the window topmost. It picks one of two error messages by isError, then shows the
    /// window modally. A null dialog result counts as false.
    /// </summary>
    private bool ShowCodeConfirmationWindow(ICodeConfirmationWindowWrapper window,
        ConfirmationDialogVm.ConfirmationDialogType dialogType,
        string headerText, string originalCode, bool isError, string BodyText = "")
    {
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.DialogType = dialogType;
        window.HeaderText = headerText;
        window.BodyText = BodyText;
        window.OriginalCode = originalCode;
        window.ShowCode(false);
        window.Topmost = true;
        var errorMsg = isError
            ? "Code validation error. Please click Cancel and try again."
            : "Incorrect code. Please try again.";
        window.SetErrorMsg(errorMsg, isError);
        return window.ShowDialog().GetValueOrDefault();
    }

    /// <summary>
    /// Carries the startup arguments for the second constructor; the array may be null.
    /// </summary>
    public class StartupArgsHolder
    {
        private string[]? _args;

        public string[]? GetArgs() => _args;

        public void SetArgs(string[]? args) => _args = args;

        public StartupArgsHolder(string[]? args)
        {
            SetArgs(args);
        }
    }

    public interface IStartupArgsSource
    {
        string[] GetArgs();
    }
}
