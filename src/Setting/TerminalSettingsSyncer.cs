/*
 * Keeps the plugin's Settings.Default values in step across the terminals of a group, addressing
 * each setting by property name and setting it through reflection. On the main terminal, Init
 * applies and pushes any given settings and registers a GetSettings operation that returns the
 * listed sync settings as JSON. On other terminals it applies the given settings locally,
 * registers SetSettings and pulls the main terminal's values through GetSettings. Pushed and
 * pulled JSON both end in ApplySettings, which converts each value to the property's type and
 * saves once if anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Properties;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public abstract class TerminalSettingsSyncer : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TerminalSettingsSyncer));
        private readonly Type settingsType = Settings.Default.GetType();
        private readonly List<string> syncSettingsNames = new List<string>();
        protected readonly int ModuleId;
        protected readonly string ServiceName;
        private readonly List<string> settingsPropertiesNames;
        protected readonly string OrganizationId;
        protected readonly string CrmId;
        protected readonly string TerminalId;
        protected readonly bool IsMainTerminal;
        /// <summary>
        /// Registered external operations, released by Dispose.
        /// </summary>
        protected readonly Stack<IDisposable> Subscriptions = new Stack<IDisposable>();

        public TerminalSettingsSyncer(int moduleId, string serviceName, params string[] syncSettingsNames)
        {
            ModuleId = moduleId;
            ServiceName = serviceName;
            // A null params array becomes an empty list, so the GetSettings operation then returns
            // an empty JSON object.
            this.syncSettingsNames = syncSettingsNames?.ToList() ?? new List<string>();
            // Every known property name of Settings, used by CheckSettingsNames to validate keys.
            settingsPropertiesNames = settingsType.GetProperties().Select(x => x.Name).ToList();
            // Organization and CRM ids are null when no host restaurant is returned; all these
            // values are captured once at construction.
            OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            // Decides which branch Init takes here and in SettingsManager.Init.
            IsMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        }
        
        public virtual void Init(Dictionary<string, object> initSettings = null)
        {
            if (initSettings?.Count > 0)
            {
                _logger.Info("Init with settings", nameof(Init));
            }
            
            // An unknown name in the sync list or among the init keys stops Init before anything
            // is applied or registered, so the terminal neither serves nor receives settings.
            var notValidSyncSettingsName = CheckSettingsNames(syncSettingsNames);
            if (!string.IsNullOrEmpty(notValidSyncSettingsName))
            {
                _logger.Error("Invalid sync settings names: " + notValidSyncSettingsName, null, nameof(Init));
                return;
            }
            var notValidInitSettingsName = CheckSettingsNames(initSettings?.Keys.ToList());
            if (!string.IsNullOrEmpty(notValidInitSettingsName))
            {
                _logger.Error("Invalid init settings names: " + notValidInitSettingsName, null, nameof(Init));
                return;
            }
            if (IsMainTerminal)
            {
                if (initSettings != null && initSettings.Count() > 0)
                {
                    // save and sync init settings
                    ApplySettings(initSettings);
                    SendSettingsToSecondaryTerminals(initSettings);
                }
                
                // Secondaries call this operation to pull the main terminal's current sync
                // settings.
                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "GetSettings", _ => GetSettings()));
            }
            else
            {
                // local init settings
                if (initSettings?.Count > 0)
                {
                    ApplySettings(initSettings);
                }
                
                // Registering before the pull means pushes from the main terminal are accepted
                // even if the pull below fails.
                Subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "SetSettings", x => ApplySettingsFromMainTerminal(x.Item1)));
                GetAndApplySettingsFromMainTerminal();
            }
        }
        
        public virtual void Dispose()
        {
            // Stack order releases the most recent registration first.
            while (Subscriptions.Count > 0)
            {
                Subscriptions.Pop().Dispose();
            }
        }
        
        protected void SendSettingsToSecondaryTerminals(Dictionary<string, object> settings)
        {
            // Reference loops in the group object are skipped so serializing it for the log does
            // not throw.
            _logger.Info("Sync settings (host terminals group JSON): " + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(), new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            }), nameof(SendSettingsToSecondaryTerminals));
            // Ids of every group's main terminal, used to skip those terminals below; groups
            // without a main terminal are dropped.
            var mainTerminalIds = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal?.Id)
                .Where(g => g.HasValue)
                .ToList();
           
            var allCount = 0;
            var errors = 0;
            string lastError = null;
            
            try
            {
                // Serialized once and sent unchanged to each terminal.
                var syncSettingsJson = JsonConvert.SerializeObject(settings);
                foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
                {
                    try
                    {
                        // Main terminals, the host group's own among them, are skipped and not
                        // counted in allCount.
                        if (mainTerminalIds.Contains(terminal.Id))
                        {
                            continue;
                        }
                        allCount++;
                        PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, "SetSettings", syncSettingsJson, terminal);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one terminal does not stop the others; only its exception
                        // type is kept, so the warning shows the count and the last type, e.g. 2
                        // of 5.
                        lastError = ex.GetType().Name;
                        errors++;
                    }
                }
                
                if (errors > 0)
                {
                    _logger.Warn($"Settings sync errors: {errors} of {allCount} terminals. Last error: {lastError}", null, nameof(SendSettingsToSecondaryTerminals));
                }
            }
            catch (Exception e)
            {
                // Reached when serializing or listing terminals fails; nothing is rethrown.
                _logger.Error("Error on sync settings", e, nameof(SendSettingsToSecondaryTerminals));
            }
        }

        protected void ApplySettings(IReadOnlyDictionary<string, object> settings)
        {
            // A null dictionary throws, unlike an unknown key or a bad value, which are logged and
            // skipped.
            if (settings == null)
            {
                _logger.Error("Set settings failed. Settings are empty", null, nameof(ApplySettings));
                throw new ArgumentNullException(nameof(settings));
            }

            var hasChanges = false;
            foreach (var item in settings)
            {
                _logger.Info($"Set setting {item.Key}: {item.Value}", nameof(ApplySettings));
                // Keys must be exact, case-sensitive property names of Settings.Default.
                var property = settingsType.GetProperty(item.Key);
                if (property == null)
                {
                    _logger.Warn($"Set setting {item.Key} failed. Property not found", null, nameof(ApplySettings));
                    continue;
                }
                
                try
                {
                    // fix bug on cast double to decimal https://stackoverflow.com/questions/2840654/bug-with-convert-changetype
                    var targetType = property.PropertyType;
                    var valueType = item.Value?.GetType();
                    // A null value clears the property without conversion.
                    if (item.Value == null)
                    {
                        property.SetValue(Settings.Default, null);
                        hasChanges = true;
                        continue;
                    }
                    object convertedValue;
                    // Numbers go through the matching Convert call: a JSON 1.5 that arrives as
                    // double becomes 1.5m for a decimal property, and a double 2.6 for an int
                    // property rounds to 3.
                    if (IsNumericType(valueType) && IsNumericType(targetType))
                    {
                        convertedValue = ConvertNumericType(item.Value, targetType);
                    }
                    else
                    {
                        // Other values, such as a bool or a string, go through Convert.ChangeType;
                        // a value it cannot convert throws and is logged as a warning for that key
                        // only.
                        convertedValue = Convert.ChangeType(item.Value, targetType);
                    }
                    property.SetValue(Settings.Default, convertedValue);
                    hasChanges = true;
                }
                catch (Exception e)
                {
                    _logger.Warn($"Set setting {item.Key} failed. " + e.Message, null, nameof(ApplySettings));
                }
            }

            // Saved once after the loop, and only if at least one property was set.
            if (hasChanges)
            {
                SettingsSaver.SafeSaveSettings();
            }
        }
        
        private bool IsNumericType(Type type)
        {
            // Covers the eleven built-in numeric types only; a nullable numeric type does not
            // match, so such properties go through ChangeType.
            return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
                   type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte) ||
                   type == typeof(decimal) || type == typeof(double) || type == typeof(float);
        }
        
        private object ConvertNumericType(object value, Type targetType)
        {
            // Chosen by the target type; a value outside its range throws OverflowException, which
            // ApplySettings logs as a warning.
            if (targetType == typeof(int)) return Convert.ToInt32(value);
            if (targetType == typeof(long)) return Convert.ToInt64(value);
            if (targetType == typeof(short)) return Convert.ToInt16(value);
            if (targetType == typeof(byte)) return Convert.ToByte(value);
            if (targetType == typeof(uint)) return Convert.ToUInt32(value);
            if (targetType == typeof(ulong)) return Convert.ToUInt64(value);
            if (targetType == typeof(ushort)) return Convert.ToUInt16(value);
            if (targetType == typeof(sbyte)) return Convert.ToSByte(value);
            if (targetType == typeof(decimal)) return Convert.ToDecimal(value);
            if (targetType == typeof(double)) return Convert.ToDouble(value);
            if (targetType == typeof(float)) return Convert.ToSingle(value);
            return Convert.ChangeType(value, targetType);
        }

        private string GetSettings()
        {
            var settings = new Dictionary<string, object>();
            // Only listed names that exist as properties are included; a null value is serialized
            // as null.
            foreach (var item in syncSettingsNames)
            {
                var property = settingsType.GetProperty(item);
                if (property != null)
                {
                    settings[item] = property.GetValue(Settings.Default);
                }
            }

            return JsonConvert.SerializeObject(settings);
        }

        private string ApplySettingsFromMainTerminal(string data)
        {
            // Returns an empty string either way, so the operation's caller gets no result data.
            if (string.IsNullOrEmpty(data))
            {
                _logger.Error("Settings from main terminal is empty", null, nameof(ApplySettingsFromMainTerminal));
                return "";
            }
            _logger.Info("Got settings from main terminal: " + data, nameof(ApplySettingsFromMainTerminal));
            // JSON integers deserialize as long and fractions as double, which ApplySettings then
            // converts to each property's numeric type.
            var mainTerminalSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            ApplySettings(mainTerminalSettings);
            return "";
        }

        private string CheckSettingsNames(List<string> settingsNames)
        {
            // Null means nothing to check, an empty string means all names were found, otherwise
            // the unknown names are listed, e.g. "foo, bar".
            if (settingsNames == null || settingsNames.Count == 0)
                return null;
            var keysWithoutSettings = settingsNames.Except(settingsPropertiesNames);
            return String.Join(", ", keysWithoutSettings);
        }
        
        public void GetAndApplySettingsFromMainTerminal()
        {
            _logger.InfoCallerOnly(nameof(GetAndApplySettingsFromMainTerminal));
            var terminals = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal)
                .Where(g => g != null).ToList();
            _logger.Info("Terminals: " + string.Join(";", terminals.ConvertAll(t => t.Name + t.Id.ToString())), nameof(GetAndApplySettingsFromMainTerminal));
            // The pull targets the host group's main terminal; the terminal list above is only
            // logged.
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            _logger.Info("Get settings from terminal: " + mainTerminal?.Name, nameof(GetAndApplySettingsFromMainTerminal));
            
            try
            {
                // The GetSettings operation registered on the main terminal answers with its sync
                // settings JSON.
                var response = PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, "GetSettings",
                    null, mainTerminal);
                _logger.Info("GetSettingsResponse: " + response, nameof(GetAndApplySettingsFromMainTerminal));
                ApplySettingsFromMainTerminal(response);
            }
            catch (Exception e)
            {
                // A failed pull is logged and not rethrown, so it does not stop Init.
                _logger.Error("Error while getting settings from main terminal", e, nameof(GetAndApplySettingsFromMainTerminal));
            }
        }
    }
}
