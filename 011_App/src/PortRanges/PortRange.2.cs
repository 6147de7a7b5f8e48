/*
 * Holds an inclusive port range where 0 to 0 means any port, with helpers for single ports,
 * containment and value equality. Equals and GetHashCode both use only the two bounds, so equal
 * ranges hash alike.
 */
using System;

namespace PortRanges
{
    public class PortRange
    {
        private ushort _minPort;
        private ushort _maxPort;

        public ushort GetMinPort() { return _minPort; }
        public void SetMinPort(ushort value) { _minPort = value; }

        public ushort GetMaxPort() { return _maxPort; }
        public void SetMaxPort(ushort value) { _maxPort = value; }

        /// <summary>
        /// Only a range of one port converts: 443 to 443 gives 443, while 80 to 90 throws.
        /// </summary>
        public ushort GetSinglePort()
        {
            if (GetMinPort() != GetMaxPort())
            {
                throw new IndexOutOfRangeException("Cannot convert port range to a single port");
            }

            return GetMinPort();
        }

        public void SetSinglePort(ushort port)
        {
            SetMinPort(port);
            SetMaxPort(port);
        }

        public bool IsAny() => GetMinPort() == 0 && GetMaxPort() == 0;

        public PortRange() { }

        public PortRange(ushort from, ushort to)
        {
            SetMinPort(from);
            SetMaxPort(to);
        }

        public bool Contains(ushort port)
        {
            // Both bounds count: 80 to 90 contains 80 and 90.
            return port >= GetMinPort() && port <= GetMaxPort();
        }

        public void CopyFrom(PortRange other)
        {
            SetMinPort(other.GetMinPort());
            SetMaxPort(other.GetMaxPort());
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return IsSameRange((PortRange)obj);
        }

        public override int GetHashCode()
        {
            // Example: 80 to 90 hashes to 80 * 23 + 90 = 1930.
            return GetMinPort().GetHashCode() * 23 + GetMaxPort().GetHashCode();
        }

        public override string ToString()
        {
            // Prints "Any" for 0 to 0, "443" for 443 to 443 and "[1000-2000]" for a wider range.
            if (IsAny()) return "Any";
            return GetMinPort() == GetMaxPort() ? $"{GetMinPort()}" : $"[{GetMinPort()}-{GetMaxPort()}]";
        }

        protected bool IsSameRange(PortRange other)
        {
            return GetMinPort() == other.GetMinPort() && GetMaxPort() == other.GetMaxPort();
        }
    }
}
