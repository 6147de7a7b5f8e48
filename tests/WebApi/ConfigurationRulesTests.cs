using ConfigurationManager = DorlaTor.Core.ConfigurationManager;
using System.Collections.Generic;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.WebApiInterface;
using Xunit;

namespace Tests.WebApi
{
    public class ConfigurationRulesTests
    {
        [Fact]
        public void FeatureFlagAndPropertySubscribersHearOnlyChanges()
        {
            var manager = new GlobalConfigManager();
            var flagChanges = new List<bool>();
            var licenceChanges = new List<bool?>();
            manager.OnGlobalConfigReceived(new GlobalConfig { FeatureFlags = new HashSet<string> { "ffKey.a" } });

            Assert.True(manager.SubscribeToFeatureFlag("ffKey.a", flagChanges.Add));
            manager.SubscribeToProperty(cfg => cfg.ChinaLicense, licenceChanges.Add);

            manager.OnGlobalConfigReceived(new GlobalConfig { FeatureFlags = new HashSet<string> { "ffKey.a" }, ChinaLicense = true });
            manager.OnGlobalConfigReceived(new GlobalConfig { FeatureFlags = new HashSet<string>(), ChinaLicense = true });

            Assert.Equal(new[] { false }, flagChanges);
            Assert.Equal(new bool?[] { true }, licenceChanges);
            Assert.Empty(manager.LastBackendFeatureFlags);
        }

        [Fact]
        public void EnvironmentRules()
        {
            string product = DorlaTorProcess.ProductName.ToLowerInvariant();
            string error = null;

            Assert.True(ConfigurationManager.IsValidDomain($"https://auth.{product}.com/", ref error));
            Assert.False(ConfigurationManager.IsValidDomain($"https://auth.{product}.com.evil.example/", ref error));
            Assert.Contains("not from a trusted domain", error);

            Assert.True(ConfigurationManager.IsChinaEnvironment($"https://api.{product}.cn"));
            Assert.True(ConfigurationManager.TryGetGlobalEnvironment($"{product}.cn", out string global));
            Assert.Equal($"{product}.com", global);
            string china = null;
            Assert.False(ConfigurationManager.TryGetChinaEnvironment($"{product}.biz", ref china));
            Assert.Equal("staging", ConfigurationManager.GetBiEnvironmentLabel($"api.{product}.biz"));
            Assert.Equal("EU", ConfigurationManager.GetDataResidencyLabel($"eu.{product}.com"));
        }

        [Theory]
        [InlineData("8.8.4.4", true)]
        [InlineData("172.20.1.1", false)]
        [InlineData("100.64.0.1", false)]
        [InlineData("0.0.0.0", false)]
        [InlineData("2001:db8::1", false)]
        public void OnlyRoutablePublicIpv4IsUsable(string ip, bool usable)
        {
            Assert.Equal(usable, GeoIpHelper.IsUsablePublicIp(ip));
        }
    }
}
