/*
 * Declares an internal contract whose members mostly take either a connection handle obtained from
 * OpenSession or a native operation value. Other members read and write credentials, secrets and
 * byte blobs keyed by server or service name and a name.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;

namespace NetworkServiceContracts
{
        internal interface INetworkServiceBridge
        {
            QErNaWy49XbBWVO5dN8.LuidValue AllocateLocallyUniqueId();
            /// <summary>
            /// The ConnectionHandle returned here is the type taken by IsConnected, TestState,
            /// GetStatus, the level members, IsOpen, GetOwner, GetProperty, GetValue and
            /// UpdateAddresses.
            /// </summary>
            G57AU38NZB5x8tggbyU.ConnectionHandle OpenSession(string name, gHHctKhmt9WRfEgptW7.NativeTypes.AccessLevel accessLevel, gHHctKhmt9WRfEgptW7.NativeTypes.ProtocolKind protocol, gHHctKhmt9WRfEgptW7.NativeTypes.CredentialKind credentialKind, gHHctKhmt9WRfEgptW7.NativeTypes.ScopeKind scope);

            bool IsConnected(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            bool TestState(G57AU38NZB5x8tggbyU.ConnectionHandle handle, int state);

            bool NamesMatch(string name, string userName);

            ReadOnlyCollection<EZEid6Ug3ZJUfyBYGFb.RasActiveConnection> GetAdapters();

            ConnectionModels.ConnectionInfo GetStatus(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            NetworkCredential GetCredential(string serverName, string name, gHHctKhmt9WRfEgptW7.NativeTypes.AuthMode authMode);

            byte[] ReadSecret(string serverName, string name);

            ReadOnlyCollection<Policies.ConnectionPolicy> GetProfiles();

            byte[] ReadBlob(IntPtr handle, string serviceName, string name);

            NJNmkML5B5cvKWWZJVV.PhoneBookEntry Resolve(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation, string name);

            gHHctKhmt9WRfEgptW7.NativeTypes.ValueRecord[] GetRoutes(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation);

            N9fCQe10e42PwaF2GP3.LevelInfo GetLevel(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            /// <summary>
            /// Same as GetLevel but with an index; SetLevel takes an integer level and an enabled
            /// flag for the same handle.
            /// </summary>
            N9fCQe10e42PwaF2GP3.LevelInfo GetLevelAt(G57AU38NZB5x8tggbyU.ConnectionHandle handle, int index);

            void SetLevel(G57AU38NZB5x8tggbyU.ConnectionHandle handle, int level, bool enabled);

            bool IsOpen(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            xFft0ohYOqvQjpP6adZ.OwnerInfo GetOwner(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            /// <summary>
            /// Returns object, so callers must cast the result to match the PropertyKind they
            /// passed.
            /// </summary>
            object GetProperty(G57AU38NZB5x8tggbyU.ConnectionHandle handle, gHHctKhmt9WRfEgptW7.NativeTypes.PropertyKind kind);

            object GetValue(G57AU38NZB5x8tggbyU.ConnectionHandle handle);

            string FormatError(int number);

            bool TryExecute(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation, string command);

            /// <summary>
            /// A call with only an operation and a command binds to the two-parameter overload,
            /// because C# prefers the normal form over a params expansion; passing one or more ints
            /// selects this one.
            /// </summary>
            bool TryExecute(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation, string command, params int[] acceptableResults);

            bool RunCommand(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation, string command, string eventDescription);

            /// <summary>
            /// Pairs with ReadSecret as raw byte arrays by service and name; WriteBlob and ReadBlob
            /// add a native handle first.
            /// </summary>
            bool WriteSecret(string serviceName, string name, byte[] data);

            bool WriteBlob(IntPtr handle, string serviceName, string targetName, byte[] data);

            bool ApplyPolicy(HMrRvIQ5k6KjIjXSRvB.NativeOperation operation, NJNmkML5B5cvKWWZJVV.PhoneBookEntry entry);

            bool StoreCredential(string target, string userName, gHHctKhmt9WRfEgptW7.NativeTypes.CredentialFlags flags, bool persist);

            void UpdateAddresses(G57AU38NZB5x8tggbyU.ConnectionHandle handle, int index, IPAddress first, IPAddress second);
        }
}
