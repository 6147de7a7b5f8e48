/*
 * Tracks the application's chosen language and resolves which language code to use at startup.
 * GetEffectiveLanguageCode picks among a user-config value, a ui.lang file next to the UI
 * executable and the OS UI culture, falling back to "en". ChangeLanguage stores a code in the
 * shared currentCulture field and notifies LanguageChanged subscribers. GetCurrentCultureCode and
 * GetLocalizedString read that field, so until ChangeLanguage runs they use "en". A fixed
 * five-entry table maps language codes to display names and flag keys.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using NLog;
using Zenrora.CrossSolution;
using DorlaTor.Core;

namespace DorlaTor.Languages
{
    public static class LanguageManager
    {
        /// <summary>
        /// Raised by ChangeLanguage with the stored code; it does not touch thread cultures, which
        /// only SetThreadCulture changes.
        /// </summary>
        public static event Action<string> LanguageChanged;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until ChangeLanguage first runs, so every reader falls back to "en" until then.
        /// </summary>
        private static string currentCulture;

        /// <summary>
        /// (Name, LanguageCode, FlagResourceKey)
        /// </summary>
        private static readonly List<(string Name, string Code, string FlagKey)>
            LANGUAGE_DEFINITIONS = new List<(string, string, string)>
            {
                ("English", "en", "uk-flag"),
                ("Français", "fr", "fr-flag"),
                ("Español", "es", "es-flag"),
                ("Deutsch", "de", "de-flag"),
                ("Italiano", "it", "it-flag")
           };

        private static string GetValidCultureCode(string cultureCode)
        {
            if (string.IsNullOrEmpty(cultureCode))
            {
                Logger.Warn("Culture code was null or empty. Defaulting to 'en'.");
                // An empty request keeps the already stored code when there is one, and only
                // otherwise yields "en".
                return currentCulture ?? "en";
            }
            return cultureCode;
        }

        public static void ChangeLanguage(string cultureCode)
        {
            cultureCode = GetValidCultureCode(cultureCode);
            currentCulture = cultureCode;
            LanguageChanged?.Invoke(cultureCode);
        }

        public static void SetThreadCulture(string cultureCode)
        {
            cultureCode = GetValidCultureCode(cultureCode);
            CultureInfo cultureInfo = new CultureInfo(cultureCode);
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
        }

        public static string GetCurrentCultureCode()
        {
            return currentCulture ?? "en";
        }

        public static string GetLanguageNameFromCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            string languagePart = GetBaseLanguageLower(code);

            // The code is first reduced to its base language, so "fr-CA" becomes "fr" and matches
            // "Français".
            var language = LANGUAGE_DEFINITIONS
                .FirstOrDefault(x => x.Code.Equals(languagePart, StringComparison.OrdinalIgnoreCase));

            // With no match FirstOrDefault returns the default tuple, whose Name is null, so
            // unknown codes give null.
            return language.Name ?? null; // null or language name
        }

        public static string GetLanguageCodeFromName(string name)
        {
            // Exact, case-sensitive match on the display name; a null or unknown name leaves Code
            // null, so the result is "en".
            var language = LANGUAGE_DEFINITIONS.FirstOrDefault(x => x.Name == name);
            return language.Code ?? "en";
        }

        public static string GetLanguageCodeFromUiLangFile()
        {
            string folder = Path.GetDirectoryName(DorlaTorProcess.UiExePath);
            string filePath = Path.Combine(folder, "ui.lang");

            if (!File.Exists(filePath))
            {
                return null;
            }

            // Encoding.Unicode reads the file as UTF-16 little-endian text.
            string languageName = File.ReadAllText(filePath, Encoding.Unicode)?.Trim();
            if (string.IsNullOrEmpty(languageName))
            {
                return null;
            }

            // The file text is treated as a code and mapped to a table name and back, so any
            // non-empty content yields a listed code: "de-DE" gives "de", while "pt" finds no name
            // and ends as "en".
            string languageCode = GetLanguageCodeFromName(GetLanguageNameFromCode(languageName));
            return languageCode;
        }

        public static string GetLocalizedString(string key)
        {
            CultureInfo culture = new CultureInfo(GetCurrentCultureCode());
            // A missing resource key returns the key itself rather than null.
            return Resources.ResourceManager.GetString(key, culture) ?? key;
        }

        public static string GetBaseLanguageLower(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;

            // Normaliser séparateur
            code = code.Trim().Replace('_', '-');

            // Garder uniquement le code principal avant un éventuel pays
            string languagePart = code.Contains('-') ? code.Split('-')[0] : code;

            // For example " pt_BR " is trimmed and becomes "pt-BR", then "pt".
            return languagePart.ToLowerInvariant();
        }

        public static string GetEffectiveLanguageCode(string userLangFromConfig = null)
        {
            // Sources
            string userCfg = string.IsNullOrEmpty(userLangFromConfig) ? null : userLangFromConfig;
            // The config value is passed on as given, while the ui.lang and OS values are reduced
            // to their base language.
            Logger.Trace("User language from config: '" + userCfg + "'");

            string uiLangFile = GetLanguageCodeFromUiLangFile();
            Logger.Trace("Language from ui.lang file: '" + uiLangFile + "'");
            string uiLangFileNormalized = GetBaseLanguageLower(uiLangFile);
            Logger.Trace("Normalized language from ui.lang file: '" + uiLangFileNormalized + "'");

            // Since a non-empty ui.lang always yields a code, the OS value is only reached when
            // that file is absent or empty; it can fall outside the table, as "ja-JP" gives "ja".
            string osCode = TryGetSystemUiLangCode();
            Logger.Trace("System UI language: '" + osCode + "'");
            string osCodeNormalized = GetBaseLanguageLower(osCode);
            Logger.Trace("Normalized system UI language: '" + osCodeNormalized + "'");

            // Ordre de priorité demandé : UserConfig > ui.lang > OS > défaut
            string chosen = FirstNonEmpty(
                userCfg,
                uiLangFileNormalized,
                osCodeNormalized,
                "en" // défaut
            );

            Logger.Info("Effective language code chosen: '" + chosen + "' (order: UserConfig > ui.lang > OS > default=en)");

            return chosen;
        }

        private static string TryGetSystemUiLangCode()
        {
            try
            {
                // The invariant culture has an empty name, which normalizes to null and is
                // skipped.
                return CultureInfo.CurrentUICulture?.Name;
            }
            catch
            {
                return null;
            }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only values are skipped too, including a whitespace-only config value
            // that passed the earlier empty check.
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v))
                    return v;
            return null;
        }
    }
}
