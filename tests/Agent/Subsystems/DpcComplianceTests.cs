using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ConfigManagerApi;
using ConfigManagerApi.Constants;
using DeviceState;
using DorlaTor.Core.Configuration;
using DorlaTor.Service.DPCService.consts;
using DpcCompliance;
using DpcEvents;
using DpcEventSinks;
using DpcNotices;
using DpcReporting;
using Newtonsoft.Json.Linq;
using PlapActivity;
using RemoteCommands;
using Xunit;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Device posture: DpcComplianceService with the collaborators Startup2 gives it. The native
    /// edges are recorders: the configuration engine (config-manager.dll) keeps each source's
    /// value, and the DPC library's channel (dpc.dll) takes the bundle and raises the results the
    /// tests make.
    /// </summary>
    public class DpcComplianceTests
    {
        private const string Bundle = "{\"checks\":[{\"id\":\"firewall\"}]}";

        private readonly Dictionary<CMConfigurationSource, string> _engine = new();
        private readonly Recorder<IRemoteCommandChannel> _dpc;
        private readonly DpcComplianceService _service;
        private readonly GlobalConfigManager _globals = new();
        private EventHandler<DpcEventArgs> _dpcEvents;

        public DpcComplianceTests()
        {
            (IConfigManagerAPI api, var engine) = Recorder<IConfigManagerAPI>.Create();
            engine.Answers["getConfiguration"] = a => _engine.GetValueOrDefault((CMConfigurationSource)a[0]);
            engine.Answers["updateConfiguration"] = a => { _engine[(CMConfigurationSource)a[0]] = (string)a[1]; return true; };

            (IRemoteCommandChannel dpc, _dpc) = Recorder<IRemoteCommandChannel>.Create();
            _dpc.Answers["add_DpcEvent"] = a => _dpcEvents += (EventHandler<DpcEventArgs>)a[0];
            _dpc.Answers[nameof(IRemoteCommandChannel.ValidateAsync)] = _ => Task.FromResult(true);

            (IDeviceContextState device, var context) = Recorder<IDeviceContextState>.Create();
            context.Answers["get_TenantId"] = _ => "tenant-1";
            context.Answers["get_DeviceId"] = _ => "device-1";
            context.Answers["get_UserSid"] = _ => "S-1-5-21-1";

            _service = new DpcComplianceService(Fakes.EventReporter(), dpc, device,
                Recorder<IDpcEventReporter>.Create().Proxy, new ConfigurationManager(api, ".", null),
                Recorder<Sessions.Monitoring.ISessionMonitor>.Create().Proxy,
                Recorder<IPlapActivityNotifier>.Create().Proxy, _globals);
        }

        private async Task<DpcNotice> RunWithResultAsync(string dpcResult)
        {
            await _service.EnableBundleAsync(true);
            _dpcEvents(this, new DpcEventArgs(DpcEventSink.DpcEventKind.DPC_RESULT, dpcResult));
            return await _service.FetchBundleAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Theory]
        [InlineData("{\"compliant\":true}", DPCComplianceStatus.Compliant, "")]
        [InlineData("{\"compliant\":false,\"failureReason\":[\"a\",\" \",\"b\"]}", DPCComplianceStatus.NonCompliant, "a; b")]
        [InlineData("{\"compliant\":false,\"failureReason\":[]}", DPCComplianceStatus.NonCompliant, "Device does not meet posture requirements")]
        [InlineData("null", DPCComplianceStatus.NonCompliant, "Empty result from DPC library")]
        public async Task BundleFromTheWebApiRunsAndTheLibraryResultDecides(string dpcResult, DPCComplianceStatus status, string cause)
        {
            _service.SetBundleState(true, JObject.Parse(Bundle));

            DpcNotice notice = await RunWithResultAsync(dpcResult);

            Assert.Equal(new object[] { "tenant-1", "device-1", "S-1-5-21-1" }, Assert.Single(_dpc.Of(nameof(IRemoteCommandChannel.SendCommandAsync))));
            Assert.True(JToken.DeepEquals(JObject.Parse(Bundle), JObject.Parse((string)Assert.Single(_dpc.Of(nameof(IRemoteCommandChannel.ValidateAsync)))[0])));
            Assert.Equal(status, notice.GetComplianceStatus());
            string message = cause.Length == 0 ? "" : "Failure cause:" + Environment.NewLine + Environment.NewLine + cause;
            Assert.Equal((cause.Length == 0 ? "" : "DevicePostureCheckFailed", message), (notice.Title, notice.Message));
            // A failed check drops the policy, so the next run waits for a fresh one.
            Assert.Equal(status == DPCComplianceStatus.Compliant, _engine[CMConfigurationSource.SDPV1DpcPolicy] != null);
        }

        [Fact]
        public async Task RefusedBundleIsNonCompliantAndDisabledPolicyIsDisabled()
        {
            _dpc.Answers[nameof(IRemoteCommandChannel.ValidateAsync)] = _ => Task.FromResult(false);
            _service.SetBundleState(true, JObject.Parse(Bundle));
            await _service.EnableBundleAsync(true);
            Assert.Equal(DPCComplianceStatus.NonCompliant, (await _service.FetchBundleAsync().WaitAsync(TimeSpan.FromSeconds(5))).GetComplianceStatus());
            Assert.EndsWith("Failed to apply DPC bundle", _service.GetBundle().Message);

            _service.SetBundleState(false, string.Empty);
            await _service.EnableBundleAsync(true);
            Assert.Equal(DPCComplianceStatus.Disabled, (await _service.FetchBundleAsync().WaitAsync(TimeSpan.FromSeconds(5))).GetComplianceStatus());
            Assert.Single(_dpc.Of(nameof(IRemoteCommandChannel.ValidateAsync)));
        }

        [Fact]
        public async Task BundleDeliveredOverSdpV2RunsWhenItsFlagIsOn()
        {
            _globals.OnGlobalConfigReceived(new GlobalConfig { FeatureFlags = new HashSet<string> { "ffKey.agent.dpc.sdpv2" } });
            _service.UpdateSdpV2Bundle(true, JObject.Parse(Bundle));

            await _service.EnableBundleAsync(true);

            Assert.True(JToken.DeepEquals(JObject.Parse(Bundle), JObject.Parse((string)Assert.Single(_dpc.Of(nameof(IRemoteCommandChannel.ValidateAsync)))[0])));
        }
    }
}
