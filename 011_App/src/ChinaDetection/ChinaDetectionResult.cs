/*
 * Holds the outcome of a China location check: a status, a reason text, an optional probe result
 * and probe IP, and a total latency, all read and written through get/set method pairs. Four
 * static factories build a result with only a status and a reason, leaving the other fields at
 * their defaults until a caller sets them. Equality, hashing and ToString all work from the same
 * five fields, and Clone copies them through a private copy constructor, so a copy can be changed
 * without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using ChinaLocation;

namespace ChinaDetection
{
    public sealed class ChinaDetectionResult : IEquatable<ChinaDetectionResult>
    {
        private ChinaLocationStatus _status;
        private string _reason;
        private bool? _probeResult;
        private string _probeIp;
        private TimeSpan _totalLatency;

        /// <summary>
        /// Equals requires both sides to report the same contract type; since the class is sealed,
        /// this is always ChinaDetectionResult.
        /// </summary>
        private Type EqualityContract => typeof(ChinaDetectionResult);

        public ChinaDetectionResult()
        {
        }

        /// <summary>
        /// Used only by Clone; copying the string references is enough because strings are
        /// immutable.
        /// </summary>
        private ChinaDetectionResult(ChinaDetectionResult original)
        {
            _status = original._status;
            _reason = original._reason;
            _probeResult = original._probeResult;
            _probeIp = original._probeIp;
            _totalLatency = original._totalLatency;
        }

        public ChinaLocationStatus GetStatus() => _status;

        public void SetStatus(ChinaLocationStatus status) => _status = status;

        public string GetReason() => _reason;

        public void SetReason(string reason) => _reason = reason;

        public bool? GetProbeResult() => _probeResult;

        public void SetProbeResult(bool? probeResult) => _probeResult = probeResult;

        public string GetProbeIp() => _probeIp;

        public void SetProbeIp(string probeIp) => _probeIp = probeIp;

        public TimeSpan GetTotalLatency() => _totalLatency;

        public void SetTotalLatency(TimeSpan totalLatency) => _totalLatency = totalLatency;

        public bool IsInChina() => GetStatus() == ChinaLocationStatus.InChina;

        /// <summary>
        /// Skipped and Failed both give false here, as does any status other than InChina or
        /// NotInChina.
        /// </summary>
        public bool IsDefinitive() =>
            GetStatus() == ChinaLocationStatus.InChina || GetStatus() == ChinaLocationStatus.NotInChina;

        /// <summary>Factory for the early-exit (skip) path.</summary>
        public static ChinaDetectionResult CreateSkipped(string reason)
        {
            // The probe result and probe IP stay null and the latency stays TimeSpan.Zero; the
            // same holds for each of the other factories.
            var result = new ChinaDetectionResult();
            result.SetStatus(ChinaLocationStatus.Skipped);
            result.SetReason(reason);
            return result;
        }

        public static ChinaDetectionResult CreateNotInChina(string reason)
        {
            var result = new ChinaDetectionResult();
            result.SetStatus(ChinaLocationStatus.NotInChina);
            result.SetReason(reason);
            return result;
        }

        public static ChinaDetectionResult CreateInChina(string reason)
        {
            var result = new ChinaDetectionResult();
            result.SetStatus(ChinaLocationStatus.InChina);
            result.SetReason(reason);
            return result;
        }

        public static ChinaDetectionResult CreateFailed(string reason)
        {
            var result = new ChinaDetectionResult();
            result.SetStatus(ChinaLocationStatus.Failed);
            result.SetReason(reason);
            return result;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(ChinaDetectionResult));
            sb.Append(" { ");
            // PrintMembers always returns true, so a space always comes before the closing brace,
            // giving for example "ChinaDetectionResult { Status = InChina, Reason = ...,
            // IsDefinitive = True }".
            if (PrintMembers(sb)) sb.Append(' ');

            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing when the stack is
            // nearly exhausted.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Status = ");
            builder.Append(GetStatus().ToString());
            builder.Append(", Reason = ");
            // A null reason appends nothing, which leaves "Reason = ," in the output.
            builder.Append(GetReason());
            builder.Append(", ProbeResult = ");
            // A null probe result prints as an empty string, because ToString on an empty Nullable
            // returns "".
            builder.Append(GetProbeResult().ToString());
            builder.Append(", ProbeIp = ");
            builder.Append(GetProbeIp());
            builder.Append(", TotalLatency = ");
            builder.Append(GetTotalLatency().ToString());
            builder.Append(", InChina = ");
            builder.Append(IsInChina().ToString());
            builder.Append(", IsDefinitive = ");
            builder.Append(IsDefinitive().ToString());
            return true;
        }

        public static bool operator !=(ChinaDetectionResult left, ChinaDetectionResult right) => !(left == right);

        /// <summary>
        /// Two nulls are equal through ReferenceEquals; a null left side with a non-null right side
        /// gives false without calling Equals.
        /// </summary>
        public static bool operator ==(ChinaDetectionResult left, ChinaDetectionResult right) =>
            ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            // Starts from the contract type's hash, then for each field multiplies the running
            // value by -1521134295 and adds that field's hash, so fields that are equal under
            // Equals give equal hashes.
            return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                       + EqualityComparer<ChinaLocationStatus>.Default.GetHashCode(_status)) * -1521134295
                      + EqualityComparer<string>.Default.GetHashCode(_reason)) * -1521134295
                     + EqualityComparer<bool?>.Default.GetHashCode(_probeResult)) * -1521134295
                    + EqualityComparer<string>.Default.GetHashCode(_probeIp)) * -1521134295
                   + EqualityComparer<TimeSpan>.Default.GetHashCode(_totalLatency);
        }

        /// <summary>
        /// An object of any other type becomes null through "as", so the typed Equals returns
        /// false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as ChinaDetectionResult);

        public bool Equals(ChinaDetectionResult other)
        {
            return ReferenceEquals(this, other)
                   || (other is not null
                       && EqualityContract == other.EqualityContract
                       && EqualityComparer<ChinaLocationStatus>.Default.Equals(_status, other._status)
                       && EqualityComparer<string>.Default.Equals(_reason, other._reason)
                       && EqualityComparer<bool?>.Default.Equals(_probeResult, other._probeResult)
                       && EqualityComparer<string>.Default.Equals(_probeIp, other._probeIp)
                       && EqualityComparer<TimeSpan>.Default.Equals(_totalLatency, other._totalLatency));
        }

        /// <summary>
        /// Setters called on the returned copy leave this instance unchanged, and the copy compares
        /// equal to it until a field changes.
        /// </summary>
        public ChinaDetectionResult Clone() => new ChinaDetectionResult(this);
    }
}
