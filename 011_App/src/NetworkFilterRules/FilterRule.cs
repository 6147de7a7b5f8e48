/*
 * A network filter rule record: action, address family, direction, layer, address and mask bytes,
 * subnets, protocol and local and remote port ranges. Equality compares every one of these fields,
 * with arrays compared element by element. The hash code folds in a subset of the fields that
 * Equals compares, so rules that are equal always hash the same.
 */
using MetadataLabels;
using Networking;
using PortRanges;
using RuleExtensions;
using DorlaTor.Service.NetworkFiltering;
using System;
using System.Collections.Generic;
using PortRange = PortRanges.PortRange;

namespace NetworkFilterRules
{
    public class FilterRule
        : ILabeled
    {
        #region Properties and fields

        /// <summary>
        /// Both ranges are created in the constructor and never reassigned. The setters copy into
        /// them with CopyFrom, so the getters always return these same two instances.
        /// </summary>
        private PortRange _localEndpoint;
        private PortRange _remoteEndpoint;

        public NfRuleAction Action { get; set; }
        public NfAddressFamily AddressFamily { get; set; }
        public NfRuleDirection Direction { get; set; }
        public NfRuleLayerLevel LayerLevel { get; set; }
        public byte[] LocalAddressBytes { get; set; }
        public byte[] RemoteAddressBytes { get; set; }
        public byte[] LocalMaskBytes { get; set; }
        public byte[] RemoteMaskBytes { get; set; }
        public IpSubnet[] Subnets { get; set; }
        public NfProtocol Protocol { get; set; }

        public PortRange LocalEndpoint
        {
            get { return _localEndpoint; }
            set { _localEndpoint.CopyFrom(value); }
        }

        public PortRange RemoteEndpoint
        {
            get { return _remoteEndpoint; }
            set { _remoteEndpoint.CopyFrom(value); }
        }

        /// <summary>
        /// Reads and writes the local range as a single port through ToSinglePort and SetSinglePort
        /// on that same instance.
        /// </summary>
        public ushort LocalPort
        {
            get { return _localEndpoint.ToSinglePort(); }
            set { _localEndpoint.SetSinglePort(value); }
        }

        public ushort RemotePort
        {
            get { return _remoteEndpoint.ToSinglePort(); }
            set { _remoteEndpoint.SetSinglePort(value); }
        }

        public string Name { get; set; }
        public string Description { get; set; }

        public string GetGroupName() => Description;

        #endregion

        #region Ctors

        public FilterRule()
        {
            _localEndpoint = new PortRange();
            _remoteEndpoint = new PortRange();
            // Direction defaults to Outbound. The other enums keep their default values, and the
            // byte arrays and Subnets stay null.
            Direction = NfRuleDirection.Outbound;
        }

        #endregion

        #region Overrides

        public static bool operator ==(FilterRule left, FilterRule right)
        {
            // Object.Equals returns true when both sides are null and false when only one is, and
            // only then calls the overridden Equals.
            return Object.Equals(left, right);
        }

        public static bool operator !=(FilterRule left, FilterRule right)
        {
            return !Object.Equals(left, right);
        }

        public override string ToString()
        {
            return RuleFormatter.ToLogString(this);
        }
        
        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            if (object.ReferenceEquals(this, obj)) { return true; }
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // FilterRule.
            if (obj.GetType() != GetType()) { return false; }
            return MatchesRule((FilterRule)obj);
        }

        public override int GetHashCode()
        {
            // Folds the fields with seed 17 and multiplier 23; overflow wraps. Direction,
            // LayerLevel and RemoteAddressBytes are left out, which still keeps equal rules
            // hashing alike.
            int hashWithAction = 17 * 23 + (int)Action;
            int hashWithAddressFamily = hashWithAction * 23 + (int)AddressFamily;
            int hashWithLocalAddress = hashWithAddressFamily * 23 + ComputeByteHash(LocalAddressBytes, 29, 31);
            int hashWithLocalMask = hashWithLocalAddress * 23 + ComputeByteHash(LocalMaskBytes, 33, 37);
            int hashWithRemoteMask = hashWithLocalMask * 23 + ComputeByteHash(RemoteMaskBytes, 39, 41);
            int hashWithProtocol = hashWithRemoteMask * 23 + (int)Protocol;
            int hashWithLocalEndpoint = hashWithProtocol * 23 + LocalEndpoint.GetHashCode();
            int hashWithRemoteEndpoint = hashWithLocalEndpoint * 23 + RemoteEndpoint.GetHashCode();
            int fieldsHash = hashWithRemoteEndpoint * 23 + (Name != null ? Name.GetHashCode() : 0);
            fieldsHash = fieldsHash * 23 + (Description != null ? Description.GetHashCode() : 0);
            int subnetsHash;
            if (Subnets != null)
            {
                IpSubnet[] subnets = Subnets;
                // Subnets hash from seed 31 with multiplier 43, so an empty array gives 31. A null
                // array gives 47.
                subnetsHash = System.Linq.Enumerable.Aggregate(subnets, 31, (current, subnet) => current * 43 + subnet.GetHashCode());
            }
            else
            {
                subnetsHash = 47;
            }
            // The subnets hash is added at the end rather than folded in with 23 like the other
            // fields.
            int combinedHash = fieldsHash + subnetsHash;
            return combinedHash;
        }

        protected bool MatchesRule(FilterRule other)
        {
            return
                Action == other.Action &&
                AddressFamily == other.AddressFamily &&
                Protocol == other.Protocol &&
                _localEndpoint.Equals(other._localEndpoint) &&
                _remoteEndpoint.Equals(other._remoteEndpoint) &&
                string.Equals(Description, other.Description) &&
                string.Equals(Name, other.Name) &&
                Direction == other.Direction &&
                LayerLevel == other.LayerLevel &&
                ArraysEqual(LocalAddressBytes, other.LocalAddressBytes) &&
                ArraysEqual(RemoteAddressBytes, other.RemoteAddressBytes) &&
                ArraysEqual(LocalMaskBytes, other.LocalMaskBytes) &&
                ArraysEqual(RemoteMaskBytes, other.RemoteMaskBytes) &&
                ArraysEqual(Subnets, other.Subnets);
        }
        private static bool ArraysEqual<T>(
            T[] first,
            T[] second)
        {
            if (first == null && second == null) { return true; }
            // Two nulls are equal, while a null against a non-null array is not. A null comparer
            // falls back to the default equality comparer, and two empty arrays count as equal.
            return first != null && second != null && ((ReadOnlySpan<T>)first).SequenceEqual(second, null);
        }

        #endregion

        static internal int ComputeByteHash(byte[]? bytes, int seed, int multiplier)
        {
            if (bytes != null)
            {
                // A null, empty or all-zero array hashes to 0, which matches how those arrays
                // compare.
                if (Array.TrueForAll(bytes, value => value == 0))
                {
                    return 0;
                }
                // A byte's hash is its value, so {1, 2} with seed 29 and multiplier 31 gives
                // 29*31+1 = 900, then 900*31+2 = 27902.
                return System.Linq.Enumerable.Aggregate(bytes, seed,
                    (current, value) => current * multiplier + value.GetHashCode());
            }

            return 0;
        }
    }
}
