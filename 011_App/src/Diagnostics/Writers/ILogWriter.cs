/*
 * Minimal sink for log text: one Write call per message string.
 */
namespace Diagnostics.Writers;

public interface ILogWriter
{
    void Write(string message);
}
