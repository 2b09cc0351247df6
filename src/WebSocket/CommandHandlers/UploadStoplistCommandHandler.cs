/*
 * Handles the WebSocket command that triggers an immediate stop-list upload through
 * StoplistPushProcessor.TrySendStoplist. Every outcome, including an exception, sets needAnswer so
 * the requester always receives a reply.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Stoplist;
using Resto.Front.Api.ZenbeNo.Stoplist.Models;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class UploadStoplistCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("UploadStoplistCommandHandler");

        readonly string crmId;
        private readonly StoplistPushProcessor stopListProcessor;

        /// <summary>
        /// crmId only labels the descriptions of exceptions.
        /// </summary>
        public UploadStoplistCommandHandler(StoplistPushProcessor stopListProcessor, string crmId)
        {
            this.stopListProcessor = stopListProcessor;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                // A false result carries the processor's error text, which is returned after a
                // fixed prefix and without the CRM id.
                if (stopListProcessor.TrySendStoplist(out var errorDescription))
                {
                    result.success = true;
                    result.description = "Success";
                    result.needAnswer = true;
                    return result;
                }

                result.success = false;
                result.description = "Failed to send stoplist. " + errorDescription;
                result.errorCode = ErrorCode.INTERNAL_ERROR;
                result.needAnswer = true;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as INTERNAL_ERROR, with a description that
                // starts with the CRM id followed by the exception message.
                _logger.Error("Error while handling UploadStoplist command", ex);
                return new CommandHandleResult { success = false, description = $"CrmId: {crmId}. " + ex.Message, errorCode = ErrorCode.INTERNAL_ERROR, needAnswer = true };

            }
        }
    }
}
