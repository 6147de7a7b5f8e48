using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Tests.DesktopClient;

/// <summary>
/// The desktop client (Zenrora.dll) needs the WindowsDesktop runtime to run; these tests read its built
/// assembly: the compiled XAML and images its start and tray load, its texts (against the sources that
/// read them), and its start switches.
/// </summary>
public class ClientAssemblyTests
{
    // tests/bin/<configuration>/<framework>/ beside 004_DorlaTor/bin/<configuration>/<framework>/
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    private static readonly string Project = Path.Combine(Output.Parent!.Parent!.Parent!.Parent!.FullName, "004_DorlaTor");
    private static readonly Assembly Client =
        Assembly.LoadFrom(Path.Combine(Project, "bin", Output.Parent.Name, Output.Name, "Zenrora.dll"));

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

    private const string TextRead = @"(?<![\w.])(?:(?:DorlaTor\.)?Languages\.)?Resources\.(\w+)";
    private static readonly Regex Reference = new(TextRead);
    private static readonly Regex PassedOn = new(@"(\w+)\s*=>\s*" + TextRead + @"\s*;");
    private static readonly Regex FormatCall = new(@"\b[Ss]tring\.Format\s*\(");

    /// <summary>
    /// A text that the built code hands to string.Format, itself or through a property that returns
    /// it, carries {0} to {n-1} for the n arguments passed; a text read any other way is shown as it
    /// is and carries none. Texts that no code names are not checked.
    /// </summary>
    [Fact]
    public void EveryTextCarriesThePlaceholdersOfTheFormatsThatReadIt()
    {
        var texts = new ResourceManager("DorlaTor.Languages.Resources", Client)
            .GetResourceSet(CultureInfo.InvariantCulture, true, false)!.Cast<DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        var leftOut = XDocument.Load(Path.Combine(Project, "004_DorlaTor.csproj")).Descendants("Compile")
            .Select(c => (string?)c.Attribute("Remove")).OfType<string>()
            .Select(path => Path.GetFullPath(Path.Combine(Project, path))).ToHashSet();
        var sources = Directory.EnumerateFiles(Path.Combine(Project, "src"), "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".xaml") || f.EndsWith(".cs") && !f.EndsWith(".Designer.cs") && !leftOut.Contains(f))
            .ToDictionary(f => Path.GetRelativePath(Project, f), File.ReadAllText);
        var passedOn = sources.Values.SelectMany(s => PassedOn.Matches(s)).Where(m => texts.ContainsKey(m.Groups[2].Value))
            .ToLookup(m => m.Groups[1].Value, m => m.Groups[2].Value);

        // Each read: the text's key, the arguments formatted into it (none when shown as is), where.
        var reads = new List<(string Key, int Arguments, string File)>();
        var formattedAt = new HashSet<(string File, int KeyAt)>();
        var formattedProperties = new HashSet<string>();
        foreach (var (file, source) in sources)
        {
            foreach (Match call in FormatCall.Matches(source))
            {
                int at = call.Index + call.Length;
                var arguments = Arguments(source, at);
                string format = Regex.Replace(arguments[0].Trim(), @"^\(\w+\)", "");
                Match text = Reference.Match(source, at, arguments[0].Length);
                if (text.Success && text.Value == format && texts.ContainsKey(text.Groups[1].Value))
                {
                    reads.Add((text.Groups[1].Value, arguments.Count - 1, file));
                    formattedAt.Add((file, text.Groups[1].Index));
                }
                else if (passedOn.Contains(format))
                {
                    reads.AddRange(passedOn[format].Distinct().Select(key => (key, arguments.Count - 1, file + " through " + format)));
                    formattedProperties.Add(format);
                }
            }
        }
        foreach (var (file, source) in sources)
        {
            formattedAt.UnionWith(PassedOn.Matches(source).Where(m => formattedProperties.Contains(m.Groups[1].Value))
                .Select(m => (file, m.Groups[2].Index)));
            reads.AddRange(Reference.Matches(source)
                .Where(m => texts.ContainsKey(m.Groups[1].Value) && !formattedAt.Contains((file, m.Groups[1].Index)))
                .Select(m => (m.Groups[1].Value, 0, file)));
        }

        var wrong = reads.GroupBy(r => r.Key)
            .Where(g => g.Select(r => r.Arguments).Distinct().Count() > 1 || !Regex.Matches(texts[g.Key], @"(?<!\{)\{(\d+)[^}]*\}")
                .Select(m => int.Parse(m.Groups[1].Value)).ToHashSet().SetEquals(Enumerable.Range(0, g.First().Arguments)))
            .Select(g => $"{g.Key} = \"{texts[g.Key]}\" read with " + string.Join(", ", g.Select(r => $"{r.Arguments} in {r.File}")))
            .ToList();

        Assert.Contains(("UpdateHeaderFormat", 1, Path.Combine("src", "DorlaTor", "ViewModel", "DownloadUpdatesVm.cs")), reads);
        Assert.Empty(wrong);
    }

    /// <summary>The arguments of the call whose parenthesis opens before <paramref name="start"/>.</summary>
    private static List<string> Arguments(string source, int start)
    {
        var arguments = new List<string>();
        int depth = 0, from = start;
        for (int i = start; ; i++)
        {
            char c = source[i];
            if (c is '"' or '\'')
            {
                for (i++; source[i] != c; i++)
                {
                    if (source[i] == '\\')
                        i++;
                }
            }
            else if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}' && depth-- == 0 || c == ',' && depth == 0)
            {
                arguments.Add(source[from..i]);
                from = i + 1;
                if (c != ',')
                    return arguments;
            }
        }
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

    [Fact]
    public void StartingTheConnectedClockAddsNoSecondThatDidNotPass()
    {
        Type clockType = Client.GetType("Clock.UptimeClock", throwOnError: true)!;
        object clock = Activator.CreateInstance(clockType)!;

        clockType.GetMethod("Start")!.Invoke(clock, null);
        Thread.Sleep(200);
        clockType.GetMethod("Stop")!.Invoke(clock, null);

        // A new clock shows one second (ResetTo ticks once); the first timer tick is a second away.
        Assert.Equal("00:00:01", (string)clockType.GetMethod("GetDisplay")!.Invoke(clock, null)!);
    }
}
