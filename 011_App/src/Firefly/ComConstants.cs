namespace Firefly
{
    /// <summary>
    /// An accessor of the strings the code hides (the Firefly module's COM class name). The hidden
    /// strings are not in the repository and are not decoded here: the accessor gives no text.
    /// </summary>
    internal static class ComConstants
    {
        internal static string GoVR1cxmf3 => null;
    }
}
