/*
 * Keeps a chosen set of Settings.Default properties equal across the terminals of a group through
 * the platform's external operations. The main terminal applies any init values, pushes them to
 * the other terminals and registers GetSettings to serve its current values. Any other terminal
 * applies its init values locally, registers SetSettings to accept pushes and then pulls from the
 * main terminal. Incoming values arrive as JSON dictionaries, are written to properties by
 * reflection and are saved once if anything changed. Subclasses add IDisposable handles to
 * Subscriptions, which Dispose releases in reverse order.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public abstract class TerminalSettingsSyncer : IDisposable
    {
        private const string sendSettingsOperationName = "SetSettings";
        private const string getSettingsOperationName = "GetSettings";
        private static readonly PluginLogger _logger = new PluginLogger($"{nameof(TerminalSettingsSyncer)}");

        /// <summary>
        /// Every public property name of the settings type; CheckSettingsNames rejects any name not
        /// in this list.
        /// </summary>
        private readonly List<string> settingsPropertiesNames;

        private readonly Type settingsType = Settings.Default.GetType();

        /// <summary>
        /// Names served by GetSettings, taken from the params array or an empty list when it is
        /// null.
        /// </summary>
        private readonly List<string> syncSettingsNames = new List<string>();

        protected readonly Stack<IDisposable> Subscriptions = new Stack<IDisposable>();

        protected readonly int ModuleId;

        protected readonly string ServiceName;

        protected readonly string OrganizationId;

        protected readonly string CrmId;

        protected readonly string TerminalId;

        protected readonly bool IsMainTerminal;

        public TerminalSettingsSyncer(int moduleId, string serviceName, params string[] syncSettingsNames)
        {
            ModuleId = moduleId;
            ServiceName = serviceName;

            this.syncSettingsNames = syncSettingsNames?.ToList() ?? new List<string>();

            settingsPropertiesNames = settingsType.GetProperties().Select(x => x.Name).ToList();
            // OrganizationId and CrmId are null when GetHostRestaurant returns null.
            OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        }

        public virtual void Init(Dictionary<string, object> initSettings = null)
        {
            if (initSettings?.Count > 0)
            {
                _logger.SignedInfo("Init with settings");
            }

            // One unknown name in either list stops Init before anything is applied or registered,
            // which leaves this terminal out of syncing.
            var incorrectSyncSettingsNames = CheckSettingsNames(syncSettingsNames);
            if (!string.IsNullOrEmpty(incorrectSyncSettingsNames))
            {
                _logger.SignedError($"Invalid sync settings names: {incorrectSyncSettingsNames}");
                return;
            }

            // Init keys are checked against all settings properties, not against
            // syncSettingsNames, so a key outside the synced set is accepted.
            var incorrectInitSettingsNames = CheckSettingsNames(initSettings?.Keys.ToList());
            if (!string.IsNullOrEmpty(incorrectInitSettingsNames))
            {
                _logger.SignedError($"Invalid init settings names: {incorrectInitSettingsNames}");
                return;
            }

            // The main terminal registers GetSettings and returns here, so it never pulls settings
            // itself.
            if (IsMainTerminal)
            {
                if (initSettings != null && initSettings.Count() > 0)
                {
                    ApplySettings(initSettings);
                    // Pushes only the init values, not all synced settings, and only when there
                    // are any.
                    SendSettingsToSecondaryTerminals(initSettings);
                }

                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, getSettingsOperationName,
                    (ctx) => GetSettings());

                return;
            }

            // Local init values are applied first; values pulled afterwards from the main terminal
            // overwrite the same keys.
            if (initSettings?.Count > 0)
            {
                ApplySettings(initSettings);
            }

            // The handler's input is the JSON sent by SendSettingsToSecondaryTerminals, and it
            // always answers with an empty string.
            PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, sendSettingsOperationName,
                ctx => ApplySettingsFromMainTerminal(ctx.Item1));

            GetAndApplySettingsFromMainTerminal();
        }

        public virtual void Dispose()
        {
            // The stack is emptied as it is disposed, so a second Dispose call finds nothing to
            // release.
            while (Subscriptions.Count > 0)
            {
                Subscriptions.Pop().Dispose();
            }
        }

        protected void SendSettingsToSecondaryTerminals(Dictionary<string, object> settings)
        {
            _logger.SignedInfo($"Sync Settings: {JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
            // These are the ids of every group's main terminal. They are skipped below, so only
            // non-main terminals of the host group receive the push.
            var groups = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal?.Id)
                .Where(g => g != null).ToList();

            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
            {
                // A failing call is logged and the loop moves on, so one unreachable terminal does
                // not stop the rest.
                try
                {
                    if (groups.Contains(terminal.Id))
                    {
                        continue;
                    }

                    var settingsJson = JsonConvert.SerializeObject(settings);
                    _logger.SignedInfo($"Sending settings to {terminal.Name}: {settingsJson}");

                    PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName,
                        sendSettingsOperationName, settingsJson, terminal);
                }
                catch (Exception e)
                {
                    _logger.SignedError($"Error", e);
                }
            }
        }

        /// <summary>
        /// Each entry is applied on its own: an unknown key or a failed conversion is logged as a
        /// warning and skipped while the rest still apply. Save runs once at the end, and only if
        /// at least one property was set. A null dictionary is logged and rejected with
        /// ArgumentNullException.
        /// </summary>
        protected void ApplySettings(IReadOnlyDictionary<string, object> settings)
        {
            if (settings == null)
            {
                _logger.SignedError($"Set settings failed. Settings are empty");
                throw new ArgumentNullException(nameof(settings));
            }

            bool hasChanges = false;

            foreach (var s in settings)
            {
                _logger.SignedInfo($"Set setting {s.Key}: {s.Value}");
                var propInfo = settingsType.GetProperty(s.Key);
                if (propInfo == null)
                {
                    _logger.SignedWarn($"Set setting {s.Key} failed. Property not found");
                    continue;
                }

                try
                {
                    var propType = propInfo.PropertyType;
                    var valueType = s.Value?.GetType();

                    // A null value is written as null and counts as a change.
                    if (s.Value == null)
                    {
                        propInfo.SetValue(Settings.Default, null);
                        hasChanges = true;
                        continue;
                    }

                    // Для числовых значений пытаемся конвертировать с помощью Convert
                    object convertedValue;
                    // Newtonsoft deserializes JSON numbers into object as long or double, so
                    // values read from JSON usually take this path; for example, 5 sent for an int
                    // property arrives as long 5 and is narrowed to int 5.
                    if (IsNumericType(valueType) && IsNumericType(propType))
                    {
                        convertedValue = ConvertNumericType(s.Value, propType);
                    }
                    else
                    {
                        // Other pairs go through Convert.ChangeType, for example the string "true"
                        // to a bool property. A value that is not IConvertible or does not parse
                        // throws and is caught below.
                        convertedValue = Convert.ChangeType(s.Value, propType);
                    }

                    propInfo.SetValue(Settings.Default, convertedValue);
                    hasChanges = true;
                }
                catch (Exception e)
                {
                    _logger.SignedWarn($"Set setting {s.Key} failed. {e.Message}");
                }
            }

            if (hasChanges)
            {
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Only exact types match, so a nullable property such as int? is not numeric here, and its
        /// value goes through Convert.ChangeType.
        /// </summary>
        private bool IsNumericType(Type type)
        {
            return type == typeof(int) ||
                   type == typeof(long) ||
                   type == typeof(short) ||
                   type == typeof(byte) ||
                   type == typeof(uint) ||
                   type == typeof(ulong) ||
                   type == typeof(ushort) ||
                   type == typeof(sbyte) ||
                   type == typeof(decimal) ||
                   type == typeof(double) ||
                   type == typeof(float);
        }

        /// <summary>
        /// Convert rounds rather than truncates when narrowing a floating value: a double 3.7 sent
        /// for an int becomes 4, and 2.5 becomes 2 under round-half-to-even. A value outside the
        /// target range throws OverflowException, which ApplySettings logs as a warning.
        /// </summary>
        private object ConvertNumericType(object value, Type targetType)
        {
            // Приоритеты конвертации для числовых типов
            if (targetType == typeof(int))
                return Convert.ToInt32(value);
            if (targetType == typeof(long))
                return Convert.ToInt64(value);
            if (targetType == typeof(short))
                return Convert.ToInt16(value);
            if (targetType == typeof(byte))
                return Convert.ToByte(value);
            if (targetType == typeof(uint))
                return Convert.ToUInt32(value);
            if (targetType == typeof(ulong))
                return Convert.ToUInt64(value);
            if (targetType == typeof(ushort))
                return Convert.ToUInt16(value);
            if (targetType == typeof(sbyte))
                return Convert.ToSByte(value);
            if (targetType == typeof(decimal))
                return Convert.ToDecimal(value);
            if (targetType == typeof(double))
                return Convert.ToDouble(value);
            if (targetType == typeof(float))
                return Convert.ToSingle(value);

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Answers the GetSettings operation with a JSON object of the synced names and their
        /// current values; names with no matching property are left out.
        /// </summary>
        private string GetSettings()
        {
            var settings = new Dictionary<string, object>();

            foreach (var settingName in syncSettingsNames)
            {
                var propInfo = settingsType.GetProperty(settingName);
                if (propInfo != null)
                {
                    settings[settingName] = propInfo.GetValue(Settings.Default);
                }
            }

            return JsonConvert.SerializeObject(settings);
        }

        /// <summary>
        /// Returns an empty string in every case because the registered operation needs a string
        /// result. A JSON null payload deserializes to a null dictionary, which ApplySettings
        /// rejects by throwing.
        /// </summary>
        private string ApplySettingsFromMainTerminal(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                _logger.SignedWarn($"Settings from main terminal is empty");
                return "";
            }

            _logger.SignedInfo($"Got settings from main terminal: {data}");
            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            ApplySettings(settings);

            return "";
        }

        /// <summary>
        /// Returns null for a null or empty list; otherwise returns the comma-joined names that are
        /// not settings properties, which is an empty string when all of them match. Callers treat
        /// both null and empty as valid. For example, ["A", "Bogus"] with only A defined gives
        /// "Bogus". Except also drops duplicates and compares case-sensitively.
        /// </summary>
        private string CheckSettingsNames(List<string> syncSettingsNames)
        {
            if (syncSettingsNames == null || syncSettingsNames.Count == 0)
            {
                return null;
            }

            var incorrectSettings = syncSettingsNames.Except(settingsPropertiesNames);
            return string.Join(", ", incorrectSettings);
        }

        /// <summary>
        /// Pulls the synced values from the host group's main terminal and applies them. The list
        /// of every group's main terminal is only logged. Failures in the call or in applying are
        /// logged, not rethrown.
        /// </summary>
        public void GetAndApplySettingsFromMainTerminal()
        {
            _logger.SignedInfoCallerOnly();
            var terminals = PluginContext.Operations
                .GetTerminalsGroups()
                .Select(g => g.MainTerminal)
                .Where(g => g != null)
                .ToList();

            _logger.SignedInfo($"Terminals: {string.Join(";", terminals.ConvertAll(t => t.Name + t.Id.ToString()))}");

            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            _logger.SignedInfo($"Get settings from terminal: {mainTerminal.Name}");

            try
            {
                // The request carries no input; the reply is the JSON that GetSettings produces on
                // the main terminal.
                var settings = PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName,
                    getSettingsOperationName, null, mainTerminal);

                _logger.SignedInfo($"GetSettingsResponse: {settings}");

                ApplySettingsFromMainTerminal(settings);
            }
            catch (Exception e)
            {
                _logger.SignedError($"Error", e);
            }
        }
    }
}
