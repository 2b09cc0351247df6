/*
 * Lists the terminals in the host terminal's group as stations, each with its id, name and
 * address, or returns INTERNAL_ERROR if reading them throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetStationsCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly string crmId;

        public GetStationsCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        private static readonly PluginLogger _logger = new PluginLogger("GetStationsCommandHandler");

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                // The group is taken from the host terminal, so the list depends on which terminal
                // received the request.
                var terminals = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());

                result.success = true;
                result.description = "Success";
                // The station list is a deferred projection, so TryGetTerminalAddress runs once
                // per terminal when data is enumerated, not inside this try block.
                result.data = new
                {
                    stations = terminals.Select(x => new
                    {
                        id = x.Id,
                        name = x.Name,
                        address = OperationArgumentExtensions.TryGetTerminalAddress(x)
                    })
                };
                return result;
            }
            catch (Exception e)
            {
                // Errors thrown while reading the terminal group are reported with the request's
                // crmId, not the handler's own field.
                _logger.Error("Error while handling GetStations command", e, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {e.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }
    }
}
