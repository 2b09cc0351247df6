/*
 * Turns a command response into a command object by mapping its Type text to a class name under
 * the executing assembly's name plus RemoteCommands.Commands and creating it by reflection.
 */
using System;
using System.Reflection;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands
{
    public static class RemoteCommandCreator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandCreator));

        private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Создает экземпляр команды.
        /// </summary>
        public static BaseRemoteCommand CreateCommand(RemoteCommandResponse response)
        {
            try
            {
                var typeName = GetCommandTypeName(response.Type);
                var typePath = AssemblyName + ".RemoteCommands.Commands." + typeName;
                // Null comes back when no such type is found or when it is not a
                // BaseRemoteCommand; the class needs a public constructor taking the response.
                var type = Type.GetType(typePath);
                return type == null ? null : Activator.CreateInstance(type, response) as BaseRemoteCommand;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on create command with type '{response.Type}'", ex, nameof(CreateCommand));
                // Any failure, including a blank Type, is logged and then rethrown.
                throw;
            }
        }

        private static string GetCommandTypeName(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                throw new ArgumentNullException("Type of command is not defined");

            // Example: "open_table" becomes "opentableCommand"; the type lookup is case-sensitive,
            // so the class name must match exactly.
            return type.Replace("_", "") + "Command";
        }
    }
}
