/*
 * Defines anything that can report its current session result on request.
 */
namespace VpnCore.Sessions;

public interface IResultSource
{
    SessionResult GetCurrentResult();
}
