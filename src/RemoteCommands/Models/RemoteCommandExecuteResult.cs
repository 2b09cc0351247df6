/*
 * The outcome of running a command: a status and an optional description. Both values can be set
 * only through the constructor or through the Success and Failed factories.
 */
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Models
{
    public class RemoteCommandExecuteResult
    {
        public RemoteCommandExecuteResult(RemoteCommandResult result, string description)
        {
            Result = result;
            Description = description;
        }

        /// <summary>
        /// The description defaults to null for a success. Failed has no default, so callers must
        /// always pass one, even if it is null.
        /// </summary>
        public static RemoteCommandExecuteResult Success(string description = null)
        {
            return new RemoteCommandExecuteResult(RemoteCommandResult.Success, description);
        }

        public static RemoteCommandExecuteResult Failed(string description)
        {
            return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, description);
        }

        public RemoteCommandResult Result { get; private set; }

        public string Description { get; private set; }
    }
}
