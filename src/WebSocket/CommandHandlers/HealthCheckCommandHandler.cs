/*
 * Answers the HealthCheck command with the front application version, the plugin file version and
 * the crmId. Both versions are read once in the constructor, and every response repeats those
 * values.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class HealthCheckCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(HealthCheckCommandHandler));
        private readonly string crmId;
        private readonly string iikoVersion;
        private readonly string pluginVersion;

        public HealthCheckCommandHandler(string crmId)
        {
            // Read at construction, so a handler reports the versions current when it was created.
            iikoVersion = PluginContext.Integration.GetApplicationVersion();
            pluginVersion = ZenbeNo.FileVersion;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                _logger.InfoCallerOnly();
                // Of the three handlers here, only this one sets needAnswer on its success result.
                return new CommandHandleResult()
                {
                    success = true,
                    description = "Success",
                    needAnswer = true,
                    data = new
                    {
                        pluginVersion = pluginVersion,
                        iikoVersion = iikoVersion,
                        crmId = crmId,
                    }
                };
            }
            catch (Exception e)
            {
                _logger.Error("Error while handling HealthCheck command", e);
                // The error description reports the request's crmId rather than the stored one.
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
