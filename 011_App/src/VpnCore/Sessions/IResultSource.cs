using gGCanfNTQBU0ct8kqlWM;

namespace VpnCore.Sessions;

public interface IResultSource
{
    H3IV9INTbhDNpmAbholM GetCurrentResult();
}
