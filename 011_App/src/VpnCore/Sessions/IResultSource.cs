using gGCanfNTQBU0ct8kqlWM;

namespace VpnCore.Sessions;

public interface IResultSource
{
    SessionResult GetCurrentResult();
}
