/*
 * Tests of the plug-in's ping worker, remote-command manager and bill-cheque printing, run against
 * a fake cloud server that the xUnit collection shares between test classes. Each test builds a
 * PluginHarness over that server, starts the part under test, then reads back what the server
 * recorded under a path with Received or WaitForReceived and checks fields of the recorded bodies
 * and claims. The recorded calls build up across tests, so a test counts the calls under a path
 * before it acts and skips them, or uses a fresh Guid in the path. Settings are changed through
 * the harness's configure delegate or directly on PluginSettings.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.ZenbeNo.Ping;
using Resto.Front.Api.ZenbeNo.RemoteCommands;
using Resto.Front.Api.ZenbeNo.Setting;
using Xunit;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>
    /// The parts that ZenbeNo's constructor starts on the main terminal, built as its lines build them
    /// (the constructor itself needs WPF), and the bill cheque printer that InitServices starts.
    /// </summary>
    [Collection(CloudServerCollection.Name)]
    public class EntryServicesTests
    {
        private readonly CloudServerFixture cloud;

        /// <summary>
        /// xUnit injects the collection's fixture, so every test here sees the same server and its
        /// whole record of calls.
        /// </summary>
        public EntryServicesTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public async Task Ping_SendsTheSocketsStateAndDescription()
        {
            // PingManager gets a delegate that reads the socket's state and close description at
            // each ping, so the ping reports the socket as it is at that moment.
            using (var plugin = new PluginHarness(cloud))
            using (var socket = SocketTests.NewSocket(plugin))
            using (var pingManager = new PingManager(plugin.Service<SettingsManager>("settingsManager"), () => (socket.State, socket.CloseStatusDescription)))
            {
                // The socket has to be open before the tick, because the state checked below is
                // Open.
                Assert.True(await socket.InitSocketAsync());
                // Pings that earlier tests recorded are counted here so that Skip(before) leaves
                // only the ping this test triggers.
                var before = cloud.Received("/api/ping/plugin").Count;

                // Its worker pings once a minute, the first time after a minute: run that tick now.
                typeof(PingManager).GetMethod("BackgroundPingProcess", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pingManager, null);

                // Single fails if the tick sent no ping or sent more than one.
                var ping = cloud.Received("/api/ping/plugin").Skip(before).Single();
                // Both sides are cast to int, so the enum is compared by value with the number in
                // the JSON.
                Assert.Equal((int)WebSocketState.Open, (int)ping["body"]["state"]["webSocket"]["state"]);
                Assert.Equal(socket.CloseStatusDescription, (string)ping["body"]["state"]["webSocket"]["description"]);
                // 1001 is the CrmId the seed gives the restaurant, and it is sent as a string
                // claim.
                Assert.Equal("1001", (string)ping["claims"]["crm_id"]);
            }
        }

        [Fact]
        public void RemoteCommands_GetLogSendsTheDaysLogToTheServiceAndTheBot_GetMenuFails()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                // Today in yyyy-MM-dd form is the date both GetLog commands ask for, and it is
                // also part of the bot's file name checked at the end.
                var day = DateTime.Today.ToString("yyyy-MM-dd");
                // A fresh Guid in the path means that Received(upload) matches only this test's
                // upload.
                var upload = "/upload/logs/" + Guid.NewGuid();
                var botCalls = cloud.Received("/bot").Count;
                // serviceOptions is itself a JSON string inside the string dictionary, and it
                // gives the URL the log is uploaded to.
                var toService = cloud.QueueRemoteCommand("GetLog", new Dictionary<string, string> { ["date"] = day, ["serviceOptions"] = JsonConvert.SerializeObject(new { url = cloud.BaseUrl + upload }) });
                var toBot = cloud.QueueRemoteCommand("GetLog", new Dictionary<string, string> { ["date"] = day, ["target"] = "telegram", ["telegramOptions"] = "{\"loadType\":\"Zip\"}" });
                var menu = cloud.QueueRemoteCommand("GetMenu", new Dictionary<string, string>());

                // The manager is created only after all three commands are queued, and the results
                // are awaited inside the block while it still runs.
                using (new RemoteCommandManager(plugin.Service<SettingsManager>("settingsManager")))
                {
                    // Results are matched by command id, so their order is the order the commands
                    // were queued in, not the order they arrived.
                    var results = new[] { toService, toBot, menu }
                        .Select(c => cloud.WaitForReceived("/api/command/plugin/result/" + c["commandId"]).Single()["body"]).ToList();
                    // Both GetLog commands give 0 and GetMenu gives 1, as unsupported.
                    Assert.Equal(new[] { 0, 0, 1 }, results.Select(r => (int)r["result"]));
                    Assert.Equal("Command is not supported", (string)results[2]["description"]);
                }

                var uploaded = cloud.Received(upload).Single()["files"].Single();
                Assert.Contains(uploaded["entries"], e => ((string)e["name"]).Contains("ObdatecQrPayment"));
                var sent = cloud.Received("/bot").Skip(botCalls).Single();
                // The zip is named after the CRM id and the day, so it is "1001_" followed by the
                // day and ".zip".
                Assert.Equal($"1001_{day}.zip", (string)sent["files"].Single()["fileName"]);
            }
        }

        [Fact]
        public void RemoteCommands_GetLogAndGetStoplistReadAHexLogTypeMask_AndABotUploadThatIsRefusedFails()
        {
            // A line stamped with the current time goes into cash-server.log, so that log has
            // content for today.
            File.AppendAllText(Path.Combine(Log.Folder, "cash-server.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}] INFO  cash server line{Environment.NewLine}");
            // A unique name keeps runs apart; the file is written empty on purpose.
            var empty = $"empty-{Guid.NewGuid():N}";
            File.WriteAllText(Path.Combine(Log.Folder, empty + ".log"), "");
            using (var plugin = new PluginHarness(cloud))
            {
                var day = DateTime.Today.ToString("yyyy-MM-dd");
                // The trailing slash lets each command type get its own URL, upload plus the type.
                var upload = "/upload/hex/" + Guid.NewGuid() + "/";
                // 0x0A: the cash server's and the error log, not the plug-in's.
                var commands = new[] { "GetLog", "GetStoplist" }.Select(type => cloud.QueueRemoteCommand(type, new Dictionary<string, string> { ["date"] = day, ["logTypes"] = "0x0A", ["serviceOptions"] = JsonConvert.SerializeObject(new { url = cloud.BaseUrl + upload + type }) })).ToList();
                // The plug-in's log and an empty one, file by file: the bot API refuses the empty file.
                commands.Add(cloud.QueueRemoteCommand("GetLog", new Dictionary<string, string> { ["date"] = day, ["logNames"] = JsonConvert.SerializeObject(new[] { empty }), ["target"] = "telegram", ["telegramOptions"] = "{\"loadType\":\"FileList\"}" }));

                using (new RemoteCommandManager(plugin.Service<SettingsManager>("settingsManager")))
                {
                    // The two masked commands succeed; the bot upload of the empty file gives 1.
                    Assert.Equal(new[] { 0, 0, 1 }, commands.Select(c => (int)cloud.WaitForReceived("/api/command/plugin/result/" + c["commandId"]).Single()["body"]["result"]));
                }

                foreach (var type in new[] { "GetLog", "GetStoplist" })
                {
                    var entries = cloud.Received(upload + type).Single()["files"].Single()["entries"].Select(e => (string)e["name"]).ToList();
                    Assert.Contains("cash-server.log", entries);
                    // The plug-in's own log is left out because the mask does not select it.
                    Assert.DoesNotContain("plugin-ObdatecQrPayment.log", entries);
                }
            }
        }

        [Fact]
        public void BillCheque_CarriesTheQrOfThePrechequeUrlAndOrder_AndNoneWhenOffOrWithNoUrl()
        {
            // Printing and the URL are set before the plug-in starts.
            using (var plugin = new PluginHarness(cloud, configure: s => { s.print_precheque = true; s.precheque_url = "https://pay.test/bill/"; }))
            {
                var tea = plugin.Front.Products.First(p => p.Name == "Tea");
                // The order goes on the section's first table, which the seed makes active, and
                // holds one tea.
                var created = plugin.Run("CREATE_ORDER", new { tableIds = new[] { plugin.Front.Sections[0].Tables[0].Id }, items = new[] { new { type = "Product", productId = tea.Id, amount = 1 } } });
                var orderId = Guid.Parse(created["data"].Value<string>("id"));

                // Raise gives the cheques the handlers built; exactly one is expected.
                var cheque = plugin.Front.Notifications.BillChequePrinting.Raise(orderId).Single();
                // The URL ends with a slash, so the order id is simply appended to it.
                Assert.Equal("https://pay.test/bill/" + orderId, (string)cheque.AfterFooter.Element("qrcode"));

                // The setting is read again at each raise, so changing it at run time is enough to
                // stop the cheque.
                PluginSettings.Default.print_precheque = false;
                Assert.Empty(plugin.Front.Notifications.BillChequePrinting.Raise(orderId));
                PluginSettings.Default.print_precheque = true;
                // An empty URL also gives no cheque, even with printing on.
                PluginSettings.Default.precheque_url = "";
                Assert.Empty(plugin.Front.Notifications.BillChequePrinting.Raise(orderId));
            }
        }
    }
}
