/*
 * Sends the plugin log files for a given day to a sender chosen by the "target" parameter, the
 * same way GetLogCommand does. CanBeExecute checks the date and the optional mask. Execute parses
 * the parameters again, fills GetLogFilesFromPluginRequestData, blocks on
 * LogSenderProvider.SendLogFilesToSender and turns the sender's result into Success or Failed with
 * its Data as the description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
    public class GetStoplistCommand : BaseRemoteCommand
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetStoplistCommand));

        private const string DATE_PARAMETER_NAME = "date";
        private const string LOG_TYPES_PARAMETER_NAME = "logTypes";
        private const string LOG_NAMES_PARAMETER_NAME = "logNames";
        private const string TARGET_PARAMETER_NAME = "target";
        private const string TELEGRAM_OPTIONS_PARAMETER_NAME = "telegramOptions";
        private const string SERVICE_OPTIONS_PARAMETER_NAME = "serviceOptions";

        private readonly string crmId;

        public GetStoplistCommand(RemoteCommandResponse response)
            : base(response)
        {
            // Taken once when the command is built. It is null if GetHostRestaurant returns null.
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        }

        public override bool CanBeExecute(out string description)
        {
            description = null;
            // Only a null dictionary is caught here. An empty one falls through to the date lookup
            // below and is rejected there as "Parameter 'date' is not defined".
            if (Command.Parameters == null)
            {
                description = "Parameters are not defined";
                return false;
            }
            string dateParameter;
            if (!Command.Parameters.TryGetValue(DATE_PARAMETER_NAME, out dateParameter))
            {
                description = "Parameter 'date' is not defined";
                return false;
            }

            DateTime day;
            // Accepts only the exact yyyy-MM-dd layout, parsed with the current culture because
            // the provider is null.
            if (!DateTime.TryParseExact(dateParameter, "yyyy-MM-dd", null, DateTimeStyles.None, out day))
            {
                description = "Parameter 'date' is invalid. Format string to 'yyyy-MM-dd'";
                return false;
            }

            LogRequestTypes logTypes;
            string logTypeString;
            // When the key exists, its value must parse, and an empty value counts as invalid.
            // When the key is absent, the check is skipped.
            if (Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out logTypeString)
                && !TryGetLogTypes(logTypeString, out logTypes))
            {
                description = "Parameter 'logTypes' is invalid";
                return false;
            }

            return true;
        }

        protected override RemoteCommandExecuteResult Execute()
        {

            _logger.InfoCallerOnly(nameof(Execute));
            // Safe to call only after CanBeExecute has succeeded, because ParseExact throws where
            // TryParseExact returned false.
            DateTime day = DateTime.ParseExact(Command.Parameters[DATE_PARAMETER_NAME], "yyyy-MM-dd", null);

            LogRequestTypes logTypes;
            string logTypeString;
            // An absent or unreadable mask becomes None rather than failing the command.
            logTypes = Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out logTypeString) && TryGetLogTypes(logTypeString, out logTypes)
                ? logTypes
                : LogRequestTypes.None;

            string logNamesParameters;
            // An absent or empty value leaves logNames null. Text that is not a JSON string array
            // throws from DeserializeObject.
            List<string> logNames = Command.Parameters.TryGetValue(LOG_NAMES_PARAMETER_NAME, out logNamesParameters) && !string.IsNullOrEmpty(logNamesParameters)
                ? JsonConvert.DeserializeObject<List<string>>(logNamesParameters)
                : null;

            string target;
            // With no target given, "service" is used. Comparison is case-insensitive because the
            // value is lowercased first.
            target = Command.Parameters.TryGetValue(TARGET_PARAMETER_NAME, out target) && !string.IsNullOrEmpty(target) ? target.ToLower() : "service";

            GetLogFileFromPluginServiceOptions serviceOptions = null;
            GetLogFileFromPluginTelegramOptions telegramOptions = null;
            // Each of the two known targets requires its own JSON option block. Without it the
            // command ends as Failed before anything is sent.
            if (target == "service")
            {
                string serviceOptionsParameter;
                if (!Command.Parameters.TryGetValue(SERVICE_OPTIONS_PARAMETER_NAME, out serviceOptionsParameter) || string.IsNullOrEmpty(serviceOptionsParameter))
                {
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, "Parameter 'serviceOptions' not defined");
                }

                serviceOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginServiceOptions>(serviceOptionsParameter);
            }

            if (target == "telegram")
            {
                string telegramOptionsParameter;
                if (!Command.Parameters.TryGetValue(TELEGRAM_OPTIONS_PARAMETER_NAME, out telegramOptionsParameter) || string.IsNullOrEmpty(telegramOptionsParameter))
                {
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, "Parameter 'telegramOptions' not defined");
                }

                telegramOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginTelegramOptions>(telegramOptionsParameter);
            }

            var dataForSend = new GetLogFilesFromPluginRequestData(day, logTypes, logNames, serviceOptions, telegramOptions);

            // Waits synchronously on the send task, so Execute does not return until the sender
            // has finished or thrown.
            LogSendResult logSendResult = LogSenderProvider.SendLogFilesToSender(dataForSend, crmId, null, target).GetAwaiter().GetResult();

            return new RemoteCommandExecuteResult(logSendResult.Success ? RemoteCommandResult.Success : RemoteCommandResult.Failed, logSendResult.Data);
        }

        /// <summary>
        /// Plain decimal numbers and enum member names are passed straight to Enum.TryParse. Null
        /// or empty text returns false with None.
        /// </summary>
        private bool TryGetLogTypes(string logTypeString, out LogRequestTypes logTypes)
        {
            logTypes = LogRequestTypes.None;
            if (string.IsNullOrEmpty(logTypeString))
            {
                return false;
            }

            // A value with the "0x" prefix is read in base 16. For example, "0x05" becomes "5" and
            // "0x0A" becomes "10". An all-zero value becomes empty and fails to parse.
            bool isHex = logTypeString.StartsWith("0x");
            logTypeString = logTypeString.Replace("0x", "");
            logTypeString = logTypeString.TrimStart('0');
            int hexMask;
            if (isHex && int.TryParse(logTypeString, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hexMask))
            {
                // Rewrites the hex value as decimal text, the form in which Enum.TryParse reads
                // it.
                logTypeString = hexMask.ToString(CultureInfo.InvariantCulture);
            }

            return Enum.TryParse(logTypeString, out logTypes);
        }
    }
}
