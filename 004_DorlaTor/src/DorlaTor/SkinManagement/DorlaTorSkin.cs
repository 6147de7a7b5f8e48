/*
 * Keeps one shared set of display strings for application identity and window titles and texts.
 * Four of them come from the running application's resource dictionary, and the rest come from the
 * localized Resources class. The private constructor fills them once and subscribes to
 * LanguageManager.LanguageChanged. Each language change sets Resources.Culture, re-reads every
 * string and raises PropertyChanged, so bindings to Default refresh. Setters are private, so only
 * the constructor and the language handler change values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DorlaTor.Core.API;
using DorlaTor.Languages;

namespace DorlaTor.SkinManagement;

/// <summary>
/// Read-only contract for the skin strings, so holders such as InternalDependenciesManager need not
/// depend on the concrete singleton.
/// </summary>
public interface ISkinManager
{
    string AppDispNameShort { get; }

    string AppNameLong { get; }

    string SupportEmail { get; }

    string FindWorkspaceUrl { get; }

    string LogoutWindowTitle { get; }

    string LogoutWindowCodeTitle { get; }

    string ExitWindowTitle { get; }

    string ExitWindowCodeTitle { get; }


    string ExitWindowText { get; }

    string UninstallWindowTitle { get; }

    string UninstallWindowText { get; }

    private static readonly SkinManager defaultInstance;

    public static SkinManager Default => defaultInstance;
}

public class SkinManager : ISkinManager, INotifyPropertyChanged
{
    /// <summary>
    /// The static initializer creates this the first time the type is used, so the application
    /// object and its resources must already exist then; every caller of Default shares this one
    /// instance.
    /// </summary>
    private static readonly SkinManager instance = new SkinManager();
    public static SkinManager Default => instance;
    private string? appDispNameShort;
    public string AppDispNameShort
    {
        get => appDispNameShort;
        // Compares ordinally and raises PropertyChanged only on a real change, a pattern every
        // setter below repeats. Example: assigning "Exit" over "exit" notifies, but assigning
        // "Exit" over "Exit" does not.
        private set
        {
            if (!string.Equals(appDispNameShort, value, StringComparison.Ordinal))
            {
                appDispNameShort = value;
                OnPropertyChanged(nameof(AppDispNameShort));
            }
        }
    }

    private string? appNameLong;
    public string AppNameLong
    {
        get => appNameLong;
        private set
        {
            if (!string.Equals(appNameLong, value, StringComparison.Ordinal))
            {
                appNameLong = value;
                OnPropertyChanged(nameof(AppNameLong));
            }
        }
    }

    private string? supportEmail;
    public string SupportEmail
    {
        get => supportEmail;
        private set
        {
            if (!string.Equals(supportEmail, value, StringComparison.Ordinal))
            {
                supportEmail = value;
                OnPropertyChanged(nameof(SupportEmail));
            }
        }
    }

    private string? findWorkspaceUrl;
    public string FindWorkspaceUrl
    {
        get => findWorkspaceUrl;
        private set
        {
            if (!string.Equals(findWorkspaceUrl, value, StringComparison.Ordinal))
            {
                findWorkspaceUrl = value;
                OnPropertyChanged(nameof(FindWorkspaceUrl));
            }
        }
    }

    private string? logoutWindowTitle;
    public string LogoutWindowTitle
    {
        get => logoutWindowTitle;
        private set
        {
            if (!string.Equals(logoutWindowTitle, value, StringComparison.Ordinal))
            {
                logoutWindowTitle = value;
                OnPropertyChanged(nameof(LogoutWindowTitle));
            }
        }
    }

    private string? logoutWindowCodeTitle;

    public string LogoutWindowCodeTitle
    {
        get => logoutWindowCodeTitle;
        private set
        {
            if (!string.Equals(logoutWindowCodeTitle, value, StringComparison.Ordinal))
            {
                logoutWindowCodeTitle = value;
                OnPropertyChanged(nameof(LogoutWindowCodeTitle));
            }
        }
    }

    private string? exitWindowTitle;
    public string ExitWindowTitle
    {
        get => exitWindowTitle;
        private set
        {
            if (!string.Equals(exitWindowTitle, value, StringComparison.Ordinal))
            {
                exitWindowTitle = value;
                OnPropertyChanged(nameof(ExitWindowTitle));
            }
        }
    }

    private string? exitWindowCodeTitle;
    public string ExitWindowCodeTitle
    {
        get => exitWindowCodeTitle;
        private set
        {
            if (!string.Equals(exitWindowCodeTitle, value, StringComparison.Ordinal))
            {
                exitWindowCodeTitle = value;
                OnPropertyChanged(nameof(ExitWindowCodeTitle));
            }
        }
    }

    private string? exitWindowText;
    public string ExitWindowText
    {
        get => exitWindowText;
        private set
        {
            if (!string.Equals(exitWindowText, value, StringComparison.Ordinal))
            {
                exitWindowText = value;
                OnPropertyChanged(nameof(ExitWindowText));
            }
        }
    }

    private string? uninstallWindowTitle;
    public string UninstallWindowTitle
    {
        get => uninstallWindowTitle;
        private set
        {
            if (!string.Equals(uninstallWindowTitle, value, StringComparison.Ordinal))
            {
                uninstallWindowTitle = value;
                OnPropertyChanged(nameof(UninstallWindowTitle));
            }
        }
    }

    private string? uninstallWindowText;
    public string UninstallWindowText
    {
        get => uninstallWindowText;
        private set
        {
            if (!string.Equals(uninstallWindowText, value, StringComparison.Ordinal))
            {
                uninstallWindowText = value;
                OnPropertyChanged(nameof(UninstallWindowText));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Runs on each LanguageChanged event; a code that CultureInfo rejects throws here before any
    /// string is updated.
    /// </summary>
    private void OnLanguageChanged(string cultureCode)
    {
        // Must come first, because the Resources.* reads below resolve against this culture and
        // would otherwise return strings in the previous language.
        Resources.Culture = new System.Globalization.CultureInfo(cultureCode);
        // Values from the application dictionary are cast to string, so a non-string entry under
        // one of these four keys throws; these four do not depend on Resources.Culture.
        AppDispNameShort = (string)WpfApplication.Current.Resources["AppDispNameShort"];
        // Raised again after the setter's own check, so listeners hear about each property on
        // every language change, and twice when the value actually changed.
        OnPropertyChanged(nameof(AppDispNameShort));

        AppNameLong = (string)WpfApplication.Current.Resources["AppNameLong"];
        OnPropertyChanged(nameof(AppNameLong));

        FindWorkspaceUrl = (string)WpfApplication.Current.Resources["FindWorkspaceUrl"];
        OnPropertyChanged(nameof(FindWorkspaceUrl));

        SupportEmail = (string)WpfApplication.Current.Resources["SupportEmail"];
        OnPropertyChanged(nameof(SupportEmail));

        ExitWindowTitle = Resources.ExitWindowTitle;
        OnPropertyChanged(nameof(ExitWindowTitle));

        ExitWindowCodeTitle = Resources.ExitWindowCodeTitle;
        OnPropertyChanged(nameof(ExitWindowCodeTitle));

        LogoutWindowTitle = Resources.LogoutWindowTitle;
        OnPropertyChanged(nameof(LogoutWindowTitle));

        LogoutWindowCodeTitle = Resources.LogoutWindowCodeTitle;
        OnPropertyChanged(nameof(LogoutWindowCodeTitle));

        ExitWindowText = Resources.ExitWindowText;
        OnPropertyChanged(nameof(ExitWindowText));

        UninstallWindowTitle = Resources.UninstallWindowTitle;
        OnPropertyChanged(nameof(UninstallWindowTitle));

        UninstallWindowText = Resources.UninstallWindowText;
        OnPropertyChanged(nameof(UninstallWindowText));
    }

    /// <summary>
    /// All eleven strings are filled before the language handler is attached; no listener exists
    /// yet, so the setters' notifications here reach no one.
    /// </summary>
    private SkinManager()
    {
        AppDispNameShort = (string)WpfApplication.Current.Resources["AppDispNameShort"];
        AppNameLong = (string)WpfApplication.Current.Resources["AppNameLong"];
        FindWorkspaceUrl = (string)WpfApplication.Current.Resources["FindWorkspaceUrl"];
        SupportEmail = (string)WpfApplication.Current.Resources["SupportEmail"];
        ExitWindowTitle = Resources.ExitWindowTitle;
        ExitWindowCodeTitle = Resources.ExitWindowCodeTitle;
        LogoutWindowTitle = Resources.LogoutWindowTitle;
        LogoutWindowCodeTitle = Resources.LogoutWindowCodeTitle;
        ExitWindowText = Resources.ExitWindowText;
        UninstallWindowTitle = Resources.UninstallWindowTitle;
        UninstallWindowText = Resources.UninstallWindowText;
        // Never detached, so this singleton receives language changes for as long as
        // LanguageManager keeps the subscription.
        LanguageManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// CallerMemberName supplies the name when it is omitted, but every call in this class passes
    /// nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
