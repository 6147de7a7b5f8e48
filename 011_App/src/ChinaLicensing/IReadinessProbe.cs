namespace Readiness
{
    /// <summary>
    /// Tells whether the China license was granted by the install parameter.
    /// </summary>
    public interface IReadinessProbe
    {
        bool IsReady { get; }
    }
}
