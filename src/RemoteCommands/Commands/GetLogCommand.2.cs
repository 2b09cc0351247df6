/*
 * Handles a remote command that asks the plugin to send one day's log files to a target.
 * CanBeExecute checks the parameter dictionary first: it requires a 'date' in yyyy-MM-dd form, and
 * 'logTypes' must parse if it is present. Execute then reads the date, log types, module names,
 * target and that target's options, and builds one request data object. It hands that object to
 * LogSenderProvider, blocks until the send finishes, and maps the sender's success flag and data
 * to the command result.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.LogSender;
using Resto.Front.Api.ZenbeNo.LogSender.Enums;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Commands
{
    /// <summary>
    /// Команда на получение файлов лога
    /// </summary>
    internal class GetLogCommand : BaseRemoteCommand
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetLogCommand));

        /// <summary>
        /// Имя параметра с датой
        /// </summary>
        private const string DATE_PARAMETER_NAME = "date";

        /// <summary>
        /// Имя параметра с типами лога
        /// </summary>
        private const string LOG_TYPES_PARAMETER_NAME = "logTypes";

        /// <summary>
        /// Имя параметра с названиями модулей
        /// </summary>
        private const string LOG_NAMES_PARAMETER_NAME = "logNames";

        /// <summary>
        /// Имя параметра с целью отправки
        /// </summary>
        private const string TARGET_PARAMETER_NAME = "target";

        /// <summary>
        /// Имя параметра с параметрами отправки
        /// </summary>
        private const string TELEGRAM_OPTIONS_PARAMETER_NAME = "telegramOptions";

        /// <summary>
        /// Имя параметра с опциями отправки
        /// </summary>
        private const string SERVICE_OPTIONS_PARAMETER_NAME = "serviceOptions";

        /// <summary>
        /// CrmId
        /// </summary>
        private readonly string crmId;

        public GetLogCommand(RemoteCommandResponse response) : base(response)
        {
            // CrmId is read once, at construction. If the host restaurant is null, crmId stays
            // null and is still passed to the sender.
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        }

        /// <summary>
        /// Можно ли выполнить команду?
        /// </summary>
        /// <param name="description">Описание ошибки почему команда не может быть выполнена</param>
        /// <returns>Можно выполнить команду?</returns>
        public override bool CanBeExecute(out string description)
        {
            description = default;

            // A null or empty dictionary fails here, so the lookups below can assume the
            // dictionary exists.
            if (Command.Parameters.IsNullOrEmpty())
            {
                description = $"Parameters are not defined";
                return false;
            }

            if (!Command.Parameters.TryGetValue(DATE_PARAMETER_NAME, out string dateParam))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is not defined";
                return false;
            }

            // The parsed value is thrown away. Execute parses the same string again with
            // ParseExact and would throw if this check had not passed. A default (null) provider
            // means the current culture is used.
            if (!DateTime.TryParseExact(dateParam, "yyyy-MM-dd", default, DateTimeStyles.None, out _))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is invalid. Format string to 'yyyy-MM-dd'";
                return false;
            }

            // A missing 'logTypes' is accepted. Only a value that is present but cannot be parsed
            // rejects the command.
            if (Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out string logTypesParam)
                && !TryGetLogTypes(logTypesParam, out _))
            {
                description = $"Parameter '{LOG_TYPES_PARAMETER_NAME}' is invalid";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Выполнить команду
        /// </summary>
        /// <returns>Результат выполнения команды на сервере</returns>
        protected override RemoteCommandExecuteResult Execute()
        {
            _logger.SignedInfoCallerOnly(nameof(Execute));

            var date = DateTime.ParseExact(Command.Parameters[DATE_PARAMETER_NAME], "yyyy-MM-dd", default);

            // A missing or unparsable log type falls back to LogRequestTypes.None instead of
            // failing the command.
            var logTypes = Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out string logType) && TryGetLogTypes(logType, out LogRequestTypes resultType)
                ? resultType : LogRequestTypes.None;

            // 'logNames' is expected as a JSON array of strings, for example ["A","B"]. When it is
            // absent or empty, the list stays null.
            var logNames = Command.Parameters.TryGetValue(LOG_NAMES_PARAMETER_NAME, out string names) && !string.IsNullOrEmpty(names)
                ? JsonConvert.DeserializeObject<List<string>>(names)
                : null;

            // The target is lowercased, so 'Telegram' matches 'telegram', and it defaults to
            // 'service' when no value is given. Any other value skips both option checks below and
            // is sent with both options null.
            var target = Command.Parameters.TryGetValue(TARGET_PARAMETER_NAME, out string t) && !string.IsNullOrEmpty(t)
                ? t.ToLower()
                : "service";

            GetLogFileFromPluginServiceOptions serviceOptions = default;
            // Only the options object for the chosen target is required and deserialized. The
            // other one stays null.
            if (target == "service")
            {
                if (!Command.Parameters.TryGetValue(SERVICE_OPTIONS_PARAMETER_NAME, out string options) || string.IsNullOrEmpty(options))
                {
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, $"Parameter '{SERVICE_OPTIONS_PARAMETER_NAME}' not defined");
                }
                serviceOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginServiceOptions>(options);
            }

            GetLogFileFromPluginTelegramOptions telegramOptions = default;
            if (target == "telegram")
            {
                if (!Command.Parameters.TryGetValue(TELEGRAM_OPTIONS_PARAMETER_NAME, out string options) || string.IsNullOrEmpty(options))
                {
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, $"Parameter '{TELEGRAM_OPTIONS_PARAMETER_NAME}' not defined");
                }
                telegramOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginTelegramOptions>(options);
            }

            var logFileData = new GetLogFilesFromPluginRequestData(date, logTypes, logNames, serviceOptions, telegramOptions);
            // The asynchronous send is waited on synchronously, so Execute returns only after the
            // sender finishes. senderId is passed as null.
            var result = LogSenderProvider
                .SendLogFilesToSender(logFileData, crmId, senderId: null, target)
                .GetAwaiter().GetResult();

            // The sender's Data becomes the command's result text whether the send succeeded or
            // failed.
            return new RemoteCommandExecuteResult(result.Success ? RemoteCommandResult.Succeeded : RemoteCommandResult.Failed, result.Data);
        }

        /// <summary>
        /// Accepts hex input such as "0x0003": the "0x" prefix and leading zeros are stripped,
        /// leaving "3", and the digits are read in base 16 ("0x0A" gives 10); other input is read
        /// by Enum.TryParse as a number or flag names.
        /// </summary>
        private bool TryGetLogTypes(string logTypeString, out LogRequestTypes logTypes)
        {
            logTypes = LogRequestTypes.None;

            if (string.IsNullOrEmpty(logTypeString))
            {
                return false;
            }

            // isHex is checked before the prefix is removed. Replace drops every '0x' in the
            // string, and the leading-zero trim also applies to decimal input, so '007' becomes
            // '7'.
            var isHex = logTypeString.StartsWith("0x");
            logTypeString = logTypeString.Replace("0x", "");
            logTypeString = logTypeString.TrimStart(new[] { '0' });
            // The hex digits are converted to a decimal string because Enum.TryParse reads numbers
            // as decimal. For example, '0x0A' would otherwise reach it as 'A'.
            if (isHex && int.TryParse(logTypeString, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int hexMask))
            {
                logTypeString = hexMask.ToString(CultureInfo.InvariantCulture);
            }

            // Enum.TryParse also accepts a number that matches no defined member, and it combines
            // comma-separated member names into one value.
            return Enum.TryParse(logTypeString, out logTypes);
        }
    }
}
