using System.Threading;
using System.Threading.Tasks;
using BatchProcessing;
using ChinaDetection;
using ChinaGeoDetection;
using ChinaLicenseGating;
using ChinaLicensing;
using DorlaTor.Core.Configuration;
using ProbeRouteGuards;
using ChinaLocation;
using IReadinessProbe = Readiness.IReadinessProbe;
using Xunit;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// The China licence gate as Startup2 builds it: ChinaLicenseGate over the global
    /// configuration and the install parameter (ChinaAgentLicense, which reads the registry).
    /// </summary>
    public class ChinaLicenseGateTests
    {
        private readonly GlobalConfigManager _config = new GlobalConfigManager();

        [Fact]
        public void CloudSettingOverridesTheInstallParameterAndARefreshWindowRefusesUntilGranted()
        {
            (IReadinessProbe install, var probe) = Recorder<IReadinessProbe>.Create();
            probe.Answers["get_IsReady"] = _ => true;
            var gate = new ChinaLicenseGate(_config, install);

            Assert.True(gate.IsChinaEnabled);
            _config.OnGlobalConfigReceived(new GlobalConfig { ChinaLicense = false });
            Assert.False(gate.IsChinaEnabled);
            _config.OnGlobalConfigReceived(new GlobalConfig());
            Assert.True(gate.IsChinaEnabled);

            Assert.True(gate.MarkLicenseMissing());
            Assert.False(gate.MarkLicenseMissing());
            Assert.False(gate.IsChinaEnabled);
            // Only an explicit grant ends the window.
            _config.OnGlobalConfigReceived(new GlobalConfig { ChinaLicense = false });
            _config.OnGlobalConfigReceived(new GlobalConfig());
            Assert.False(gate.IsChinaEnabled);
            gate.MarkLicenseGranted();
            Assert.True(gate.IsChinaEnabled);

            gate.MarkLicenseMissing();
            _config.OnGlobalConfigReceived(new GlobalConfig { ChinaLicense = true });
            Assert.True(gate.IsChinaEnabled);
        }

        [Fact]
        public async Task UnreadableInstallParameterKeepsChinaDetectionOff()
        {
            // The registry can't be read here: the install parameter fails closed.
            var gate = new ChinaLicenseGate(_config, new ChinaAgentLicense());
            (IBatchProcessor probeClient, var probes) = Recorder<IBatchProcessor>.Create();
            var detector = new ChinaPublicIpDetector(gate, probeClient, Recorder<ProbeRouteGuard>.Create().Proxy);

            ChinaDetectionResult result = await detector.DetectAsync(CancellationToken.None);

            Assert.Equal((ChinaLocationStatus.Skipped, "license-disabled"), (result.GetStatus(), result.GetReason()));
            Assert.Empty(probes.Calls);
        }
    }
}
