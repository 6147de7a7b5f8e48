/*
 * Turns one composite JSON measurement string into a LiveMeasurementDto. Measure2 screens the raw
 * text for emptiness and size, then parses it with a depth limit. It passes the same root object
 * and DTO to the latency and OS decoders for whichever kinds the caller requested. Those decoders
 * pull values through the Read helpers, which accept JSON primitives and numeric or boolean
 * strings and return null on anything unusable instead of throwing. Rejecting the whole payload
 * yields a DTO with status NotAvailable and every other field at its default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Ipc.Service;
using System;
using System.Globalization;
using System.Linq;

namespace LiveMeasurementParsing
{
    /// <summary>
    /// Decodes one composite measurement snapshot into a
    /// <see cref="LiveMeasurementDto"/>.
    ///
    /// The composite JSON document holds two INDEPENDENT sections:
    ///   - "latency": base / tunnel blocks
    ///   - "os":      network SASE counters + per-process CPU/memory
    ///
    /// Each section is decoded on its own and the result is served as soon
    /// as EITHER requested section landed.
    ///
    /// Contract rules enforced here:
    ///  - bounded size, treated as untrusted — every field read through
    ///    null-safe JSON token access
    ///  - a section is only trusted when its "status" is "ok"; anything
    ///    else is ignored WHOLE
    /// </summary>
    internal static class LiveMeasurementParser
    {
        private const string LogPrefix = "[PM]";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Comments in the payload are skipped and no line positions are kept on the tokens.
        /// </summary>
        private static readonly JsonLoadSettings LoadSettings = new JsonLoadSettings
        {
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Ignore
        };

        public static LiveMeasurementDto Measure2(string composite, LiveDataKinds kinds)
        {
            if (string.IsNullOrWhiteSpace(composite))
            {
                Log.Warn($"{LogPrefix} Measure({kinds}): empty composite payload");
                return Notavailable();
            }
            // The cap counts UTF-16 characters: 512 * 1024 = 524,288, so a 524,289-character
            // payload is refused before any parsing.
            if (composite.Length > MaxCompositeChars)
            {
                Log.Warn($"{LogPrefix} Measure({kinds}): composite payload rejected " +
                         $"({composite.Length} chars, cap {MaxCompositeChars})");
                return Notavailable();
            }

            JObject root;
            try
            {
                // Throws on malformed JSON, on nesting deeper than 32 levels, and when the
                // top-level value is not an object, such as an array; each of these ends as
                // NotAvailable here.
                root = ParseBounded(composite);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, $"{LogPrefix} Measure({kinds}): unparseable composite payload " +
                             $"({composite.Length} chars)");
                return Notavailable();
            }

            var dto = new LiveMeasurementDto();
            bool latencyRequested = kinds.HasFlag(LiveDataKinds.Latency);
            bool osRequested = kinds.HasFlag(LiveDataKinds.Os);

            // Only the sections the caller asked for are decoded.
            bool latencyLanded = latencyRequested && DecodeLatencySection(root, dto);
            // The && short-circuit skips decoding an unrequested section, so its DTO fields stay
            // unset; both decoders write into the same dto instance.
            bool osLanded = osRequested && DecodeOsSection(root, dto);

            if (latencyRequested && !latencyLanded)
            {
                Log.Warn($"{LogPrefix} Measure({kinds}): latency section did not land " +
                         $"(status={SectionStatus(root, SectionLatency)})");
            }
            if (osRequested && !osLanded)
            {
                Log.Warn($"{LogPrefix} Measure({kinds}): os section did not land " +
                         $"(status={SectionStatus(root, SectionOs)})");
            }

            // Serve Ok if any requested section landed. Missing fields within
            // a landed section stay absent; the other section's fields stay
            // absent as well.
            if (!latencyLanded && !osLanded)
            {
                // Also reached when kinds carries neither flag: both flags stay false and no
                // warning is logged.
                return Notavailable();
            }

            // Example: both kinds requested, latency status "ok" but os status "error";
            // latencyLanded is true, a warning names the os status, and the DTO is served Ok with
            // only latency fields.
            dto.Status = LiveMeasurementStatus.Ok;
            return dto;
        }

        private static JObject ParseBounded(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                // Bounded depth for untrusted input. Dates are NEVER
                // auto-converted: they are validated through the typed
                // helpers below.
                reader.DateParseHandling = DateParseHandling.None;
                reader.MaxDepth = 32;
                // Keeping DateParseHandling at None leaves timestamps as String tokens, which
                // ReadSampledAt requires because it rejects every other token type.
                return JObject.Load(reader, LoadSettings);
            }
        }

        // ---- Latency section (base/tunnel blocks) ----
        private static bool DecodeLatencySection(JObject root, LiveMeasurementDto dto)
        {
            // A missing section, a section that is not an object, or one whose status is not "ok"
            // leaves the DTO untouched and reports not landed.
            if (!(root[SectionLatency] is JObject section) || !HasOkStatus(section))
            {
                return false;
            }

            var baseMs = DecodeLatencyBlock(section[BlockBase] as JObject, out var baseSampledAt);
            dto.BaseAvgMs = baseMs;
            dto.BaseSampledAtUtc = baseSampledAt;
            if (!baseMs.HasValue)
            {
                Log.Trace($"{LogPrefix} Measure: latency section carried no '{FieldAvgMs}'; " +
                          $"keys present: {string.Join(",", section.Properties().Select(property => property.Name))}");
            }

            var tunnelMs = DecodeLatencyBlock(section[BlockTunnel] as JObject, out var tunnelSampledAt);
            dto.TunnelAvgMs = tunnelMs;
            dto.TunnelSampledAtUtc = tunnelSampledAt;

            // The section counts as landed even when both blocks yielded null, so an Ok result can
            // carry no latency values at all.
            return true;
        }

        /// <summary>
        /// Extracts one latency block. A block counts when "status" is "ok"
        /// or absent. Only an explicit non-ok status or a zero sample count
        /// rejects the block; a rejected block drops its value AND its
        /// sampledAt.
        /// </summary>
        private static double? DecodeLatencyBlock(JObject block, out DateTime? sampledAtUtc)
        {
            // Cleared first so every rejected path returns a null timestamp.
            sampledAtUtc = null;
            if (block == null || !IsLatencyBlockUsable(block))
            {
                return null;
            }
            var avgMs = ReadDouble(block[FieldAvgMs]);
            // Zero, negatives and non-finite values are dropped; NaN and Infinity can arrive as
            // the strings "NaN" or "Infinity", which double.TryParse accepts.
            if (!avgMs.HasValue || double.IsNaN(avgMs.Value) || double.IsInfinity(avgMs.Value) ||
                avgMs.Value <= 0)
            {
                return null;
            }

            // The timestamp is read only after the average is accepted; an unparseable timestamp
            // keeps the average with a null time.
            sampledAtUtc = ReadSampledAt(block[FieldSampledAtUtc]);
            return avgMs;
        }

        private static bool IsLatencyBlockUsable(JObject block)
        {
            var status = block[BlockStatusKey];
            // A status that is present but not a string, such as a number, is ignored rather than
            // rejecting the block.
            if (status != null && status.Type == JTokenType.String &&
                !string.Equals(status.Value<string>(), StatusOk, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var sampleCount = ReadLong(block[FieldSampleCount]);
            // An absent or unreadable sampleCount gives null, and null != 0L is true, so the block
            // stays usable; only a count of 0 or "0" rejects it.
            return sampleCount != 0L;
        }

        // ---- OS section (network SASE counters + per-process CPU/memory) ----
        private static bool DecodeOsSection(JObject root, LiveMeasurementDto dto)
        {
            if (!(root[SectionOs] is JObject section) || !HasOkStatus(section))
            {
                return false;
            }

            // The two counters are read independently and each is null when absent or unreadable;
            // only the sent counter's absence is traced.
            dto.SaseSentPacketsSinceBoot = ReadLong(section[FieldNetworkSentPacketsSase]);
            dto.SaseReceivedPacketsSinceBoot = ReadLong(section[FieldNetworkReceivedPacketsSase]);
            if (!dto.SaseSentPacketsSinceBoot.HasValue)
            {
                Log.Trace($"{LogPrefix} Measure: os section has no '{FieldNetworkSentPacketsSase}'; " +
                          $"keys present: {string.Join(",", section.Properties().Select(property => property.Name))}");
            }

            // A processes value that is missing or not an array passes null, so both app readings
            // end up null.
            var app = DecodeAppUsage(section[SectionProcesses] as JArray);
            dto.AppCpuPercent = app.CpuPercent;
            dto.AppMemoryBytes = app.MemoryBytes;

            return true;
        }

        /// <summary>
        /// Sums the CPU / memory readings of the processes flagged as ours
        /// in the OS process array. A false or absent flag skips the process.
        /// Absent means no process carried a usable CPU / memory reading.
        /// </summary>
        private static AppUsageSum DecodeAppUsage(JArray processes)
        {
            if (processes == null)
            {
                // default leaves both CpuPercent and MemoryBytes null.
                return default;
            }

            double cpuSum = 0;
            long memorySum = 0;
            int cpuContributedProcesses = 0;
            int memoryContributedProcesses = 0;
            int foreignProcesses = 0;
            int actualProcesses = 0;
            foreach (var processToken in processes)
            {
                // Entries that are not objects are skipped without being counted as foreign or as
                // ours.
                if (processToken is not JObject process)
                {
                    continue;
                }
                // ReadBool must yield true, so true, "true", a non-zero integer or its string form
                // qualify; false, zero, an absent flag or an unreadable flag all count as foreign.
                if (ReadBool(process[FieldBelongsToApp]) != true)
                {
                    foreignProcesses++;
                    continue;
                }
                actualProcesses++;

                // Decode each field separately so an unusable reading keeps
                // the others readable.
                var processCpuPercent = ReadDouble(process[FieldCpuUsage]);
                // Negative or non-finite readings are left out of both the sum and the count.
                if (processCpuPercent.HasValue && double.IsFinite(processCpuPercent.Value) &&
                    processCpuPercent.Value >= 0)
                {
                    cpuSum += processCpuPercent.Value;
                    cpuContributedProcesses++;
                }
                var processMemory = ReadLong(process[FieldMemoryUsageBytes]);
                // The second bound keeps memorySum from overflowing: a reading larger than the
                // remaining headroom up to long.MaxValue is skipped and not counted.
                if (processMemory.HasValue && processMemory.Value >= 0 &&
                    processMemory.Value <= long.MaxValue - memorySum)
                {
                    memorySum += processMemory.Value;
                    memoryContributedProcesses++;
                }
            }

            if (foreignProcesses > 0)
            {
                Log.Trace($"{LogPrefix} Measure: {foreignProcesses} process(es) not flagged as ours, skipped");
            }
            // Warns only when no process contributed CPU or none contributed memory, not when a
            // few readings were missing.
            if (actualProcesses > 0 && (cpuContributedProcesses == 0 || memoryContributedProcesses == 0))
            {
                Log.Warn($"{LogPrefix} Measure: {actualProcesses} process(es) are ours but carried no readable " +
                         $"'{FieldCpuUsage}' ({cpuContributedProcesses}) / '{FieldMemoryUsageBytes}' ({memoryContributedProcesses})");
            }

            return new AppUsageSum
            {
                CpuPercent = cpuContributedProcesses > 0 && double.IsFinite(cpuSum) ? cpuSum : null,
                MemoryBytes = memoryContributedProcesses > 0 ? memorySum : null
            };
        }

        private static bool HasOkStatus(JObject section)
        {
            var status = section[BlockStatusKey];
            // Unlike a latency block, a section needs an explicit string status equal to "ok" in
            // any letter case; an absent status fails.
            return status != null && status.Type == JTokenType.String &&
                   string.Equals(status.Value<string>(), StatusOk, StringComparison.OrdinalIgnoreCase);
        }

        private static string SectionStatus(JObject root, string sectionKey)
        {
            var status = (root[sectionKey] as JObject)?[BlockStatusKey];
            // Reports "absent" for a missing or non-object section and for a missing or non-string
            // status; otherwise the raw status text is returned for logging.
            return status == null || status.Type != JTokenType.String ? "absent" : status.Value<string>();
        }

        // ---- Safe primitive readers ----

        private const int MaxCompositeChars = 512 * 1024;

        // Payload section/block/field keys
        private const string SectionLatency = "latency";
        private const string SectionOs = "os";
        private const string BlockStatusKey = "status";
        private const string BlockBase = "base";
        private const string BlockTunnel = "tunnel";
        private const string FieldAvgMs = "avgMs";
        private const string FieldSampledAtUtc = "sampledAtUtc";
        private const string FieldSampleCount = "sampleCount";
        private const string StatusOk = "ok";
        private const string FieldNetworkSentPacketsSase = "networkSentPacketsSASESinceBoot";
        private const string FieldNetworkReceivedPacketsSase = "networkReceivedPacketsSASESinceBoot";
        private const string FieldBelongsToApp = "belongsToApp";
        private const string FieldCpuUsage = "cpuUsagePercent";
        private const string FieldMemoryUsageBytes = "memoryUsageB";
        private const string SectionProcesses = "processes";

        /// <summary>
        /// Carries the two app readings; null means no process contributed that reading.
        /// </summary>
        private readonly struct AppUsageSum
        {
            public double? CpuPercent { get; init; }
            public long? MemoryBytes { get; init; }
        }

        private static double? ReadDouble(JToken token)
        {
            // Strings use invariant culture with NumberStyles.Float, so "1.5" and "1e3" parse but
            // "1,5" yields null.
            return ReadPrimitive(token, text =>
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    ? value
                    : (double?)null);
        }

        private static bool? ReadBool(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }
            // Numeric/string 0/1 forms.
            if (token.Type == JTokenType.Integer)
            {
                // Integer tokens map to false for 0 and true for any other value; Float tokens
                // such as 1.0 fall through to the non-string exit and return null.
                var number = ReadLong(token);
                return number.HasValue ? number.Value != 0 : null;
            }
            if (token.Type != JTokenType.String)
            {
                return null;
            }
            var rawValue = token.Value<string>();
            // bool.TryParse accepts "true" or "false" in any letter case; other strings get a
            // second try as integers, so "2" gives true and "yes" gives null.
            if (bool.TryParse(rawValue, out bool parsed))
            {
                return parsed;
            }
            return long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedNumber)
                ? parsedNumber != 0
                : null;
        }

        private static long? ReadLong(JToken token)
        {
            // NumberStyles.Integer allows only a sign and surrounding whitespace, so "42" parses
            // while "4.2" or "1e3" yield null.
            return ReadPrimitive(token, text =>
                long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : (long?)null);
        }

        private static T? ReadPrimitive<T>(JToken token, Func<string, T?> parseString) where T : struct
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.String)
            {
                // String tokens never reach Value<T>; the supplied parser decides and returns null
                // on failure.
                return parseString(token.Value<string>());
            }

            try
            {
                // Numbers, booleans and other tokens are converted by Json.NET; any conversion
                // failure, including object or array tokens, is caught and becomes null.
                return token.Value<T>();
            }
            catch (Exception ex)
            {
                // Only the token kind is logged here, never the raw value.
                Log.Trace(ex, $"{LogPrefix} Measure: unreadable {token.Type} token");
                return null;
            }
        }

        private static DateTime? ReadSampledAt(JToken token)
        {
            if (token == null || token.Type != JTokenType.String)
            {
                return null;
            }
            // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
            // converts one with an offset, so a +02:00 value is moved back two hours.
            if (!DateTime.TryParse(token.Value<string>(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            {
                return null;
            }
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        private static LiveMeasurementDto Notavailable()
        {
            // Builds a new DTO on every call; every field other than Status keeps its default.
            return new LiveMeasurementDto { Status = LiveMeasurementStatus.NotAvailable };
        }
    }
}
