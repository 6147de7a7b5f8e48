namespace Zenrora.CrossSolution.Logging;

/// <summary>
/// Loads <see cref="LogSettings"/> from the environment's <c>log-settings.json</c>.
/// </summary>
public interface ILogSettingsLoader
{
    /// <summary>
    /// Loads and parses <c>log-settings.json</c>.
    /// </summary>
    /// <returns>
    /// The deserialized <see cref="LogSettings"/>, or <c>null</c> on failure.
    /// </returns>
    LogSettings? Load();

    /// <summary>
    /// Parses the supplied <c>log-settings.json</c> content.
    /// </summary>
    /// <param name="json">JSON text matching the <c>log-settings.json</c> format.</param>
    /// <returns>
    /// The deserialized <see cref="LogSettings"/>, or <c>null</c> on failure.
    /// </returns>
    LogSettings? LoadFromJson(string json);
}
