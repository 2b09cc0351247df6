/*
 * Handles a log request by having the log sender deliver the plugin's log files for this request,
 * and reports success or an INTERNAL_ERROR result.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.LogSender;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetLogCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly string crmId;

        public GetLogCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        private static readonly PluginLogger _logger = new PluginLogger("GetLogCommandHandler");

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly(nameof(Handle));
                await LogSenderProvider.SendLogFilesByRequest(request);

                // needAnswer is true on both the success path and the failure path.
                return new CommandHandleResult
                {
                    success = true,
                    description = "Success",
                    needAnswer = true
                };
            }
            catch (Exception e)
            {
                // Any exception from sending the files, including one thrown partway through, ends
                // here, and the description uses the crmId given at construction, not the
                // request's.
                _logger.Error("Error while handling GetLog command", e, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {e.Message}",
                    errorCode = "INTERNAL_ERROR",
                    needAnswer = true
                };
            }
        }
    }
}
