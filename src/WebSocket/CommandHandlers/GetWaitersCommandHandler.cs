/*
 * Answers the GetWaiters command with the users passing UserRoleHelper.UserHasRole for a list of
 * role names, sorted by name and reduced to id, name and cell phone. The role names come from a
 * provider delegate that defaults to UserRoleHelper.GetConfiguredRoleNames. Success and failure
 * are both returned as CommandHandleResult inside an already completed task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetWaitersCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetWaitersCommandHandler));
        private readonly string crmId;
        /// <summary>
        /// Called on every Handle, so a change in the configured names applies to the next request
        /// without rebuilding the handler.
        /// </summary>
        private readonly Func<string[]> roleNamesProvider;

        public GetWaitersCommandHandler(string crmId)
            : this(crmId, UserRoleHelper.GetConfiguredRoleNames)
        {
        }

        /// <summary>
        /// A null provider falls back to the configured-names helper, so roleNamesProvider is never
        /// null.
        /// </summary>
        public GetWaitersCommandHandler(string crmId, Func<string[]> roleNamesProvider)
        {
            this.crmId = crmId;
            this.roleNamesProvider = roleNamesProvider ?? UserRoleHelper.GetConfiguredRoleNames;
        }

        /// <summary>
        /// Not async; results are wrapped with Task.FromResult. ToList runs the query inside the
        /// try, so errors from reading users are caught here.
        /// </summary>
        public override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                var operations = PluginContext.Operations;
                // A provider returning null is treated as an empty list.
                var roleNames = roleNamesProvider() ?? new string[0];

                // The log states that with no role names every user is returned; the filter below
                // makes that decision.
                if (roleNames.Length == 0)
                {
                    _logger.Info("Setting waiter_roles_names is empty: all users are returned");
                }

                // Sorting uses the current culture ignoring case, so "anna" and "Anna" are ordered
                // together.
                var waiters = operations
                    .GetUsers(false)
                    .Where(user => UserRoleHelper.UserHasRole(user, roleNames, operations))
                    .OrderBy(user => user.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(user => new Waiter
                    {
                        id = user.Id,
                        name = user.Name,
                        phone = user.CellPhone
                    })
                    .ToList();

                _logger.Info($"Waiters list is returned. Count: {waiters.Count}. Roles: {string.Join(", ", roleNames)}");

                return Task.FromResult(new CommandHandleResult
                {
                    success = true,
                    description = "Success",
                    data = new GetWaitersData
                    {
                        waiters = waiters
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error("Error while handling GetWaiters command", e);
                // Unlike the tables handler, the description uses this handler's crmId, not the
                // request's.
                return Task.FromResult(new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {e.Message}",
                    errorCode = "INTERNAL_ERROR"
                });
            }
        }
    }
}
