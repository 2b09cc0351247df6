/*
 * Builds the bearer token for the payment service. It passes the organization, terminal and CRM
 * ids to JwtTokenGenerator together with a fixed issuer, audience and signing key.
 */
using Resto.Front.Api.ZenbeNo.Helpers.BaseHttpClient;
using System;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class PaymentServiceTokenGenerator
    {
        public static string GenerateToken(string organizationId, string terminalId, string crmId)
        {
            
            // The expiry is 365 days from the local time at the moment of the call, so a token
            // generated once and cached stays valid for a year from that point.
            return JwtTokenGenerator.GenerateToken(organizationId
                , terminalId
                , crmId
                , AuthConsts.ISSUER
                , AuthConsts.AUDIENCE
                , DateTimeOffset.Now.AddDays(365)
                , AuthConsts.SIGNING_KEY);
        }

        /// <summary>
        /// Issuer and audience are the same string; changing any constant here changes every token
        /// issued afterwards.
        /// </summary>
        private static class AuthConsts
        {
            /// <summary>
            /// Издатель
            /// </summary>
            public const string ISSUER = "ObdatecPayment";
            /// <summary>
            /// Получатель
            /// </summary>
            public const string AUDIENCE = "ObdatecPayment";
            /// <summary>
            /// Ключ для подписи
            /// </summary>
            public const string SIGNING_KEY = "<JWT_SIGNING_KEY>";

            public static class Claims
            {
                public const string ORGANIZATION_ID = "organization_id";
                public const string TERMINAL_ID = "terminal_id";
                public const string CRM_ID = "crm_id";
            }
        }
    }
}
