/*
 * Holds a language's name and flag resource key; each read of FlagImage looks the key up in the
 * application resources, giving null when the key is empty or the lookup fails.
 */
using System;
using System.Windows;
using System.Windows.Media;
using NLog;

namespace DorlaTor.ViewModel
{
    public class LanguageItem
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string? _name;
        private string? _flagResourceKey;

        public string? Name { get => _name; set => _name = value; }
        public string? FlagResourceKey { get => _flagResourceKey; set => _flagResourceKey = value; }

        public DrawingImage? FlagImage
        {
            get
            {
                if (!string.IsNullOrEmpty(FlagResourceKey))
                {
                    try
                    {
                        // A resource of another type gives null through the as-cast rather than an
                        // exception.
                        return Application.Current.FindResource(FlagResourceKey) as DrawingImage;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Flag resource '" + FlagResourceKey + "' not found: " + ex.Message);
                    }
                }
                return null;
            }
        }
    }
}
