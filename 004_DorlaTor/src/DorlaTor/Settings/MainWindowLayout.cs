/*
 * Holds the main window's last position and the work area it was measured against, as an object
 * serialized by Newtonsoft under fixed JSON keys. Every value is nullable, so a key absent from
 * stored JSON leaves its property null rather than zero, letting callers tell a never-saved value
 * from a real coordinate.
 */
using Newtonsoft.Json;
using DorlaTor.Core.FileUtilities;

namespace DorlaTor.WindowLayout;

public class MainWindowLayout
{
    private double? left;

    private double? top;

    private double? workAreaLeft;

    private double? workAreaTop;

    private double? workAreaWidth;

    private double? workAreaHeight;

    private int? launchesStoredAreaMissing;

    /// <summary>
    /// The key strings in these attributes, not the C# names, decide how stored JSON maps in;
    /// changing a key leaves previously saved values unread.
    /// </summary>
    [JsonProperty("left")]
    public double? Left
    {
        get => left;
        set => left = value;
    }

    [JsonProperty("top")]
    public double? Top
    {
        get => top;
        set => top = value;
    }

    [JsonProperty("workAreaLeft")]
    public double? WorkAreaLeft
    {
        get => workAreaLeft;
        set => workAreaLeft = value;
    }

    [JsonProperty("workAreaTop")]
    public double? WorkAreaTop
    {
        get => workAreaTop;
        set => workAreaTop = value;
    }

    [JsonProperty("workAreaWidth")]
    public double? WorkAreaWidth
    {
        get => workAreaWidth;
        set => workAreaWidth = value;
    }

    [JsonProperty("workAreaHeight")]
    public double? WorkAreaHeight
    {
        get => workAreaHeight;
        set => workAreaHeight = value;
    }

    [JsonProperty("launchesStoredAreaMissing")]
    public int? LaunchesStoredAreaMissing
    {
        get => launchesStoredAreaMissing;
        set => launchesStoredAreaMissing = value;
    }
}
