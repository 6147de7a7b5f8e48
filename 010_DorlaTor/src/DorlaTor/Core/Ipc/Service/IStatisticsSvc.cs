using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Connection statistics.
/// </summary>
public interface IStatisticsSvc
{
    Task<ConnectionDetails> GetConnectionDetails();

    Task<LiveMeasurementDto> GetLiveMeasurement(LiveDataKinds kinds);
}
