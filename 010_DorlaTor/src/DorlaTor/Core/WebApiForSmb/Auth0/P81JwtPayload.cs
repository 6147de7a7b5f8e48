using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace DorlaTor.Core.WebApiForSmb.Auth0
{
    /// <summary>
    /// The claims the agent reads from the identity token of a sign-in: the tenant ("tenantId"),
    /// the user ("sub") and their name ("name"). The signature is the backend's to check; the token
    /// itself is kept as <see cref="RawJwt"/> to be handed on.
    /// </summary>
    public class P81JwtPayload
    {
        public string RawJwt { get; private set; }

        public string TenantId { get; private set; }

        public string UserId { get; private set; }

        public string Name { get; private set; }

        public static P81JwtPayload Parse(string jwt)
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("A JWT has three dot-separated parts");
            }

            var claims = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
            return new P81JwtPayload
            {
                RawJwt = jwt,
                TenantId = (string)claims["tenantId"],
                UserId = (string)claims["sub"],
                Name = (string)claims["name"],
            };
        }

        public static byte[] Base64UrlDecode(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }

            return Convert.FromBase64String(base64);
        }
    }
}
