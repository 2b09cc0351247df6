/*
 * Immutable outcome of running a command: a RemoteCommandResult plus optional text. Success and
 * Failed are shorthands. Other results, such as the Delayed value the manager treats as still
 * pending, are built through the public constructor.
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
