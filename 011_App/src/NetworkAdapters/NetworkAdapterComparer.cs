/*
 * Treats two network adapters as equal when their first IPv4 gateway and their first IPv4 unicast
 * subnet mask match as strings. The hash is built from the same two strings, so equal adapters
 * always get equal hashes.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;
using DorlaTor.Core;

namespace NetworkAdapters
{
   class NetworkAdapterComparer : IEqualityComparer<INetworkAdapter>
   {
      public bool Equals(INetworkAdapter a, INetworkAdapter b)
      {
         // A null on either side is never equal, even when both are null.
         if (a == null || b == null)
         {
            return false;
         }

         var ai = a.GatewayAddresses.FirstOrDefault(ga => ga.AddressFamily == AddressFamily.InterNetwork)?.ToString();
         var bi = b.GatewayAddresses.FirstOrDefault(ga => ga.AddressFamily == AddressFamily.InterNetwork)?.ToString();
         var am = a.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString();
         var bm = b.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString();

         // Two adapters with no IPv4 gateway and no IPv4 mask compare equal, because null == null
         // for both strings.
         return ai == bi && am == bm;
      }

      public int GetHashCode(INetworkAdapter a)
      {
         if (a == null)
         {
            return 0;
         }

         // doing so to deal with possible nullable types
         var ai = a.GatewayAddresses.FirstOrDefault(ga => ga.AddressFamily == AddressFamily.InterNetwork)?.ToString();
         var am = a.UnicastAddresses.FirstOrDefault(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)?.IPv4Mask?.ToString();

         var aia = (ai == null ? 0 : ai.GetHashCode());
         var ama = (am == null ? 0 : am.GetHashCode());

         // A missing value adds 0, so an adapter with only a mask hashes to the mask string's hash
         // alone.
         return aia ^ ama;
      }
   }
}
