/*
 * Turns a validated LogSettings into NLog file targets and routing rules on a LoggingConfiguration
 * for one process. Apply parses the startup level, registers the severitycomponent renderer and
 * builds a FileTarget for each sink that applies on Windows. It then adds rules in order: a
 * Microsoft.* filter, severity-filtered sink rules, per-category rules over cloned targets, a
 * starts.header banner rule and a catch-all. Category and catch-all rules carry the dynlevel:
 * prefix so SetMinimumLevel can later move their floor. Order matters because several rules are
 * Final.
 */
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Zenrora.CrossSolution.Logging
{
    public static class NLogSettingsApplier
    {
        private const string WindowsPlatform = "windows";

        /// <summary>
        /// File paths are rooted at whatever the process stored under logDir in NLog's global
        /// diagnostics context.
        /// </summary>
        private const string LogDirGdcVariable = "${gdc:item=logDir}";

        /// <summary>
        /// Decimal megabytes: max_size_mb of 5 gives an archive threshold of 5,000,000 bytes.
        /// </summary>
        private const long BytesPerMegabyte = 1_000_000L;

        private const string SeverityComponentRendererName = "severitycomponent";

        private const string DynamicLevelRulePrefix = "dynlevel:";

        /// <summary>
        /// Full rendering appends the exception's ToString output, each part on a new line prefixed
        /// with '  &gt;&gt;&gt; '.
        /// </summary>
        private const string MessageRenderFull = "${message}${onexception:inner=${newline}  >>> ${exception:format=tostring:separator=${newline}  >>> }}";

        /// <summary>
        /// Compact rendering stays on one line: runs of newlines become ' - ' and only the
        /// exception message is appended.
        /// </summary>
        private const string MessageRenderCompact = "${replace:searchFor=\\n+:replaceWith= - :regex=true:inner=${message} ${exception:format=message}}";

        public static void Apply(LoggingConfiguration config, LogSettings settings, string processComponent, string startupSeverity = null)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (string.IsNullOrWhiteSpace(processComponent))
                throw new ArgumentException("Process component must be provided.", nameof(processComponent));

            // An explicit startupSeverity overrides default_severity; whichever is used must be a
            // known level name or ParseLogLevel throws ArgumentException.
            var startupLevel = ParseLogLevel(startupSeverity ?? settings.DefaultSeverity);

            // Registered before any layout is built, since the severity-filtered sink layouts
            // refer to this renderer by name.
            RegisterSeverityComponentRenderer(settings, processComponent);

            var sinkTargets = BuildAndRegisterSinkTargets(config, settings, processComponent);

            foreach (var rule in BuildRules(config, settings, sinkTargets, processComponent, startupLevel))
            {
                config.LoggingRules.Add(rule);
            }
        }

        // Runtime-mutable minimum level for the dynamic rules, so changes to the persisted
        // severity can be picked up without restarting the process.
        public static void SetMinimumLevel(LoggingConfiguration config, string severity)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            var level = ParseLogLevel(severity);
            foreach (var rule in config.LoggingRules)
            {
                // Only category and catch-all rules carry the prefix, so Microsoft.*,
                // severity-filtered and banner rules keep their levels; passing 'WARN' enables
                // Warn through Fatal on each prefixed rule.
                if (rule.RuleName != null && rule.RuleName.StartsWith(DynamicLevelRulePrefix, StringComparison.Ordinal))
                {
                    rule.SetLoggingLevels(level, LogLevel.Fatal);
                }
            }
        }

        private static Dictionary<string, FileTarget> BuildAndRegisterSinkTargets(
            LoggingConfiguration config,
            LogSettings settings,
            string processComponent)
        {
            var sinkTargets = new Dictionary<string, FileTarget>(StringComparer.Ordinal);

            foreach (var kvp in settings.Sinks)
            {
                // Sinks limited to other platforms get no target, so later lookups by sink name
                // skip them.
                if (!AppliesOnWindows(kvp.Value))
                    continue;

                var target = BuildFileTarget(kvp.Key, kvp.Value, settings, processComponent);
                config.AddTarget(target);
                sinkTargets[kvp.Key] = target;
            }

            return sinkTargets;
        }

        private static FileTarget BuildFileTarget(string sinkName, SinkDefinition sink, LogSettings settings, string processComponent)
        {
            // A sink's rotation block overrides field by field: if it sets max_files but not
            // max_size_mb, the size still comes from the global block.
            var maxSizeMb = sink.Rotation?.MaxSizeMb ?? settings.Rotation.MaxSizeMb!.Value;
            var maxFiles = sink.Rotation?.MaxFiles ?? settings.Rotation.MaxFiles!.Value;

            var fileName = ResolveFilename(sink.Filename, processComponent);

            // Rolling numbering with MaxArchiveFiles caps how many archived copies of the file are
            // kept.
            return new FileTarget(sinkName)
            {
                FileName = LogDirGdcVariable + "/" + fileName,
                ArchiveAboveSize = maxSizeMb * BytesPerMegabyte,
                MaxArchiveFiles = maxFiles,
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                AutoFlush = true,
                KeepFileOpen = true,
                ConcurrentWrites = true,
                CreateDirs = true,
                // Drop the cached file handle after 10s of sink inactivity.
                OpenFileCacheTimeout = 10,
                Encoding = Encoding.UTF8,
            };
        }

        private static string ResolveFilename(string filenameTemplate, string processComponent)
        {
            // Example: the template '{process}_{pid}.log' with component 'service' becomes
            // 'service_${processid}.log'.
            return filenameTemplate
                // {timestamp} is wrapped in ${cached:cached=true} so a single value is computed at
                // first access and reused, instead of re-evaluating ${date} on every event.
                .Replace("{timestamp}", "${cached:cached=true:inner=${date:format=yyyyMMdd_HHmmss}}")
                .Replace("{pid}", "${processid}")
                .Replace("{process}", processComponent);
        }

        private static List<LoggingRule> BuildRules(
            LoggingConfiguration config,
            LogSettings settings,
            Dictionary<string, FileTarget> sinkTargets,
            string processComponent,
            LogLevel dynamicFloor)
        {
            var rules = new List<LoggingRule>();

            // Microsoft.* events at Trace to Info match a Final rule with no targets and are
            // written nowhere; Warn and above don't match it and go on to later rules.
            var microsoftRule = new LoggingRule
            {
                LoggerNamePattern = "Microsoft.*",
                Final = true,
            };
            microsoftRule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Info);
            rules.Add(microsoftRule);

            // Severity-filtered sink rules carry the component literal for correlation.
            var severitySinkComponent = "${" + SeverityComponentRendererName + "}";

            foreach (var kvp in settings.Sinks)
            {
                if (!AppliesOnWindows(kvp.Value))
                    continue;

                // Sinks without severity_filter receive events only through the logger categories
                // below.
                if (string.IsNullOrEmpty(kvp.Value.SeverityFilter))
                    continue;

                var target = sinkTargets[kvp.Key];
                // The layout goes on the shared sink target itself, and the registered renderer
                // picks the component per event.
                target.Layout = BuildLayout(settings, severitySinkComponent);

                var level = ParseLogLevel(kvp.Value.SeverityFilter);
                // Not Final, so each event at or above the filter level is copied to this sink and
                // routing continues.
                rules.Add(new LoggingRule("*", level, target));
            }

            // starts_file is shared by several processes, so each host releases its handle when idle.
            if (sinkTargets.TryGetValue("starts_file", out var startsTarget))
            {
                // Set before the category loop so per-category clones of starts_file copy
                // KeepFileOpen = false as well.
                startsTarget.KeepFileOpen = false;
            }

            // First target of the process's own category; it also serves the catch-all rule below.
            FileTarget stderrConsoleTarget = null;

            foreach (var kvp in settings.Loggers)
            {
                var category = kvp.Key;
                var layout = BuildLayout(settings, category);
                var orderedSinks = new List<FileTarget>();
                foreach (var sinkName in kvp.Value)
                {
                    // Sink names that are unknown or not for Windows are skipped without error.
                    if (!sinkTargets.ContainsKey(sinkName))
                        continue;
                    // Severity-filtered sinks already have their own rule, so they are never
                    // attached to a category.
                    if (!string.IsNullOrEmpty(settings.Sinks[sinkName].SeverityFilter))
                        continue;
                    // Each category gets its own copy of the target, named sink plus '_' plus
                    // category, because its layout holds the category as a literal.
                    var clone = CloneTargetWithLayout(sinkTargets[sinkName], sinkName + "_" + category, layout);
                    config.AddTarget(clone);
                    orderedSinks.Add(clone);
                }

                // A category whose sinks were all skipped gets no rule, and its events fall
                // through to the catch-all.
                if (orderedSinks.Count == 0)
                    continue;

                // Final stops this category's events from reaching the catch-all, so they are not
                // written twice.
                var categoryRule = new LoggingRule(category, dynamicFloor, LogLevel.Fatal, orderedSinks[0])
                {
                    Final = true,
                    RuleName = DynamicLevelRulePrefix + category,
                };
                for (var i = 1; i < orderedSinks.Count; i++)
                {
                    categoryRule.Targets.Add(orderedSinks[i]);
                }

                rules.Add(categoryRule);

                // The process's own category, if listed with a usable sink, supplies the catch-all
                // target; without it no catch-all is added and unmatched events go to no target.
                if (category == processComponent && stderrConsoleTarget == null)
                {
                    stderrConsoleTarget = orderedSinks[0];
                }
            }

            // Every process except the updater uses the compact layout on this target.
            if (stderrConsoleTarget != null && !string.Equals(processComponent, "updater", StringComparison.OrdinalIgnoreCase))
            {
                // This target object also serves the process's own category rule, so those events
                // get the compact layout too.
                stderrConsoleTarget.Layout = BuildCompactLayout(settings, processComponent);
            }

            // Banner target: a separate FileTarget sharing the starts_file file name, written by the
            // "starts.header" logger. Routed before the catch-all rule.
            if (sinkTargets.TryGetValue("starts_file", out var startsTemplate))
            {
                // Uses the same FileName layout as starts_file, so banner lines land in the same
                // file as that sink's entries.
                var bannerTarget = new FileTarget("starts_file_banner")
                {
                    FileName = startsTemplate.FileName,
                    ConcurrentWrites = true,
                    KeepFileOpen = false,
                    CreateDirs = true,
                    Encoding = Encoding.UTF8,
                    Layout = BuildBannerLayout(),
                };
                config.AddTarget(bannerTarget);
                // Trace floor and no dynlevel prefix, so SetMinimumLevel never suppresses the
                // banner.
                rules.Add(new LoggingRule("starts.header", LogLevel.Trace, bannerTarget)
                {
                    Final = true,
                });
            }

            // Catch-all for events that don't match Microsoft.* or any named
            // starts.header / category rule. Keeps every event somewhere.
            if (stderrConsoleTarget != null)
            {
                // Under the dynlevel: prefix the catch-all follows SetMinimumLevel together with
                // the category rules.
                rules.Add(new LoggingRule("*", dynamicFloor, LogLevel.Fatal, stderrConsoleTarget)
                {
                    Final = true,
                    RuleName = DynamicLevelRulePrefix + "catchall",
                });
            }

            return rules;
        }

        /// <summary>
        /// Copies only the listed properties; anything else set on the source stays at FileTarget
        /// defaults in the clone.
        /// </summary>
        private static FileTarget CloneTargetWithLayout(FileTarget source, string newName, Layout layout)
        {
            return new FileTarget(newName)
            {
                FileName = source.FileName,
                ArchiveAboveSize = source.ArchiveAboveSize,
                MaxArchiveFiles = source.MaxArchiveFiles,
                ArchiveNumbering = source.ArchiveNumbering,
                AutoFlush = source.AutoFlush,
                KeepFileOpen = source.KeepFileOpen,
                ConcurrentWrites = source.ConcurrentWrites,
                CreateDirs = source.CreateDirs,
                OpenFileCacheTimeout = source.OpenFileCacheTimeout,
                Encoding = source.Encoding,
                Layout = layout,
            };
        }

        // Registers a custom layout renderer that resolves the component string from the event's
        // logger name when it is a known logger, falling back to the process component.
        private static void RegisterSeverityComponentRenderer(LogSettings settings, string processComponent)
        {
            // Logger keys are copied at Apply time and captured with processComponent; an event
            // from an unlisted logger such as 'Foo.Bar' renders the process component instead.
            var knownLoggers = new HashSet<string>(settings.Loggers.Keys, StringComparer.Ordinal);
            LogManager.Setup().SetupExtensions(ext => ext.RegisterLayoutRenderer(
                SeverityComponentRendererName,
                (evt) => knownLoggers.Contains(evt.LoggerName) ? evt.LoggerName : processComponent));
        }

        private static bool AppliesOnWindows(SinkDefinition sink)
        {
            // No platforms list means the sink applies everywhere; otherwise 'windows' must
            // appear, in any letter case.
            if (sink.Platforms == null || sink.Platforms.Count == 0)
                return true;
            return sink.Platforms.Any(p => string.Equals(p, WindowsPlatform, StringComparison.OrdinalIgnoreCase));
        }

        private static Layout BuildLayout(LogSettings settings, string componentLiteral)
        {
            return BuildLayout(settings, componentLiteral, MessageRenderFull);
        }

        private static Layout BuildCompactLayout(LogSettings settings, string componentLiteral)
        {
            return BuildLayout(settings, componentLiteral, MessageRenderCompact);
        }

        private static Layout BuildLayout(LogSettings settings, string componentLiteral, string messageRender)
        {
            var transformed = TransformFormat(settings.Format, settings.TimestampFormat, componentLiteral, messageRender);
            return Layout.FromString(transformed);
        }

        /// <summary>
        /// Plain string replacement: format '{timestamp} [{severity}] {message}' with timestamp
        /// 'HH:mm:ss' becomes '${date:format=HH\:mm\:ss} [${level:uppercase=true}]' followed by the
        /// chosen message render; unknown braces stay literal text.
        /// </summary>
        private static string TransformFormat(string format, string timestampFormat, string componentLiteral, string messageRender)
        {
            // Layout.Render evaluates ${...} on every event, so a caller can pass a layout renderer
            // as the component instead of a pre-evaluated string.
            var component = componentLiteral ?? "${logger}";

            // NLog's ${date:format=...} value is itself a layout; any ':' inside the inner layout string
            // is parsed as the renderer's arg separator. Escape colons in the configured timestamp format
            // so common patterns like 'HH:mm:ss.fff' survive into the renderer args intact.
            var datePlaceholder = "${date:format=" + EscapeNLogColons(timestampFormat) + "}";

            return format
                .Replace("{timestamp}", datePlaceholder)
                .Replace("{severity}", "${level:uppercase=true}")
                .Replace("{component}", component)
                .Replace("{processID}", "${processid}")
                .Replace("{threadId}", "${threadid}")
                .Replace("{taskId}", "${asynctaskid}")
                .Replace("{source}", "${callsite:className=true:methodName=false:cleanNamesOfAnonymousDelegates=true}")
                .Replace("{message}", messageRender);
        }

        // Banner layout starts with empty lines to separate processes for easy reading and parsing of the combined Starts.log.
        private static Layout BuildBannerLayout()
        {
            return Layout.FromString(
                "${newline}${newline}===== Start time: ${longdate}, Machine: ${machinename}, OS: ${gdc:item=os}, Pid: ${processid}, Version: ${gdc:item=assemblyVersion} =====");
        }

        private static string EscapeNLogColons(string s)
        {
            return s.Replace(":", @"\:");
        }

        /// <summary>
        /// Lets callers check a severity string by the same rules ParseLogLevel applies, without
        /// catching an exception.
        /// </summary>
        public static bool IsValidSeverity(string severity)
        {
            return TryParseLogLevel(severity, out _);
        }

        private static LogLevel ParseLogLevel(string severity)
        {
            if (!TryParseLogLevel(severity, out var lvl))
                throw new ArgumentException($"Unknown severity '{severity}'.", nameof(severity));
            return lvl;
        }

        private static bool TryParseLogLevel(string severity, out LogLevel level)
        {
            // Case-insensitive, so 'warn' and 'Warn' both map to Warn; null and names like
            // 'WARNING' or 'OFF' are rejected.
            switch (severity?.ToUpperInvariant())
            {
                case "TRACE": level = LogLevel.Trace; return true;
                case "DEBUG": level = LogLevel.Debug; return true;
                case "INFO": level = LogLevel.Info; return true;
                case "WARN": level = LogLevel.Warn; return true;
                case "ERROR": level = LogLevel.Error; return true;
                case "FATAL": level = LogLevel.Fatal; return true;
                default:
                    level = null;
                    return false;
            }
        }
    }
}
