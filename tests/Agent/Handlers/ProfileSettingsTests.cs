using System;
using System.IO;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;
using Newtonsoft.Json.Linq;
using SettingsStorage;
using Tests.Cli;
using Xunit;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// The CLI's `agent config` against the agent's UserProfileService and UserProfileManager.
    /// LoadProfile stops here at the client process's owner SID (Windows principal), so the
    /// profile file is loaded as LoadProfile loads it once it has the SID; saving the changed
    /// profile stops at DPAPI (logged), so the file is not read back here.
    /// </summary>
    [Collection(nameof(CliCollection))]
    public class ProfileSettingsTests : IDisposable
    {
        private readonly SettingsStore store = new SettingsStore("S-1-5-21-" + Guid.NewGuid().ToString("N"));

        private const string ProfileFile = @"{
            ""UserID"": ""u1"", ""ProtocolType"": ""WireGuard"",
            ""AlwaysOnEnabled"": { ""Value"": false }, ""KillSwitch"": { ""Value"": false },
            ""DnsLeakFix"": { ""Value"": false }, ""BlockLanWhenConnectedToVpn"": { ""Value"": false },
            ""ConnectOnLaunch"": { ""Value"": true }, ""NotifyVPNStateChange"": { ""Value"": true, ""Enforced"": true },
            ""AutomaticUpdates"": { ""Value"": true }, ""ShowIASecurityNotifications"": { ""Value"": true },
            ""AutoWifiSecurity"": { ""Value"": false }, ""TrustedWifi"": { ""Value"": false },
            ""ExtensiveLogsCollection"": { ""Value"": false } }";

        private string ProfileDirectory => Path.GetDirectoryName(((FileStorage<UserProfile>)store.GetStorage<UserProfile>()).OutputFilePath);

        /// <summary>What LoadProfile does with the client's SID.</summary>
        private UserProfile LoadProfileFile(AgentHandlers agent)
        {
            Directory.CreateDirectory(ProfileDirectory);
            File.WriteAllText(Path.Combine(ProfileDirectory, "UserProfile.json"), ProfileFile);
            agent.Profiles.SetUserProfileCallback(agent.ProfileService.GetCallback());
            Assert.True(agent.Profiles.LoadUserProfile(store));
            return agent.Profiles.GetCurrentUserProfile();
        }

        public void Dispose() => Directory.Delete(ProfileDirectory, true);

        [Fact]
        public async Task ConfigSetChangesTheAgentsProfileWhichTheUiIsToldAndTheNextClientReadsBack()
        {
            using var agent = await AgentHandlers.StartAsync();
            LoadProfileFile(agent);
            var ui = await agent.ConnectUiAsync();

            await CliTests.RunCliAsync("agent", "config", "set", "ConnectOnLaunch", "false");
            var profile = JObject.Parse(await CliTests.RunCliAsync("agent", "config", "list", "--json"))["ProfileData"];

            Assert.False((bool)profile["ConnectOnLaunch"]["Value"]);
            var changed = (OnUserProfileChangedArgs)(await ui.Callbacks.Called("OnUserProfileChanged"))[0];
            Assert.False(changed.userProfile.ConnectOnLaunch.Value);
            Assert.Equal(false, (await agent.Vpn.Called("ChangeAlwaysOn"))[0]);
        }

        [Fact]
        public async Task ConfigSetOfAnEnforcedSettingIsRefusedAndLeavesTheProfile()
        {
            using var agent = await AgentHandlers.StartAsync();
            var profile = LoadProfileFile(agent);

            string output = await CliTests.RunCliAsync("agent", "config", "set", "NotifyVPNStateChange", "false");

            Assert.Contains("Failed. Setting is enforced by admin", output);
            Assert.Same(profile, agent.Profiles.GetCurrentUserProfile());
            Assert.True(profile.NotifyVPNStateChange.Value);
        }

        /// <summary>
        /// A profile file that cannot be read just now (another process holds it) fails the load
        /// instead of loading an empty profile, which the next save would write over the file.
        /// </summary>
        [Fact]
        public async Task AProfileFileThatCannotBeReadFailsTheLoadInsteadOfLoadingAnEmptyProfile()
        {
            using var agent = await AgentHandlers.StartAsync();
            Directory.CreateDirectory(ProfileDirectory);
            string file = Path.Combine(ProfileDirectory, "UserProfile.json");
            File.WriteAllText(file, ProfileFile);

            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.ThrowsAny<IOException>(() => agent.Profiles.LoadUserProfile(store));
            }
        }

        [Fact]
        public async Task ApplyingAProfileWithoutAnAlwaysOnSettingLeavesAlwaysOnAlone()
        {
            Directory.CreateDirectory(ProfileDirectory);
            using var agent = await AgentHandlers.StartAsync(profile: new UserProfile());

            await agent.ProfileService.ApplySettingsAsync(agent.Profiles, agent.Profiles);

            Assert.DoesNotContain(agent.Vpn.Log, c => c.Member == "ChangeAlwaysOn");
        }
    }
}
