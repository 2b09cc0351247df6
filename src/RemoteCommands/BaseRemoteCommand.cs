/*
 * Base for commands built from a server command response whose CommandId is the command's Id;
 * ExecuteAndSetResult runs the subclass's Execute and keeps the outcome in Result, which stays
 * null until then.
 */
using System;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public abstract class BaseRemoteCommand: IDisposable
    {
        protected BaseRemoteCommand(RemoteCommandResponse response)
        {
            Command = response;
        }

        public RemoteCommandResponse Command { get; private set; }

        public Guid Id => Command.CommandId;

        public RemoteCommandExecuteResult Result { get; private set; }

        public RemoteCommandExecuteResult ExecuteAndSetResult()
        {
            var result = Execute();
            Result = result;
            return result;
        }
        
        protected abstract RemoteCommandExecuteResult Execute();

        /// <summary>
        /// By default every command may run and no reason is given; subclasses override to refuse
        /// and fill description.
        /// </summary>
        public virtual bool CanBeExecute(out string description)
        {
            description = null;
            return true;
        }

        public virtual void Dispose()
        {
        }
    }
}
