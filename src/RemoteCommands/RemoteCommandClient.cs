/*
 * Fetches pending commands for this organization, terminal and CRM from the service and posts a
 * command's result back under its id, on top of the inherited HTTP client and its JSON settings,
 * which leave out null values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public class RemoteCommandClient : PaymentServiceClient
    {
        private readonly string _relativeGetCommandPath = "api/command/plugin";
        private readonly string _relativeCommandResultPath = "api/command/plugin/result/";
        private readonly string _getCommandsQuery;

        public RemoteCommandClient(IPaymentServiceAddressProvider serviceAddressProvider) 
            : base(serviceAddressProvider, "Command", true, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None
            })
        {
            // The query string is built once here from the inherited identifiers, so later changes
            // to those fields do not reach GetCommands.
            _getCommandsQuery = QueryBuilder.BuildQuery(new Dictionary<string, string>
            {
                {"organization_id", _organizationId},
                {"terminal_id", _terminalId},
                {"crm_id", _crmId}
            });
        }
        
        public RemoteCommandsResponse GetCommands()
        {
            // The HTTP status is discarded; a null body gives an empty response object, so callers
            // never receive null.
            return Get<RemoteCommandsResponse>(UrlHelper.CombineUrl(_serverAddress, _relativeGetCommandPath), 
                out HttpStatusCode _, query: _getCommandsQuery) ?? new RemoteCommandsResponse();
        }
        
        public void SendCommandResult(Guid id, AddRemoteCommandResultRequest request)
        {
            // The id goes straight after the trailing slash of the result path, giving
            // api/command/plugin/result/{id}.
            Post(UrlHelper.CombineUrl(_serverAddress, _relativeCommandResultPath + id.ToString()), request);
        }
    }
}
