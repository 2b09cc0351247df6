/*
 * Polls the server for remote commands on one worker, builds each through RemoteCommandCreator and
 * reports its outcome with RemoteCommandClient. A command that returns Delayed is reported as such
 * and kept in delayedCommands. A second worker is created when the first command is delayed and
 * stopped when the list empties; it periodically reports and disposes commands whose Result has
 * become Success or Failed. Both workers share the list, which is guarded by delayedCommandsSync.
 * Dispose stops polling first, then the delayed worker, then disposes any commands left.
 */
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using Resto.Front.Api.ZenbeNo.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public class RemoteCommandManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandManager));
        /// <summary>
        /// Intervals are in milliseconds: delayed commands are checked every 30 s and the server is
        /// polled every 60 s.
        /// </summary>
        private const int CHECK_DELAYED_COMMANDS_INTERVAL = 30 * 1000;
        private const int GET_COMMANDS_INTERVAL = 60 * 1000;

        private readonly RemoteCommandClient client;
        private readonly PeriodicWorker getCommandsWorker;
        /// <summary>
        /// Not readonly because it is installed when a command is first delayed and cleared when
        /// none remain; both changes go through Interlocked.
        /// </summary>
        private PeriodicWorker checkDelayedCommandsWorker;

        private readonly object delayedCommandsSync = new object();
        /// <summary>
        /// The polling path adds to this list and the delayed-check worker removes from it, so
        /// every access takes delayedCommandsSync.
        /// </summary>
        private readonly List<BaseRemoteCommand> delayedCommands = new List<BaseRemoteCommand>();

        public RemoteCommandManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new RemoteCommandClient(serviceAddressProvider);
            getCommandsWorker = new PeriodicWorker(CommandBackgroundProcess, GET_COMMANDS_INTERVAL, false, true);
        }

        private void CommandBackgroundProcess()
        {
            var commands = client.GetCommands();
            if (commands?.Commands?.Count > 0)
            {
                // Commands run oldest first by creation time, each processed to completion before
                // the next starts.
                foreach (var command in commands.Commands.OrderBy(c => c.CreatedUtcDateTime))
                {
                    ProcessComand(command);
                }
            }
        }

        /// <summary>
        /// Each path ends in a report to the server. An unknown type, a refusal from CanBeExecute
        /// or any exception gives Failed; Success or Failed are reported at once; Delayed is
        /// reported now, and the final result is reported later by CheckDelayedCommands.
        /// </summary>
        private void ProcessComand(RemoteCommandResponse commandResponse)
        {
            _logger.SignedInfo($"Command '{commandResponse.CommandId}' with type '{commandResponse.Type}'");
            BaseRemoteCommand command = null;
            try
            {
                command = RemoteCommandCreator.CreateCommand(commandResponse);
                if (command == null)
                {
                    // Thrown here so the catch below reports the unsupported type as Failed with
                    // this message.
                    throw new NotSupportedException("Command type not supported");
                }

                if (!command.CanBeExecute(out var description))
                {
                    _logger.SignedInfo($"Command '{commandResponse.CommandId}' with type {commandResponse.Type} can not be execute ({description})");
                    SendCommandResult(command.Id, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, description));
                    // Disposed after reporting because a command refused here is not kept.
                    command.Dispose();
                    return;
                }

                command.ExecuteAndSetResult();
                if (command.Result == null)
                {
                    throw new ArgumentNullException("Command result is null");
                }

                switch (command.Result.Result)
                {
                    case RemoteCommandResult.Success:
                    case RemoteCommandResult.Failed:
                        FinishCommand(command);
                        break;

                    // The Delayed state is reported at once and the command is kept; FinishCommand
                    // reports it again once CheckDelayedCommands sees Success or Failed in its
                    // Result.
                    case RemoteCommandResult.Delayed:
                        SendCommandResult(command.Id, command.Result);
                        AddDelayedCommand(command);
                        break;
                    default:
                        throw new NotSupportedException($"Command result '{command.Result.Result}' is not supported");
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on process command '{commandResponse.CommandId}' with type {commandResponse.Type}", ex);
                command?.Dispose();
                // Reports under the id from the response because command is still null when
                // creation failed.
                SendCommandResult(commandResponse.CommandId, new RemoteCommandExecuteResult(RemoteCommandResult.Failed, ex.Message ?? ""));
            }
        }

        private void FinishCommand(BaseRemoteCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // The result is sent before Dispose, while the command is still alive.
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
                // A command id already waiting is not added twice: the repeated one is disposed
                // instead of tracked.
                if (delayedCommands.Any(c => c.Id == command.Id))
                {
                    _logger.SignedInfo($"Command with Id '{command.Id}' already delayed");
                    command.Dispose();
                    return;
                }

                delayedCommands.Add(command);
            }

            // Called for every newly delayed command, which is what starts the periodic check
            // after the list was empty.
            RestartDelayedCommandWorker();
        }

        /// <summary>
        /// Installs and starts a worker only when none exists; an existing worker is kept.
        /// </summary>
        private void RestartDelayedCommandWorker()
        {
            // A new worker is built on each call but is only started if it is the one installed in
            // the field; otherwise it stays unused.
            var worker = new PeriodicWorker(CheckDelayedCommands, CHECK_DELAYED_COMMANDS_INTERVAL, true, false);
            if (Interlocked.CompareExchange(ref checkDelayedCommandsWorker, worker, null) == null)
                worker.StartPeriodicWork();
        }

        private void StopDelayedCommandWorker()
        {
            // Swaps the current worker out of the field and disposes it; when the field is already
            // null nothing happens.
            Interlocked.CompareExchange(ref checkDelayedCommandsWorker, null, checkDelayedCommandsWorker)?.Dispose();
        }

        private void CheckDelayedCommands()
        {
            bool removedAny = false;
            List<BaseRemoteCommand> removed = new List<BaseRemoteCommand>();
            lock (delayedCommandsSync)
            {
                // Only commands whose Result has become Success or Failed leave the list. Result
                // changes only through ExecuteAndSetResult, so a command still Delayed stays until
                // that runs again.
                removed = delayedCommands
                    .Where(c => c.Result?.Result == RemoteCommandResult.Success || c.Result?.Result == RemoteCommandResult.Failed)
                    .ToList(); // Cast to list to execute linq

                foreach (var command in removed)
                {
                    removedAny |= delayedCommands.Remove(command);
                }

                if (removedAny)
                {
                    _logger.SignedInfo($"Delayed command with Ids {string.Join(", ", removed.Select(s => s.Id))} was removed");
                    // The worker stops once the list is empty, and RestartDelayedCommandWorker
                    // installs a fresh one when the next command is delayed.
                    if (delayedCommands.Count == 0)
                    {
                        StopDelayedCommandWorker();
                    }
                }
            }

            // Reporting happens outside the lock, so these network calls do not block
            // AddDelayedCommand on the polling thread.
            if (removed.Count > 0)
            {
                foreach (var command in removed)
                {
                    FinishCommand(command);
                }
            }
        }

        /// <summary>
        /// Stops polling and the delayed worker before disposing commands still waiting, which are
        /// not reported; a poll in progress ends before the client it uses is disposed.
        /// </summary>
        public void Dispose()
        {
            getCommandsWorker?.Dispose();
            SpinWait.SpinUntil(() => getCommandsWorker?.IsRunning != true);
            client?.Dispose();
            StopDelayedCommandWorker();
            lock (delayedCommandsSync)
            {
                foreach (var command in delayedCommands)
                {
                    command.Dispose();
                }
            }
        }
    }
}
