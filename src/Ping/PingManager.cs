/*
 * Sends a heartbeat to the server once per interval, reporting the web-socket state read from a
 * caller-supplied function. It also includes the host restaurant and terminal-group ids, which are
 * read once in the constructor and reused for every ping. Without a state function no worker is
 * created, and Dispose only releases the client. The worker is kept in subscriptions so that
 * Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Ping.Models;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport;

namespace Resto.Front.Api.ZenbeNo.Ping
{
    internal class PingManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Ping interval in milliseconds, one minute.
        /// </summary>
        private const int PING_INTERVAL = 60000;

        private readonly PingClient client;

        private readonly string organizationId;

        private readonly string crmId;

        private readonly string terminalId;

        private readonly Func<(WebSocketState State, string Description)> socketStateFunc;

        private readonly PeriodicWorker pingWorker;

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        #endregion Fields

        public PingManager(SettingsManager settingsManager, Func<(WebSocketState State, string Description)> socketStateFunc)
        {
            this.socketStateFunc = socketStateFunc;
            client = new PingClient(settingsManager);

            // The null-conditional leaves organizationId and crmId null when there is no host
            // restaurant; terminalId has no such guard.
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            if (socketStateFunc != null)
            {
                pingWorker = new PeriodicWorker(BackgroundPingProcess, PING_INTERVAL, true, true);
                subscriptions.Push(pingWorker);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
        }

        #region Private

        /// <summary>
        /// Reads the socket state on every tick, so each ping reports the current state under a
        /// fresh request id.
        /// </summary>
        private void BackgroundPingProcess()
        {
            var state = socketStateFunc();

            var request = new PluginPingRequest
            {
                id = Guid.NewGuid(),
                terminalId = terminalId,
                organizationId = organizationId,
                crmId = crmId,
                State = new PluginState
                {
                    WebSocket = new PluginWebSocketState
                    {
                        State = state.State,
                        Description = state.Description
                    }
                }
            };
            client.SendPing(request);
        }
        #endregion Private
    }
}
