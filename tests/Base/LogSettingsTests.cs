using LogSettings = Zenrora.CrossSolution.Logging.LogSettings;
using NLog;
using NLog.Config;
using NLog.Targets;
using Zenrora.CrossSolution.Logging;
using Xunit;

namespace Tests.Base;

public class LogSettingsTests
{
    [Fact]
    public void EmbeddedSettingsSetUpFileLoggingForAProcess()
    {
        LogSettings settings = new LogSettingsLoader().Load();
        var config = new LoggingConfiguration();

        NLogSettingsApplier.Apply(config, settings, "helper", "warn");

        var mainTarget = config.AllTargets.OfType<FileTarget>().Single(t => t.Name == "main_file_helper");
        Assert.Contains("helper.log", mainTarget.FileName.ToString());
        var helperRule = config.LoggingRules.Single(r => r.RuleName == "dynlevel:helper");
        Assert.False(helperRule.IsLoggingEnabledForLevel(LogLevel.Info));
        Assert.True(helperRule.IsLoggingEnabledForLevel(LogLevel.Warn));

        NLogSettingsApplier.SetMinimumLevel(config, "debug");
        Assert.True(helperRule.IsLoggingEnabledForLevel(LogLevel.Debug));
        Assert.Throws<ArgumentException>(() => NLogSettingsApplier.SetMinimumLevel(config, "verbose"));
    }

    [Fact]
    public void SettingsWithoutGlobalRotationAreRefused()
    {
        string json = "{\"schema_version\":1,\"format\":\"{message}\",\"timestamp_format\":\"HH:mm\",\"rotation\":{\"max_files\":3},"
            + "\"sinks\":{\"a\":{\"filename\":\"a.log\"}},\"loggers\":{\"x\":[\"a\"]}}";
        var e = Assert.Throws<InvalidOperationException>(() => new LogSettingsLoader().LoadFromJson(json));
        Assert.Contains("rotation", e.Message);
    }
}
