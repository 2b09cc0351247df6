/*
 * Maps a command's type string to a class by naming convention and builds it by reflection,
 * passing the response to its constructor. An unknown type yields null rather than an exception,
 * and other failures are logged and rethrown.
 */
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using System;
using System.Reflection;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public static class RemoteCommandCreator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandCreator));
        private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        public static BaseRemoteCommand CreateCommand(RemoteCommandResponse response)
        {
            try
            {
                var commandTypeName = GetCommandTypeName(response.Type);
                // Type.GetType with no assembly name searches only the calling assembly and the
                // core library, so command classes must sit in the namespace formed from the
                // assembly name plus RemoteCommands.Commands.
                var commandType = Type.GetType($"{AssemblyName}.RemoteCommands.Commands.{commandTypeName}");
                return commandType == null ? null : Activator.CreateInstance(commandType, response) as BaseRemoteCommand;
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on create command with type '{response.Type}'", ex);
                throw;
            }
        }

        private static string GetCommandTypeName(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentNullException("Type of command is not defined");
            }

            // Underscores are dropped and the suffix is added, so Close_Shift becomes
            // CloseShiftCommand. The lookup is case-sensitive.
            return type.Replace("_", "") + "Command";
        }
    }
}
