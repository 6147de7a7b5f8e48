/*
 * Holds one filtering rule as plain mutable properties and gives it value semantics. Equality
 * compares every field, byte arrays and subnets element by element. The hash mixes the same
 * fields, so rules that compare equal hash alike. ToString delegates to the formatting extension,
 * and port properties read and write through the two endpoint objects the constructor creates.
 */
using System;
using System.Linq;
using FirewallRuleFormatting;
using m647Ne5NNB5oKVrp1TK;
using DorlaTor.Service.NetworkFiltering;

namespace FirewallModel
{
  public class FirewallRule : FirewallRuleBase
  {
    /// <summary>
    /// The constructor creates these and they are never reassigned, so the endpoint setters and the
    /// port properties can dereference them without null checks.
    /// </summary>
    private EndpointAddress localEndpoint;
    private EndpointAddress remoteEndpoint;
    private NfRuleAction action;
    private NfAddressFamily addressFamily;
    private byte[] localAddress;
    private byte[] remoteAddress;
    private byte[] remoteAddressMask;
    private Subnet[] subnets;
    private NfProtocol protocol;
    private string executablePath;
    private string groupName;

    public NfRuleAction Action
    {
      get { return action; }
      set { action = value; }
    }

    public NfAddressFamily AddressFamily
    {
      get { return addressFamily; }
      set { addressFamily = value; }
    }

    public byte[] LocalAddress
    {
      get { return localAddress; }
      set { localAddress = value; }
    }

    public byte[] RemoteAddress
    {
      get { return remoteAddress; }
      set { remoteAddress = value; }
    }

    public byte[] RemoteAddressMask
    {
      get { return remoteAddressMask; }
      set { remoteAddressMask = value; }
    }

    public Subnet[] Subnets
    {
      get { return subnets; }
      set { subnets = value; }
    }

    public NfProtocol Protocol
    {
      get { return protocol; }
      set { protocol = value; }
    }

    public EndpointAddress LocalEndpoint
    {
      get { return localEndpoint; }
      // The setter copies into the existing instance instead of storing the caller's reference, so
      // later changes to the passed object do not reach this rule.
      set { localEndpoint.CopyFrom(value); }
    }

    public EndpointAddress RemoteEndpoint
    {
      get { return remoteEndpoint; }
      set { remoteEndpoint.CopyFrom(value); }
    }

    public ushort LocalPort
    {
      get { return localEndpoint.Port; }
      set { localEndpoint.Port = value; }
    }

    public ushort RemotePort
    {
      get { return remoteEndpoint.Port; }
      set { remoteEndpoint.Port = value; }
    }

    public string ExecutablePath
    {
      get { return executablePath; }
      set { executablePath = value; }
    }

    public string GroupName
    {
      get { return groupName; }
      set { groupName = value; }
    }

    public static bool operator ==(FirewallRule left, FirewallRule right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(FirewallRule left, FirewallRule right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      return this.ToFormattedString();
    }

    /// <summary>
    /// The exact-type check means a subclass instance never equals a base FirewallRule, even with
    /// identical field values.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      if (obj.GetType() != GetType())
      {
        return false;
      }
      return HasSameValues((FirewallRule)obj);
    }

    public override int GetHashCode()
    {
      const int magicNumber = 23;

      int hashCode = 17;
      hashCode = hashCode * magicNumber + ((int)Action);
      hashCode = hashCode * magicNumber + ((int)AddressFamily);
      // ComputeHash gives 0 for both null and all-zero arrays, so these hash alike even though
      // HasSameValues treats them as unequal; that is a collision, not a contract break.
      hashCode = hashCode * magicNumber + (ComputeHash(LocalAddress, 29, 31));
      hashCode = hashCode * magicNumber + (ComputeHash(RemoteAddress, 33, 37));
      hashCode = hashCode * magicNumber + (ComputeHash(RemoteAddressMask, 39, 41));
      hashCode = hashCode * magicNumber + ((int)Protocol);
      hashCode = hashCode * magicNumber + LocalEndpoint.GetHashCode();
      hashCode = hashCode * magicNumber + RemoteEndpoint.GetHashCode();
      hashCode = hashCode * magicNumber + (ExecutablePath != null ? ExecutablePath.GetHashCode() : 0);
      hashCode = hashCode * magicNumber + (GroupName != null ? GroupName.GetHashCode() : 0);

      // A null Subnets adds 47, while an empty array adds the seed 31. For two subnets a and b the
      // sum is (31*43 + a.GetHashCode())*43 + b.GetHashCode().
      return hashCode + (Subnets?.Aggregate(31, (current, subnet) => current * 43 + subnet.GetHashCode()) ?? 47);
    }

    protected bool HasSameValues(FirewallRule other)
    {
      // The caller must pass a non-null rule; Equals guarantees this by checking the type first.
      return Action == other.Action && AddressFamily == other.AddressFamily && Protocol == other.Protocol && localEndpoint.Equals(other.localEndpoint) && remoteEndpoint.Equals(other.remoteEndpoint) && string.Equals(GroupName, other.GroupName) && string.Equals(ExecutablePath, other.ExecutablePath) && ArraysEqual(LocalAddress, other.LocalAddress) && ArraysEqual(RemoteAddress, other.RemoteAddress) && ArraysEqual(RemoteAddressMask, other.RemoteAddressMask) && ArraysEqual(Subnets, other.Subnets);
    }

    private static bool ArraysEqual<T>(T[] first, T[] second)
    {
      // Null matches only null; otherwise arrays must match in length and in each element under
      // the default equality comparer.
      return ((first == null) && (second == null)) || ((first != null) && (second != null) && first.SequenceEqual(second));
    }

    public FirewallRule()
    {
      localEndpoint = new EndpointAddress();
      remoteEndpoint = new EndpointAddress();
    }

    internal static int ComputeHash(byte[] bytes, int seed, int multiplier)
    {
      // Example: ComputeHash({1,2}, 29, 31) is (29*31 + 1)*31 + 2 = 27902, because a byte's hash
      // code is its value.
      if (bytes == null || Array.TrueForAll(bytes, value => value == 0))
        return 0;

      return bytes.Aggregate(seed, (current, value) => current * multiplier + value.GetHashCode());
    }
  }
}
