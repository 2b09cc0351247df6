/*
 * Sends a periodic status ping through PingClient, reporting organization, CRM and terminal ids
 * with the current WebSocket state. The caller passes a function returning that state and a
 * description; each cycle the worker calls it, wraps the result in a PluginPingRequest and hands
 * it to the client. The ids are read once at construction. Dispose releases the client first, then
 * the worker.
 */
using System;
using System.Net.WebSockets;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Ping.Models;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport;

namespace Resto.Front.Api.ZenbeNo.Ping
{
    internal class PingManager : IDisposable
    {
        
        /// <summary>
        /// Period handed to PeriodicWorker for the ping cycle.
        /// </summary>
        private const int PING_INTERVAL = 60000;
        private readonly PingClient client;

        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        private readonly System.Func<(WebSocketState, string)> socketStateFunc;

        private readonly PeriodicWorker pingWorker;

        private readonly System.Collections.Generic.Stack<IDisposable> subscriptions =
            new System.Collections.Generic.Stack<IDisposable>();

        public PingManager(SettingsManager settingsManager,
                System.Func<(WebSocketState, string)> socketStateFunc)
        {
            this.socketStateFunc = socketStateFunc;
            this.client = new PingClient(settingsManager);

            // Both ids are null when there is no host restaurant, since ?. skips the property and
            // ToString.
            this.organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            this.crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            // Taken from the terminals group, not from a single terminal.
            this.terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            if (socketStateFunc != null)
            {
                // Without a state function no worker is created and no pings are sent; the worker
                // is disposed with the other subscriptions.
                pingWorker = new PeriodicWorker(BackgroundPingProcess, PING_INTERVAL, true, true);
                subscriptions.Push(pingWorker);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        private void BackgroundPingProcess()
        {
            (WebSocketState, string) states = socketStateFunc();

            // Each ping gets a new message id, and the socket state is read fresh every cycle.
            var model = new PluginPingRequest
            {
                id = Guid.NewGuid(),
                terminalId = terminalId,
                organizationId = organizationId,
                crmId = crmId,
                State = new PluginState
                {
                    WebSocket = new PluginWebSocketState
                    {
                        State = states.Item1,
                        Description = states.Item2
                    }
                }
            };
            
            client.SendPing(model);
        }
    }
}
