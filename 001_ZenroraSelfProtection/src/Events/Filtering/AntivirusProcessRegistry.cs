namespace Zenrora.SelfProtection.Events.Filtering;

/// <summary>
/// Resolves a process executable path to a known antivirus vendor using a name index
/// built from <see cref="AntivirusProcessNames.ByVendor"/>. Lookups are case-insensitive
/// on the executable file name.
/// </summary>
public class AntivirusProcessRegistry : IAntivirusProcessRegistry
{
    private const string LogPrefix = "[AntivirusProcessRegistry]";

    private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("selfprotection");

    private readonly Dictionary<string, string> _vendorByProcessName;

    /// <summary> Builds the process-name index from <see cref="AntivirusProcessNames.ByVendor"/>. </summary>
    public AntivirusProcessRegistry() => _vendorByProcessName = BuildIndex();

    /// <inheritdoc />
    public bool TryGetAntivirusVendor(string? processImagePath, out string? vendor)
    {
        vendor = null;

        // A null or empty path never matches, and vendor stays null.
        if (string.IsNullOrEmpty(processImagePath))
        {
            return false;
        }

        // Only the file name is compared; the directory is ignored, so a listed name matches in
        // any location.
        var fileName = Path.GetFileName(processImagePath);
        return !string.IsNullOrEmpty(fileName) && _vendorByProcessName.TryGetValue(fileName, out vendor);
    }

    /// <summary> Flattens the vendor map into process-name -> vendor, case-insensitively. </summary>
    private static Dictionary<string, string> BuildIndex()
    {
        // Keys compare case-insensitively, so "X.EXE" and "x.exe" are one entry.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (vendor, processNames) in AntivirusProcessNames.ByVendor)
        {
            foreach (var processName in processNames)
            {
                // A name listed under several vendors keeps whichever vendor is enumerated last.
                index[processName] = vendor;
            }
        }

        _logger.Info($"{LogPrefix} loaded {index.Count} process names " +
            $"from {AntivirusProcessNames.ByVendor.Count} vendors");

        return index;
    }
}
