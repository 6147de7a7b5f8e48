using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Cphsmon.Api;
using Cphsmon.Api.Model;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.SwgAlwaysOn;
using Zenrora.SelfProtection;
using Zenrora.SelfProtection.Common;
using Zenrora.SelfProtection.Config;
using Zenrora.SelfProtection.Events;
using Zenrora.SelfProtection.Events.Aggregation;
using Zenrora.SelfProtection.Events.Enrichers;
using Zenrora.SelfProtection.Events.Filtering;
using Zenrora.SelfProtection.Events.Helpers;
using Zenrora.SelfProtection.Events.Throttle;
using Zenrora.SelfProtection.FileSystemProtection;
using Zenrora.SelfProtection.ProcessProtection;
using Zenrora.SelfProtection.RegistryProtection;
using Xunit;

namespace Tests.SelfProtection;

public class SelfProtectionServiceTests
{
    private const string Target = @"C:\Program Files\Zenrora\Zenrora.Service.exe";

    // The real inventory, but for the two members that need Windows: the active control set (registry) and the
    // work directory check (a drive-letter path).
    private sealed class TestInventory : ProtectionInventory
    {
        public override string ActiveControlSet => "ControlSet001";

        public override void EnsureWorkDirectory() { }
    }

    private sealed class RecordingReporter : IEventReporter
    {
        public List<ReportingEvent> Events { get; } = new();

        public void ReportEvent(ReportingEvent reportingEvent) => Events.Add(reportingEvent);
    }

    private static SelfProtectionConfigBuilder NewConfigBuilder(IProtectionInventory inventory) =>
        new(new ProcessProtectionManager(inventory), new FileSystemProtectionManager(inventory),
            new RegistryProtectionManager(inventory), inventory);

    private static (SelfProtectionService service, EventAggregator aggregator) Build(ICphsmonApi api, IEventReporter reporter)
    {
        var inventory = new TestInventory();
        var builder = NewConfigBuilder(inventory);
        var eventBuilder = new AntiTamperingEventBuilder();
        var aggregator = new EventAggregator();
        var events = new EventsManager(new ProcessProtectionEventEnricher(eventBuilder),
            new FileSystemProtectionEventEnricher(eventBuilder), new RegistryProtectionEventEnricher(eventBuilder),
            reporter, new EventThrottler(), new AntivirusProcessRegistry(), aggregator);
        var service = new SelfProtectionService(api, builder, inventory, new AeDebugManager(),
            new StartupApprovalManager(), events, new GlobalConfigManager());
        return (service, aggregator);
    }

    private static FsProtectionEvent BlockedDelete(string sourceImage) => new()
    {
        Source = { ProcessId = 4242, Image = { Path = sourceImage } },
        Operation = Cphsmon.Api.Enums.FileOperations.DELETE,
        Action = 1,
        RequestedAccess = 0x00010000, // DELETE
        Timestamp = DateTime.UtcNow.ToFileTimeUtc(),
        TargetPath = Target,
    };

    [Fact]
    public async Task ABlockedDeleteSeenByTheDriverIsReportedAsAntiTampering()
    {
        var api = new CphsmonApi("Zenrora", "cphsmon-client.dll");
        var reporter = new RecordingReporter();
        var (service, aggregator) = Build(api, reporter);

        Assert.True(await service.Initialize());
        Assert.True(await service.Start());
        Assert.Equal(ProtectionState.Started, service.State);

        api.RaiseProtectionEvent(ProtectionEventType.FileSystem, BlockedDelete(@"C:\Users\u\evil.exe"));
        aggregator.Flush();

        var reported = Assert.Single(reporter.Events);
        Assert.Equal("security|anti_tampering_event", reported.EventName);
        var antiTampering = Assert.IsType<AntiTamperingEvent>(reported.Context["antiTamperingEvent"]);
        Assert.Equal(Target, antiTampering.FileSystemOperation.FilePath);
        Assert.Equal(0x00010000u, antiTampering.FileSystemOperation.RequestedAccess);
        Assert.Contains("Blocked by Anti-Tampering file protection", antiTampering.GeneralInformation);
    }

    [Fact]
    public async Task EventsFromAntivirusAndBenignProcessesAreDropped()
    {
        var api = new CphsmonApi("Zenrora", "cphsmon-client.dll");
        var reporter = new RecordingReporter();
        var (service, aggregator) = Build(api, reporter);
        await service.Initialize();
        await service.Start();

        api.RaiseProtectionEvent(ProtectionEventType.FileSystem, BlockedDelete(Path.Combine("Vendor", "avastsvc.exe")));
        api.RaiseProtectionEvent(ProtectionEventType.FileSystem, BlockedDelete(Path.Combine("OneDrive", "onedrive.exe")));
        aggregator.Flush();

        Assert.Empty(reporter.Events);
    }

    [Fact]
    public async Task StartIsRefusedUntilInitialized()
    {
        var (service, _) = Build(new CphsmonApi("Zenrora", "cphsmon-client.dll"), new RecordingReporter());

        Assert.False(await service.Start());
        Assert.Equal(ProtectionState.Stopped, service.State);
    }

    [Fact]
    public void ADisabledProtectionFlagEmptiesOnlyItsOwnRules()
    {
        var config = NewConfigBuilder(new TestInventory()).Build(false, true, false);

        Assert.Empty(config.FileSystemRules);
        Assert.Contains(config.RegistryRules,
            r => r.KeyPath == @"\REGISTRY\MACHINE\SYSTEM\ControlSet001\Services\" + DorlaTorProcess.MainServiceName);
        Assert.Contains(config.ProtectedProcesses, p => p.Path == DorlaTorProcess.ServiceExePath);
        Assert.Equal(SelfProtectionConfigBuilder.DefaultActivityLogVerbosity, config.ActivityLogVerbosity);
    }

    [Fact]
    public async Task ABlockedTerminateByAProgramNamedLikeANameOnlyBenignProcessIsReported()
    {
        var api = new CphsmonApi("Zenrora", "cphsmon-client.dll");
        var reporter = new RecordingReporter();
        var (service, aggregator) = Build(api, reporter);
        await service.Initialize();
        await service.Start();

        string caller = Path.Combine("Downloads", "onedrive.exe");
        api.RaiseProtectionEvent(ProtectionEventType.Process, new ProcessProtectionEvent
        {
            Source = { ProcessId = 4242, Image = { Path = caller } },
            Caller = { ProcessId = 4242, Image = { Path = caller } },
            Target = { ProcessId = 7, Image = { Path = Target } },
            Action = 1,
            RequestedAccess = 0x0001, // PROCESS_TERMINATE
            Timestamp = DateTime.UtcNow.ToFileTimeUtc(),
        });
        aggregator.Flush();

        Assert.Equal("security|anti_tampering_event", Assert.Single(reporter.Events).EventName);
    }
}
