/*
 * Handles the WebSocket command that asks the plugin to upload its menu, by delegating to
 * MenuTransferProcessor.TrySendMenu. Every outcome, including an exception, sets needAnswer so the
 * requester always receives a reply.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.MenuTransfer;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class UploadMenuCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("UploadMenuCommandHandler");

        readonly string crmId;
        private readonly MenuTransferProcessor menuTransferProcessor;

        /// <summary>
        /// crmId is used only to label the descriptions of exceptions.
        /// </summary>
        public UploadMenuCommandHandler(MenuTransferProcessor menuTransferProcessor, string crmId)
        {
            this.menuTransferProcessor = menuTransferProcessor;
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                // On failure the processor's error description is returned as it is, without the
                // CRM id prefix that the exception path adds.
                if (menuTransferProcessor.TrySendMenu(out var errorDescription))
                {
                    result.success = true;
                    result.description = "Success";
                    result.needAnswer = true;
                    return result;
                }

                result.success = false;
                result.description = errorDescription;
                result.errorCode = ErrorCode.INTERNAL_ERROR;
                result.needAnswer = true;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into INTERNAL_ERROR, with a description made of
                // the CRM id and the exception message.
                _logger.Error("Error while handling UploadMenu command", ex);
                return new CommandHandleResult { success = false, description = $"CrmId: {crmId}. " + ex.Message, errorCode = ErrorCode.INTERNAL_ERROR, needAnswer = true };

            }
        }
    }
}
