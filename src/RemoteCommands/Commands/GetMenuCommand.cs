/*
 * A remote command whose Execute always reports Failed with "Command is not supported".
 * CanBeExecute rejects only a null parameter dictionary, so any command that has parameters
 * reaches Execute and is answered with that failure.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.LogSender;
using Resto.Front.Api.ZenbeNo.LogSender.Enums;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Commands
{
    public class GetMenuCommand : BaseRemoteCommand
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetMenuCommand));

        private const string SERVICE_OPTIONS_PARAMETER_NAME = "serviceOptions";

        private readonly string crmId;

        public GetMenuCommand(RemoteCommandResponse response)
            : base(response)
        {
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        }

        public override bool CanBeExecute(out string description)
        {
            description = null;
            // Only null is rejected. An empty dictionary passes, because Execute reads no
            // parameters.
            if (Command.Parameters == null)
            {
                description = "Parameters are not defined";
                return false;
            }

            return true;
        }

        protected override RemoteCommandExecuteResult Execute()
        {
            return RemoteCommandExecuteResult.Failed("Command is not supported");
        }
    }
}
