/*
 * Polls the remote service for commands and runs them one at a time, oldest first, reporting each
 * outcome back through the client. A command ending in Success or Failed is reported and disposed
 * at once. A Delayed command is reported as Delayed and kept in delayedCommands. A second worker,
 * created when the first delayed command arrives and stopped when the list empties, sends the
 * final result and disposes each command once its Result turns to Success or Failed. Any exception
 * while processing is logged and reported as Failed with its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public class RemoteCommandManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandManager));

        private const int CHECK_DELAYED_COMMANDS_INTERVAL = 30*1000;
        private const int GET_COMMANDS_INTERVAL = 60 * 1000;

        private readonly RemoteCommandClient client;
        private readonly PeriodicWorker getCommandsWorker;
        /// <summary>
        /// Not readonly, because it is swapped with Interlocked. Null means no checking worker is
        /// installed.
        /// </summary>
        private PeriodicWorker checkDelayedCommandsWorker;

        /// <summary>
        /// Guards delayedCommands, which the polling worker and the checking worker both touch.
        /// </summary>
        private readonly object delayedCommandsSync = new object();
        private readonly List<BaseRemoteCommand> delayedCommands = new List<BaseRemoteCommand>();

        public RemoteCommandManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new RemoteCommandClient(serviceAddressProvider);
            getCommandsWorker = new PeriodicWorker(CommandBackgroundProcess, GET_COMMANDS_INTERVAL, false, true);
        }

        private void CommandBackgroundProcess()
        {
            RemoteCommandsResponse commandsResponse = client.GetCommands();
            if (commandsResponse?.Commands?.Count > 0)
            {
                // Sorting by creation time runs older commands first, whatever order the service
                // returned them in.
                foreach (RemoteCommandResponse commandResponse in commandsResponse.Commands.OrderBy(c => c.CreatedUtcDateTime))
                {
                    ProcessComand(commandResponse);
                }
            }
        }

        private void ProcessComand(RemoteCommandResponse commandResponse)
        {
            _logger.Info($"Command '{commandResponse.CommandId}' with type '{commandResponse.Type}'", nameof(ProcessComand));

            BaseRemoteCommand remoteCommand = null;
            try
            {
                remoteCommand = RemoteCommandCreator.CreateCommand(commandResponse);
                if (remoteCommand == null)
                {
                    // An unknown type goes through the catch below, so it is still reported to the
                    // service as Failed.
                    throw new NotSupportedException("Command type not supported");
                }

                string description;
                if (!remoteCommand.CanBeExecute(out description))
                {
                    _logger.Info($"Command '{commandResponse.CommandId}' with type {commandResponse.Type} can not be execute ({description})", nameof(ProcessComand));
                    // A rejected command is answered with the reason from CanBeExecute and
                    // disposed without running.
                    SendCommandResult(remoteCommand.Id, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, description));
                    remoteCommand.Dispose();
                    return;
                }

                remoteCommand.ExecuteAndSetResult();
                if (remoteCommand.Result == null)
                {
                    // Thrown into the catch below, so a missing result is reported as Failed with
                    // this message.
                    throw new ArgumentNullException("Command result is null");
                }

                switch (remoteCommand.Result.Result)
                {
                    case RemoteCommandResult.Success:
                    case RemoteCommandResult.Failed:
                        {
                            FinishCommand(remoteCommand);
                            break;
                        }
                    case RemoteCommandResult.Delayed:
                        {
                            // The Delayed status is sent now. The final result is sent later by
                            // CheckDelayedCommands, once the command's own Result changes.
                            SendCommandResult(remoteCommand.Id, remoteCommand.Result);
                            AddDelayedCommand(remoteCommand);
                            break;
                        }
                    default:
                        {
                            throw new NotSupportedException($"Command result '{remoteCommand.Result.Result}' is not supported");
                        }
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Error on process command '{commandResponse.CommandId}' with type {commandResponse.Type}", exception, nameof(ProcessComand));
                remoteCommand?.Dispose();
                // An exception from this send is not caught here and ends the current pass over
                // the polled commands.
                SendCommandResult(commandResponse.CommandId, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, exception.Message ?? ""));
                return;
            }
        }

        /// <summary>
        /// Sends the command's current Result, then disposes it, so the result must be read before
        /// disposal.
        /// </summary>
        private void FinishCommand(BaseRemoteCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            SendCommandResult(command.Id, command.Result);

            command.Dispose();
        }

        private void SendCommandResult(Guid id, RemoteCommandExecuteResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            client.SendCommandResult(id, new AddRemoteCommandResultRequest(result));
        }

        private void AddDelayedCommand(BaseRemoteCommand command)
        {
            lock (delayedCommandsSync)
            {
                // A second command with the same Id is not added but disposed. The one already
                // waiting keeps its place.
                if (delayedCommands.Any(c => c.Id == command.Id))
                {
                    _logger.Info($"Command with Id '{command.Id}' already delayed", nameof(AddDelayedCommand));
                    command.Dispose();
                    return;
                }

                delayedCommands.Add(command);
            }

            // Called after the lock is released. If a worker is already installed, this only adds
            // the command to its list.
            RestartDelayedCommandWorker();
        }

        private void RestartDelayedCommandWorker()
        {
            // A worker is installed and started only when the field is null, so a worker that is
            // already running keeps running and no other is started.
            PeriodicWorker worker = new PeriodicWorker(CheckDelayedCommands, CHECK_DELAYED_COMMANDS_INTERVAL, true, false);
            if (Interlocked.CompareExchange(ref checkDelayedCommandsWorker, worker, null) == null)
            {
                worker.StartPeriodicWork();
            }
        }

        private void StopDelayedCommandWorker()
        {
            // Takes the current worker out of the field and disposes it, so a later
            // AddDelayedCommand installs a new one.
            Interlocked.CompareExchange(ref checkDelayedCommandsWorker, null, checkDelayedCommandsWorker)?.Dispose();
        }

        private void CheckDelayedCommands()
        {
            bool isClearDelayed = false;
            List<BaseRemoteCommand> closedCommands = new List<BaseRemoteCommand>();
            lock (delayedCommandsSync)
            {
                // A command stays in the list while its Result is null or Delayed.
                closedCommands = delayedCommands.Where(c => c.Result?.Result == RemoteCommandResult.Success || c.Result?.Result == RemoteCommandResult.Failed).ToList();

                foreach (var command in closedCommands)
                {
                    isClearDelayed |= delayedCommands.Remove(command);
                }

                if (isClearDelayed)
                {
                    _logger.Info($"Delayed command with Ids {string.Join(", ",closedCommands.Select(s=> s.Id))} was removed", nameof(CheckDelayedCommands));

                    if (delayedCommands.Count == 0)
                    {
                        // Stopped under the same lock that AddDelayedCommand uses to add. A
                        // command added after this point therefore sees a null field and starts a
                        // new worker.
                        StopDelayedCommandWorker();
                    }
                }
            }

            // Results are sent outside the lock, so network calls do not block AddDelayedCommand
            // on the other thread.
            if (closedCommands.Count > 0)
            {
                foreach (var command in closedCommands)
                {
                    FinishCommand(command);
                }
            }
        }

        public void Dispose()
        {
            // Polling stops before the delayed commands are disposed, and a poll in progress ends
            // before the client it uses is disposed. Commands still waiting are disposed without
            // their final result being sent.
            getCommandsWorker?.Dispose();
            SpinWait.SpinUntil(() => getCommandsWorker?.IsRunning != true);
            client?.Dispose();

            StopDelayedCommandWorker();
            // The list is not cleared, so the disposed commands stay in it.
            lock (delayedCommandsSync)
            {
                foreach (BaseRemoteCommand delayedCommand in delayedCommands)
                {
                    delayedCommand.Dispose();
                }
            }
        }
    }
}
