/*
 * Reports plugin problems to the server without blocking the caller. The constructor reads the
 * organization, CRM and terminal-group ids from the host once. AddTrouble stamps each report with
 * those ids and a fresh id, then hands it to a background task. SendTrouble runs on that task and
 * logs any client failure instead of rethrowing it. Dispose releases the underlying client.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport;

namespace Resto.Front.Api.ZenbeNo.Troubles
{
    public class TroubleManager : IDisposable
    {
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("TroubleManager");

        private readonly TroubleClient client;

        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        public TroubleManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new TroubleClient(serviceAddressProvider);

            // The organization and CRM ids are null when the host returns no restaurant, and they
            // stay fixed for the lifetime of this manager.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        }

        public void AddTrouble(Enums.PluginTroubleType trouble, string description = null)
        {
            try
            {
                var request = new Models.AddPluginTroubleRequest
                {
                    id = Guid.NewGuid(),
                    Trouble = trouble,
                    Description = description,
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };

                // The task is not awaited, so AddTrouble returns before the send finishes and its
                // own catch only sees errors raised while building the request.
                Task.Run(() => SendTrouble(request));
            }
            catch (Exception ex)
            {
                _logger.Error("Error on create and send trouble to server", ex);
            }
        }

        private void SendTrouble(Models.AddPluginTroubleRequest trouble)
        {
            if (trouble == null)
            {
                throw new ArgumentNullException(nameof(trouble));
            }

            try
            {
                client.SendTrouble(trouble);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on send trouble '{trouble.Trouble}' ({trouble.Description}) to server", ex);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}
