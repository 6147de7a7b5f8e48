/*
 * Holds one session's state in mutable fields, read and written through paired Get/Set methods,
 * except the user and network ids, which are properties. Nothing is validated or derived, so each
 * setter stores exactly what it is given.
 */
using System;
using DorlaTor.Core.Ipc.Model;

namespace App.Sessions
{
    public class SessionInfo
    {
        /// <summary>
        /// Until a setter runs, fields keep their defaults: false, null strings and profile, the
        /// enum's zero value, and DateTime.MinValue.
        /// </summary>
        private bool _isConnected;
        private string _token;
        private string _userId;
        private string _networkId;
        private bool _isEnabled;
        private ProtocolType _protocol;
        private DateTime _timestamp;
        private UserProfile _profile;

        public bool GetIsConnected()
        {
            return _isConnected;
        }

        public void SetIsConnected(bool value)
        {
            _isConnected = value;
        }

        public string GetToken()
        {
            return _token;
        }

        public void SetToken(string value)
        {
            _token = value;
        }

        /// <summary>
        /// Callers use assignment syntax for this and NetworkId, but method calls for every other
        /// value.
        /// </summary>
        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }

        public string NetworkId
        {
            get { return _networkId; }
            set { _networkId = value; }
        }

        public bool GetIsEnabled()
        {
            return _isEnabled;
        }

        public void SetIsEnabled(bool value)
        {
            _isEnabled = value;
        }

        public ProtocolType GetProtocol()
        {
            return _protocol;
        }

        public void SetProtocol(ProtocolType value)
        {
            _protocol = value;
        }

        public DateTime GetTimestamp()
        {
            return _timestamp;
        }

        /// <summary>
        /// Stored with its Kind unchanged, so callers decide whether it holds local or UTC time.
        /// </summary>
        public void SetTimestamp(DateTime value)
        {
            _timestamp = value;
        }

        public UserProfile GetProfile()
        {
            return _profile;
        }

        public void SetProfile(UserProfile value)
        {
            _profile = value;
        }
    }
}
