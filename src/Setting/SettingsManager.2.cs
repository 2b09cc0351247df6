/*
 * Holds the plugin's terminal settings on top of a syncing base class, and passes itself to its
 * settings client as the payment-service address provider. On the main terminal, Init first
 * refreshes the WebSocket address from the cloud settings service. It then fetches the service
 * settings, converts them to a key/value dictionary and sets whether to connect to the socket;
 * other terminals get connect_to_socket false. Connect and ApplyAndSyncMainTerminalSettings cover
 * the confirmation-code flow, where the returned settings are applied locally, shown to the user
 * and sent to secondary terminals.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.ZenbeNo.SessionReport;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Setting
{
	public class SettingsManager : TerminalSettingsSyncer, IPaymentServiceAddressProvider
	{
		private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsManager));

		/// <summary>
		/// Waiting Request Obdatec settings <see cref="ObdatecSettingsResponse"/> from Server
		/// </summary>
		private readonly SettingsClient settingsClient;
		private readonly CloudSettingsClient cloudSettingsClient;

		public string Server
		{
			get
			{
				return WebSocketServer.Replace("wss", "https").Replace("ws", "http");
			}
		}
		/// <summary>
		/// Starts as the configured address and is replaced by the cloud value in
		/// GetAndUpdateWebSocketServerAddress.
		/// </summary>
		public string WebSocketServer { get; private set; } = Settings.Default.websocket_server;

		public SettingsManager(int moduleId, string serviceName, params string[] syncSettingsNames) : base(moduleId, serviceName, syncSettingsNames)
		{
			settingsClient = new SettingsClient(this);
			cloudSettingsClient = new CloudSettingsClient();
		}

		/// <summary>
		/// Reading websocket_server forces the stored settings to load. If that throws, the error
		/// is logged, not rethrown, and every file in the plugin's config directory is deleted.
		/// Errors during deletion are not caught.
		/// </summary>
		public static void CheckSettingsFile()
		{
			try
			{
				_logger.SignedInfo("Checking if SETTINGS IS CORRECT");

				// Получение значения, если оно некорректно, будет вызвано исключение
				var websocketServer = Settings.Default.websocket_server;

				_logger.SignedInfo("Settings is correct");
			}
			catch (Exception ex)
			{
				_logger.SignedError("Settings file is invalid. Create new", ex);

				var configFiles = Directory.GetFiles(PluginContext.Integration.GetConfigsDirectoryPath());
				foreach (var configFile in configFiles)
				{
					File.Delete(configFile);
				}
			}
		}

		/// <summary>
		/// When the server returns nothing, or a result with no settings and an error code other
		/// than NoContent, base.Init receives an empty dictionary.
		/// </summary>
		public void Init()
		{
			var newSettings = new Dictionary<string, object>();

			if (IsMainTerminal)
			{
				// The cloud address is refreshed before the settings request is made.
				GetAndUpdateWebSocketServerAddress();

				var result = GetSettingsFromServer();

				if (result != null)
				{

					_logger.SignedInfo("We got settings");

					if (result?.data?.settings != null)
					{
						newSettings = ConvertObdatecSettingsToDictionary(result);

						// Add cannot collide here, because conversion sets only the four other
						// keys.
						newSettings.Add(key: "connect_to_socket", value: true);
					}
					else if (result?.errorCode == "NoContent")
					{
						newSettings.Add(key: "connect_to_socket", value: false);
					}
				}
			}
			else
			{
				newSettings.Add(key: "connect_to_socket", value: false);
			}

			base.Init(newSettings);
		}

		public override void Dispose()
		{
			// The base is disposed first, then both HTTP clients.
			base.Dispose();
			settingsClient?.Dispose();
			cloudSettingsClient?.Dispose();
		}


		public ObdatecSettingsResponse GetSettingsFromServer() => settingsClient.GetObdatecSettings();

		/// <summary>
		/// Stores and returns the cloud-supplied address, or the configured one when the cloud call
		/// throws or yields no websocket_server.
		/// </summary>
		public string GetAndUpdateWebSocketServerAddress()
		{
			var websocketServerFallback = Settings.Default.websocket_server;

			try
			{
				var cloudSettings = cloudSettingsClient.GetCloudSettings();
				var result = cloudSettings?.websocket_server;
				WebSocketServer = result ?? websocketServerFallback;
			}
			catch (Exception e)
			{
				_logger.SignedError("Error", e);
				WebSocketServer = websocketServerFallback;
			}

			return WebSocketServer;
		}

		public ObdatecSettingsResponse Connect(string code, out string error)
		{
			return settingsClient.ConnectAndGetSettings(code, out error);
		}

		public void ApplyAndSyncMainTerminalSettings(ObdatecSettingsResponse settings, IViewManager vm)
		{
			// The settings are converted once, and the same dictionary is applied locally and then
			// sent to secondary terminals.
			var newSettings = ConvertObdatecSettingsToDictionary(settings);

			ApplySettings(newSettings);

			vm.ShowOkPopup("Obdatec настройка", "Настройки успешно получены\r\n\r\n" + Settings.Default.text);

			vm.ChangeProgressBarMessage("Синхронизируем настройки с остальными терминалами");

			SendSettingsToSecondaryTerminals(newSettings);
		}

		/// <summary>
		/// Returns an empty dictionary when data or settings is missing; otherwise it maps four
		/// fields. Partner info pairs become "key: value" lines joined with CRLF, e.g. {A:1, B:2}
		/// gives "A: 1\r\nB: 2".
		/// </summary>
		public Dictionary<string, object> ConvertObdatecSettingsToDictionary(ObdatecSettingsResponse response)
		{
			Dictionary<string, object> result = new Dictionary<string, object>();

			if (response?.data?.settings == null)
				return result;

			result[key: "precheque_url"] = response.data.settings.obdatecQrPaymentUrl;
			result[key: "text"] = response.data.settings.obdatecPartnerInfo
				.Select(partnerInfo => partnerInfo.Key + ": " + partnerInfo.Value)
				.Aggregate((a, b) => a + "\r\n" + b);
			result[key: "paymentHoldTimeout"] = response.data.settings.paymentHoldTimeout;
			result[key: "print_precheque"] = response.data.settings.printObdatecQr;

			return result;
		}
	}
}
