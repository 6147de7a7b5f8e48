using Newtonsoft.Json;
using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The SDP session that the backend hands out on session creation and token refresh: the
    /// access token that authorizes web API calls, the refresh token that renews it and the TCP
    /// token that the SDP channel presents. The same JSON is what <see cref="ToString"/> writes and
    /// <see cref="Parse"/> reads, so a stored session round-trips unchanged.
    /// </summary>
    public class Session
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("tcpToken")]
        public string TcpToken { get; set; }

        // A missing expiration reads as UnixEpoch, which callers treat as "not available".
        [JsonProperty("accessTokenExpiration")]
        public DateTime AccessTokenExpirationUtc { get; set; } = DateTime.UnixEpoch;

        [JsonProperty("refreshTokenExpiration")]
        public DateTime RefreshTokenExpirationUtc { get; set; } = DateTime.UnixEpoch;

        [JsonProperty("tcpTokenExpiration")]
        public DateTime TcpTokenExpirationUtc { get; set; } = DateTime.UnixEpoch;

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        public static Session Parse(string json)
        {
            return JsonConvert.DeserializeObject<Session>(json, SerializerSettings);
        }

        public bool HasNoRefreshToken()
        {
            return string.IsNullOrEmpty(RefreshToken);
        }

        public bool HasAccessTokenExpired()
        {
            return AccessTokenExpirationUtc <= DateTime.UtcNow;
        }

        public bool HasRefreshTokenExpired()
        {
            return RefreshTokenExpirationUtc <= DateTime.UtcNow;
        }

        public bool HasTcpTokenExpired()
        {
            return TcpTokenExpirationUtc <= DateTime.UtcNow;
        }

        /// <summary>
        /// Whether a saved session can still be used: its refresh token has not expired, or, when
        /// it has none, its access or TCP token has not.
        /// </summary>
        public bool IsRestorable()
        {
            return HasNoRefreshToken() ? GetSessionEndWithoutRefreshTokenUtc() > DateTime.UtcNow : !HasRefreshTokenExpired();
        }

        /// <summary>
        /// Without a refresh token the session lasts as long as the later of its access and TCP
        /// tokens. UnixEpoch when neither carries an expiration.
        /// </summary>
        public DateTime GetSessionEndWithoutRefreshTokenUtc()
        {
            return AccessTokenExpirationUtc > TcpTokenExpirationUtc ? AccessTokenExpirationUtc : TcpTokenExpirationUtc;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, SerializerSettings);
        }
    }
}
