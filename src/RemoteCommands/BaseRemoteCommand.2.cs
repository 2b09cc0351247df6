/*
 * Base class for a command sent by the server. The constructor keeps the response, and the
 * response's CommandId becomes the command's Id. Subclasses implement Execute. Callers check
 * CanBeExecute and then run ExecuteAndSetResult, which stores the outcome in Result. By default a
 * command may always run and Dispose does nothing.
 */
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using System;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public abstract class BaseRemoteCommand : IDisposable
    {
        protected BaseRemoteCommand(RemoteCommandResponse response)
        {
            Command = response;
        }

        public RemoteCommandResponse Command { get; private set; }

        public Guid Id => Command.CommandId;

        public RemoteCommandExecuteResult Result { get; private set; }

        protected abstract RemoteCommandExecuteResult Execute();

        /// <summary>
        /// Result stays null until this runs, and its private setter means only this method changes
        /// it later.
        /// </summary>
        public RemoteCommandExecuteResult ExecuteAndSetResult()
        {
            var result = Execute();
            Result = result;
            return result;
        }

        public virtual bool CanBeExecute(out string description)
        {
            description = null;
            return true;
        }

        public virtual void Dispose()
        {
            return;
        }
    }
}
