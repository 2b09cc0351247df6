/*
 * Extends the terminal settings syncer with settings fetched from the remote service. On the main
 * terminal, Init first refreshes the websocket server address from the cloud settings client, then
 * fetches the service settings, converts them into a dictionary keyed by Settings property names
 * and hands it to the base Init, which applies it and pushes it to the other terminals. Secondary
 * terminals pass only connect_to_socket set to false and take the rest from the main terminal.
 * Connect and ApplyAndSyncMainTerminalSettings cover connecting with a code, applying the result
 * and syncing it out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public class SettingsManager : TerminalSettingsSyncer, IPaymentServiceAddressProvider
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsManager));
        private readonly SettingsClient settingsClient;
        private readonly CloudSettingsClient cloudSettingsClient;
        
        /// <summary>
        /// Starts from the saved address when one exists, else the default;
        /// GetAndUpdateWebSocketServerAddress later replaces it.
        /// </summary>
        public string WebSocketServer { get; private set; } 
            = string.IsNullOrEmpty(Settings.Default.saved_websocket_server) ? Settings.Default.websocket_server : Settings.Default.saved_websocket_server;
            
        /// <summary>
        /// Derives the HTTP base from the websocket address by text replacement, so "wss" becomes
        /// "https" and "ws" becomes "http"; a null address gives null.
        /// </summary>
        public string Server => WebSocketServer?.Replace("wss", "https").Replace("ws", "http");

        public SettingsManager(int moduleId, string serviceName, params string[] syncSettingsNames) : base(moduleId, serviceName, syncSettingsNames)
        {
            // The settings client receives this manager, which implements
            // IPaymentServiceAddressProvider.
            settingsClient = new SettingsClient(this);
            cloudSettingsClient = new CloudSettingsClient();
        }
        
        public static void CheckSettingsFile()
        {
            const string logPrefix = nameof(CheckSettingsFile);
            try
            {
                _logger.Info("Checking if SETTINGS IS CORRECT", logPrefix);
                // Reading any setting loads the stored settings; if that throws, the catch deletes
                // every file in the configs directory the integration reports.
                var _ = Settings.Default.websocket_server;
                _logger.Info("Settings is correct", logPrefix);
            }
            catch (Exception ex)
            {
                _logger.Error("Settings file is invalid. Create new", ex, logPrefix);
                var files = Directory.GetFiles(PluginContext.Integration.GetConfigsDirectoryPath());
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }
        }

        public void Init()
        {
            var settings = new Dictionary<string, object>();
            
            // Only the main terminal talks to the service; what it fetches reaches secondaries
            // through base.Init.
            if (IsMainTerminal)
            {
                GetAndUpdateWebSocketServerAddress();
                var response = GetSettingsFromServer();
                if (response != null)
                {
                    _logger.Info("We got settings", nameof(Init));
                    // Settings present: they are applied and connect_to_socket is turned on. A
                    // NoContent error turns it off. Any other error, or a null response, leaves
                    // the dictionary empty, so base.Init applies nothing and current values stay.
                    if (response?.data?.settings != null)
                    {
                        settings = ConvertObdatecSettingsToDictionary(response);
                        settings.Add("connect_to_socket", true);
                    }
                    else if (response?.errorCode == "NoContent")
                    {
                        settings.Add("connect_to_socket", false);
                    }
                }
            }
            else
            {
                settings.Add("connect_to_socket", false);
            }

            // base.Init rejects the whole dictionary if any key is not a Settings property, so
            // every key added here must match one.
            base.Init(settings);
        }
        

        public override void Dispose()
        {
            // Subscriptions registered by the base are released before the HTTP clients.
            base.Dispose();
            settingsClient?.Dispose();
            cloudSettingsClient?.Dispose();
        }

        public ObdatecSettingsResponse GetSettingsFromServer()
        {
            return settingsClient.GetObdatecSettings();
        }

        public string GetAndUpdateWebSocketServerAddress()
        {
            // Fallback order is the saved address, then the default; the cloud value wins whenever
            // the cloud returns one.
            var websocketServer = string.IsNullOrEmpty(Settings.Default.saved_websocket_server) ? Settings.Default.websocket_server : Settings.Default.saved_websocket_server;
            
            try
            {
                websocketServer = cloudSettingsClient.GetCloudSettings()?.websocket_server 
                                  ?? websocketServer;
                
                // Persists only a non-empty address that differs from the saved one, so a repeated
                // call with the same value writes nothing.
                if (!string.IsNullOrEmpty(websocketServer) && websocketServer != Settings.Default.saved_websocket_server)
                {
                    Settings.Default.saved_websocket_server = websocketServer;
                    _logger.Info($"Saving new websocket server address: {websocketServer}", nameof(GetAndUpdateWebSocketServerAddress));
                    SettingsSaver.SafeSaveSettings();
                }
            }
            catch (Exception ex)
            {
                // A failed cloud call is logged and the fallback address is kept.
                _logger.Error($"Error while getting and updating websocket server address", ex, nameof(GetAndUpdateWebSocketServerAddress));
            }
            
            // WebSocketServer is updated on every path, even after an error.
            WebSocketServer = websocketServer;
            return WebSocketServer;
        }

        public ObdatecSettingsResponse Connect(string code, out string error)
        {
            return settingsClient.ConnectAndGetSettings(code, out error);
        }
        
        public void ApplyAndSyncMainTerminalSettings(ObdatecSettingsResponse settings, IViewManager vm)
        {
            var obdatecConvertedSettings = ConvertObdatecSettingsToDictionary(settings);
            // Applying first matters: the popup below reads Settings.Default.text, which the
            // "text" key has just set.
            ApplySettings(obdatecConvertedSettings);
            vm.ShowOkPopup("Obdatec настройка",
                "Настройки успешно получены" +
                Environment.NewLine + Environment.NewLine +
                Settings.Default.text, null);

            vm.ChangeProgressBarMessage("Синхронизируем настройки с остальными терминалами");
            // Pushes the same dictionary to the other terminals of the host group.
            SendSettingsToSecondaryTerminals(obdatecConvertedSettings);
        }
        
        public Dictionary<string, object> ConvertObdatecSettingsToDictionary(ObdatecSettingsResponse response)
        {
            var d = new Dictionary<string, object>();
            // A response without settings gives an empty dictionary, which changes nothing when
            // applied.
            if (response?.data?.settings == null)
            {
                return d;
            }
            d["precheque_url"] = response.data.settings.obdatecQrPaymentUrl;
            // Example: partner info {a: 1, b: 2} becomes "a: 1" and "b: 2" on two lines; an empty
            // one gives an empty text.
            d["text"] = string.Join(Environment.NewLine, response.data.settings.obdatecPartnerInfo.Select(a => a.Key + ": " + a.Value));
            d["paymentHoldTimeout"] = response.data.settings.paymentHoldTimeout;
            d["print_precheque"] = response.data.settings.printObdatecQr;
            d["print_items_after_prepay_request"] = response.data.settings.printOrder;
            d["can_assign_created_order_to_another_waiter"] = response.data.settings.canAssignOrder;

            // Optional menu values are added only when present, so a missing value leaves the
            // terminal's current setting untouched instead of clearing it.
            if (response.data.settings.menuSettings != null)
            {
                d["menu_upload_enabled"] = response.data.settings.menuSettings.menuUploadEnabled;
                if (!string.IsNullOrEmpty(response.data.settings.menuSettings.menuUploadSchedule))
                    d["menu_upload_schedule"] = response.data.settings.menuSettings.menuUploadSchedule;
                if (response.data.settings.menuSettings.startUploadRandomDelayMin.HasValue)
                    d["start_upload_random_delay_min"] = response.data.settings.menuSettings.startUploadRandomDelayMin;
                if (response.data.settings.menuSettings.menuUploadRetries.HasValue)
                    d["menu_upload_retries"] = response.data.settings.menuSettings.menuUploadRetries;
                if (response.data.settings.menuSettings.menuUploadRetryDelaySec.HasValue)
                    d["menu_upload_retry_delay_sec"] = response.data.settings.menuSettings.menuUploadRetryDelaySec;
                if (response.data.settings.menuSettings.menuMaxFileSizeBytes.HasValue)
                    d["menu_max_file_size_bytes"] = response.data.settings.menuSettings.menuMaxFileSizeBytes;
                if (response.data.settings.menuSettings.menuUploadDebounceMs.HasValue)
                    d["menu_upload_debounce_ms"] = response.data.settings.menuSettings.menuUploadDebounceMs;
                if (response.data.settings.menuSettings.menuUploadRetryBackoffMultiplier.HasValue)
                    d["menu_upload_retry_backoff_multiplier"] = response.data.settings.menuSettings.menuUploadRetryBackoffMultiplier;
                if (response.data.settings.menuSettings.menuUploadMaxRetryDelaySec.HasValue)
                    d["menu_upload_max_retry_delay_sec"] = response.data.settings.menuSettings.menuUploadMaxRetryDelaySec;

                // Like menu_upload_enabled, this flag is always written whenever menuSettings is
                // present, unlike the optional tuning values around it.
                d["stopList_push_enabled"] = response.data.settings.menuSettings.stopListPushEnabled;
                if (response.data.settings.menuSettings.stopListPushDebounceMs.HasValue)
                    d["stopList_push_debounce_ms"] = response.data.settings.menuSettings.stopListPushDebounceMs;
                if (response.data.settings.menuSettings.stopListPushRetries.HasValue)
                    d["stopList_push_retries"] = response.data.settings.menuSettings.stopListPushRetries;
                if (response.data.settings.menuSettings.stopListPushRetryDelaySec.HasValue)
                    d["stopList_push_retry_delay_sec"] = response.data.settings.menuSettings.stopListPushRetryDelaySec;
                if (response.data.settings.menuSettings.stopListPushRetryBackoffMultiplier.HasValue)
                    d["stopList_push_retry_backoff_multiplier"] = response.data.settings.menuSettings.stopListPushRetryBackoffMultiplier;
                if (response.data.settings.menuSettings.stopListPushMaxRetryDelaySec.HasValue)
                    d["stopList_push_max_retry_delay_sec"] = response.data.settings.menuSettings.stopListPushMaxRetryDelaySec;
            }

            return d;
        }
    }
}
