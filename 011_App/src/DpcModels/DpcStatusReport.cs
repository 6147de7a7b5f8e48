using Newtonsoft.Json;
using DorlaTor.Service.DPCService.consts;

namespace DpcModels;

/// <summary>
/// Model for persisting DPC compliance status and bundle.
/// </summary>
public class DpcStatusReport
{
    /// <summary>
    /// Compliance status from DPC event log.
    /// </summary>
    [JsonProperty("dpc_status", Required = Required.Always)] 
    public DPCComplianceStatus Status { get; set; }
    
    /// <summary>
    /// VPN bundle received from DPC event log.
    /// </summary>
    [JsonProperty("dpc_bundle", Required = Required.AllowNull)]
    public string Bundle { get; set; }
}
