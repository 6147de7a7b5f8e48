namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The smart notification widget's content as the web API sends it (the smartNotification member).
    /// </summary>
    public class SmartWidgetData
    {
    }
}
