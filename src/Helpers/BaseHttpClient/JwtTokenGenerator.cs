/*
 * Builds a signed HS256 JSON Web Token by serializing the header and the claims to JSON,
 * base64url-encoding each, joining them with a dot, and appending after another dot the base64url
 * HMAC-SHA256 of that joined text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.Helpers.BaseHttpClient
{
    /// <summary>
    /// HS256 JSON Web Token with the host identifiers as claims, signed by HMACSHA256 with the UTF-8
    /// bytes of the key.
    /// </summary>
    public static class JwtTokenGenerator
    {
        public static string GenerateToken(string organizationId, string terminalId, string crmId, string issuer, string audience, DateTimeOffset expires, string signingKey)
        {
            var header = new Dictionary<string, object> { { "alg", "HS256" }, { "typ", "JWT" } };
            var payload = new Dictionary<string, object>
            {
                { "organization_id", organizationId },
                { "terminal_id", terminalId },
                { "crm_id", crmId },
                { "exp", expires.ToUnixTimeSeconds() },
                { "iss", issuer },
                { "aud", audience },
            };

            var unsigned = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)))
                + "." + Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingKey)))
            {
                // The MAC is taken over the encoded "header.payload" text rather than the raw
                // JSON, and the token is that text plus the encoded MAC.
                return unsigned + "." + Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(unsigned)));
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Base64url without padding, as JWT needs: the bytes FB FF encode to "+/8=", which
            // becomes "-_8" after the trailing '=' is cut and '+' and '/' are swapped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
