/*
 * Reports plugin troubles to the payment service in the background. The organization, CRM and
 * terminal ids are read once at construction and put on each request together with a fresh id.
 * AddTrouble hands the send to the thread pool and returns at once. Failures while building or
 * sending are logged instead of reaching the caller.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.SessionReport;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Troubles.Enums;
using Resto.Front.Api.ZenbeNo.Troubles.Models;

namespace Resto.Front.Api.ZenbeNo.Troubles
{
	public class TroubleManager : IDisposable
	{
		private static readonly PluginLogger _logger = new PluginLogger(nameof(TroubleManager));

		private readonly TroubleClient client;

		private readonly string organizationId;
		private readonly string crmId;
		private readonly string terminalId;

		public TroubleManager(IPaymentServiceAddressProvider serviceAddressProvider)
		{
			client = new TroubleClient(serviceAddressProvider);

			// The ?. leaves organizationId and crmId null when there is no host restaurant; the
			// terminals group, by contrast, is dereferenced directly.
			organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
			crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
			terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
		}

		public void AddTrouble(PluginTroubleType trouble, string description = null)
		{
			AddPluginTroubleRequest request;
			try
			{
				request = new AddPluginTroubleRequest()
				{
					id = Guid.NewGuid(),
					Trouble = trouble,
					Description = description,

					crmId = crmId,
					organizationId = organizationId,
					terminalId = terminalId,
				};

				// The task is not awaited, so send errors never reach AddTrouble's caller;
				// SendTrouble logs them itself.
				Task.Run(() => { SendTrouble(request); });
			}
			catch (Exception ex)
			{
				_logger.SignedError("Error on create and send trouble to server", ex);
			}
		}

		private void SendTrouble(AddPluginTroubleRequest trouble)
		{
			if (trouble == null)
				throw new ArgumentNullException(nameof(trouble));

			try
			{
				client.SendTrouble(trouble);
			}
			catch (Exception ex)
			{
				_logger.SignedError($"Error on send trouble '{trouble.Trouble}' ({trouble.Description}) to server", ex);
			}
		}

		public void Dispose()
		{
			client?.Dispose();
		}
	}
}
