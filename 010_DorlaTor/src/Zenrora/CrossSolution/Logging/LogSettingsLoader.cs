/*
 * Reads the log-settings JSON embedded in this assembly, deserializes it into LogSettings and
 * throws InvalidOperationException unless the fields NLogSettingsApplier relies on are present.
 * Load fetches the resource and passes its text to LoadFromJson, which can also be called directly
 * with any JSON string. Checks run in a fixed order and the first failure throws, so each call
 * reports only one problem.
 */
using System.IO;
using Newtonsoft.Json;

namespace Zenrora.CrossSolution.Logging
{
    public class LogSettingsLoader : ILogSettingsLoader
    {
        private const int SupportedSchemaVersion = 1;

        private const string EmbeddedResourceName = "Zenrora.CrossSolution.log-settings.json";

        public LogSettings Load()
        {
            var assembly = typeof(LogSettingsLoader).Assembly;
            using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName);
            if (stream == null)
            {
                throw new InvalidOperationException(
                    $"Embedded resource '{EmbeddedResourceName}' was not found in {assembly.FullName}.");
            }

            using var reader = new StreamReader(stream);
            return LoadFromJson(reader.ReadToEnd());
        }

        public LogSettings LoadFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException("log-settings JSON is null or empty.");
            }

            var settings = JsonConvert.DeserializeObject<LogSettings>(json)
                           ?? throw new InvalidOperationException("log-settings JSON deserialized to null.");

            // Only schema version 1 is accepted; a document without schema_version deserializes it
            // as 0 and is rejected too.
            if (settings.SchemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Unsupported log-settings schema_version. Expected {SupportedSchemaVersion}, got {settings.SchemaVersion}.");
            }

            // Both global limits are required because sinks without their own rotation values fall
            // back to these, read with a null-forgiving Value.
            if (settings.Rotation == null || !settings.Rotation.MaxSizeMb.HasValue || !settings.Rotation.MaxFiles.HasValue)
            {
                throw new InvalidOperationException("log-settings.rotation requires max_size_mb and max_files.");
            }

            if (string.IsNullOrWhiteSpace(settings.Format))
            {
                throw new InvalidOperationException("log-settings.format is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.TimestampFormat))
            {
                throw new InvalidOperationException("log-settings.timestamp_format is required.");
            }

            // Empty sinks or loggers would leave the applier with no targets or category rules.
            if (settings.Sinks == null || settings.Sinks.Count == 0)
            {
                throw new InvalidOperationException("log-settings.sinks is required and must be non-empty.");
            }

            if (settings.Loggers == null || settings.Loggers.Count == 0)
            {
                throw new InvalidOperationException("log-settings.loggers is required and must be non-empty.");
            }

            foreach (var kvp in settings.Sinks)
            {
                // A null sink entry fails here as well, through the null-conditional.
                if (string.IsNullOrWhiteSpace(kvp.Value?.Filename))
                {
                    throw new InvalidOperationException($"log-settings.sinks['{kvp.Key}'].filename is required.");
                }
            }

            return settings;
        }
    }

}
