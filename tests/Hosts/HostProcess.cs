using System.Diagnostics;

namespace Tests.Hosts;

/// <summary>
/// Runs one of the product's programs (built beside the tests) under its own product name, so
/// its pipes don't meet another run's.
/// </summary>
internal sealed class HostProcess : IDisposable
{
    public readonly string ProductName;
    public readonly Process Process;

    public HostProcess(string dll, string args = "", string productName = null)
    {
        ProductName = productName ?? NewProductName();
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["Zenrora_ProductName"] = ProductName;
        Process = Process.Start(start);
        Process.OutputDataReceived += (_, _) => { };
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public static string NewProductName() => "HostTest" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill(true);
        Process.WaitForExit();
        Process.Dispose();
        // The program logs under <LocalAppData>/<ProductName>; this run's product name is its own.
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
        if (Directory.Exists(appData))
            Directory.Delete(appData, true);
    }
}
