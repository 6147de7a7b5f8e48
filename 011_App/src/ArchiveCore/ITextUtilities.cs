namespace ArchiveCore
{
    /// <summary>
    /// GetSafeHostName works on a string, while ReplaceText and NormalizeText act on the file at the
    /// path.
    /// </summary>
    public interface ITextUtilities
    {
        string GetSafeHostName(string fallbackName);
        void ReplaceText(string path, string oldValue, string newValue);
        void NormalizeText(string path);
    }
}
