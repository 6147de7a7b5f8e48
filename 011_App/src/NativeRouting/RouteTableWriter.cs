/*
 * Sends one route-table change to a RouteApi. The RouteOperation is converted to an integer type
 * code and passed with the gateway string and a data pointer to RouteApi.Apply. A COMException
 * raised while mapping or applying is caught here and does not reach the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeRouting
{
    internal class RouteTableWriter
    {
        private readonly RouteApi _routeApi;
        private RouteTarget _routeTarget;

        public RouteTableWriter(RouteApi routeApi)
        {
            _routeApi = routeApi;
        }

        public void AddRoute(string gateway, RouteTarget routeTarget, RouteOperation operation)
        {
            try
            {
                int type;
                IntPtr pdata = IntPtr.Zero;
                _routeTarget = routeTarget;

                // Add and Delete use AddressFamilyMapper.MapBasic; every other operation value
                // goes through MapExtended.
                if (operation == RouteOperation.Add || operation == RouteOperation.Delete)
                {
                    type = AddressFamilyMapper.MapBasic((int)operation);
                }
                else
                {
                    type = AddressFamilyMapper.MapExtended((int)operation);
                }
                
                _routeApi.Apply(gateway, pdata, type);
            }
            catch (COMException)
            {
            }
        }
    }
}
