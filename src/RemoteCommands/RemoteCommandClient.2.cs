/*
 * HTTP client for the command endpoints, built on PaymentServiceClient, whose server address and
 * organization, terminal and CRM ids it uses. The query string is built once in the constructor,
 * so every poll sends the same ids. Results are posted to a path ending in the command's id.
 */
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using Resto.Front.Api.ZenbeNo.Setting;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public class RemoteCommandClient : PaymentServiceClient
    {
        private readonly string getCommandsQuery;
        private readonly string relativeGetCommandPath = "api/command/plugin";
        private readonly string relativeCommandResultPath = "api/command/plugin/result/";

        public RemoteCommandClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Command", true,
                  new Newtonsoft.Json.JsonSerializerSettings
                  {
                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                      Formatting = Newtonsoft.Json.Formatting.None
                  })
        {
            getCommandsQuery = QueryBuilder.BuildQuery(new Dictionary<string, string>
            {
                { "organization_id", organizationId },
                { "terminal_id", terminalId },
                { "crm_id", crmId },
            });
        }

        public RemoteCommandsResponse GetCommands()
        {
            // A null reply from Get becomes an empty response whose Commands is null, so callers
            // must still check Commands, as the manager does.
            return Get<RemoteCommandsResponse>(UrlHelper.CombineUrl(serverAddress, relativeGetCommandPath), out var _, getCommandsQuery)
                ?? new RemoteCommandsResponse();
        }

        public void SendCommandResult(Guid id, AddRemoteCommandResultRequest request)
        {
            // The path ends in the Guid's default text form, the 36-character hyphenated id,
            // appended directly after the trailing slash.
            Post(UrlHelper.CombineUrl(serverAddress, relativeCommandResultPath + id.ToString()), request);
        }
    }
}
