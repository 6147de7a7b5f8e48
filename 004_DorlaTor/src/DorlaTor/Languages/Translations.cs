namespace DorlaTor.Languages
{
    /// <summary>
    /// Texts named by their resource key.
    /// </summary>
    public enum Translations
    {
        YouHaveBeenUpgradedToDotDotDot,
    }

    public static class TranslationsExtensions
    {
        /// <summary>
        /// The text of the current language, through LanguageManager (the key itself when none).
        /// </summary>
        public static string Translate(this Translations key) => LanguageManager.GetLocalizedString(key.ToString());
    }
}
