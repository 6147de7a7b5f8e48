using System.Collections;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace Tests.DesktopClient;

/// <summary>
/// The desktop client (Zenrora.dll) needs the WindowsDesktop runtime to run; these tests read its built
/// assembly: the compiled XAML and images its start and tray load, its texts, and its start switches.
/// </summary>
public class ClientAssemblyTests
{
    private static readonly Assembly Client = Assembly.LoadFrom(ClientPath());

    private static string ClientPath()
    {
        // tests/bin/<configuration>/<framework>/ beside 004_DorlaTor/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = output.Parent!.Name;
        string root = output.Parent.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, "004_DorlaTor", "bin", configuration, output.Name, "Zenrora.dll");
    }

    private static Dictionary<string, byte[]> CompiledResources()
    {
        using var reader = new ResourceReader(Client.GetManifestResourceStream("Zenrora.g.resources")!);
        var entries = new Dictionary<string, byte[]>();
        IDictionaryEnumerator entry = reader.GetEnumerator();
        while (entry.MoveNext())
        {
            reader.GetResourceData((string)entry.Key, out _, out byte[] data);
            entries[(string)entry.Key] = data;
        }
        return entries;
    }

    [Fact]
    public void StartNavigationsAndTrayFindTheirXamlAndImages()
    {
        var entries = CompiledResources();

        // StartupUri, NavigationWindow's first page, the pages Navigate<T> opens, OnboardingWindow's pages.
        foreach (string page in new[] { "views/navigationwindow", "views/loginpage", "views/mainpage",
                     "views/quickaccess/quickaccessloginpage", "views/quickaccess/quickaccessonboardingpage" })
        {
            Assert.Contains(page + ".baml", entries.Keys);
        }
        // The tray icon of each state (TaskbarIconVm), the window icon, the flags and the image fallback.
        foreach (string state in new[] { "disconnect", "connected", "connecting", "tray_open" })
        {
            Assert.Contains($"skin/images/icons/{state}.ico", entries.Keys);
            Assert.Contains($"skin/images/icons/{state}_light.ico", entries.Keys);
        }
        Assert.Contains("skin/images/icons/app_tray.ico", entries.Keys);
        Assert.Contains("skin/images/flags/automatic.png", entries.Keys);
        Assert.Contains("images/transparent-pixel.png", entries.Keys);

        // App.xaml holds the keys SkinManager, LanguageItem and the tray look up.
        string app = Encoding.UTF8.GetString(entries["app.baml"]);
        foreach (string key in new[] { "AppDispNameShort", "AppNameLong", "FindWorkspaceUrl", "SupportEmail", "uk-flag", "SysTrayMenuDefault" })
        {
            Assert.Contains(key, app);
        }
    }

    [Fact]
    public void EveryTextTheResourceClassReadsIsThere()
    {
        Type texts = Client.GetType("DorlaTor.Languages.Resources", throwOnError: true)!;

        var missing = texts.GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.PropertyType == typeof(string))
            .Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
            .Select(p => p.Name)
            .ToList();

        Assert.Empty(missing);
    }

    [Theory]
    [InlineData("IsShutdownArg", "/exit")] // the updater stops the running client
    [InlineData("IsUninstallEnforcementArg", "/CheckUninstallAllowed")] // the updater asks before uninstalling
    [InlineData("IsSettingsArg", "/StartReasons:32")] // the updater after a successful update
    [InlineData("IsNoAutoUpdateArg", "/StartReasons:1024")] // the agent after a user switch
    public void StartSwitchesAreReadAsTheirSendersWriteThem(string check, string argument)
    {
        MethodInfo method = Client.GetType("AgentStartup.AppStartup", throwOnError: true)!.GetMethod(check)!;

        Assert.True((bool)method.Invoke(null, new object[] { new[] { "Zenrora.exe", argument } })!);
        Assert.False((bool)method.Invoke(null, new object[] { new[] { "Zenrora.exe", "/background" } })!);
    }
}
