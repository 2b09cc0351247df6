/*
 * Tests the plug-in's websocket against the cloud fixture. It checks the ids and token claims sent
 * on connect, the replies to commands, and the HTTP callback of the last reply once the socket is
 * closed. It also checks the fall-back to the default server. NewSocket assembles a Websocket from
 * the harness's services. The fixture records each connection and relays commands, so a test
 * asserts on what the fixture saw. Entry.FileVersion is a static, set before connecting because
 * the connection query carries it as version.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.MenuTransfer;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Stoplist;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.ZenbeNo.WebSocket;
using Xunit;
using Entry = Resto.Front.Api.ZenbeNo.ZenbeNo;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    [Collection(CloudServerCollection.Name)]
    public class SocketTests
    {
        private readonly CloudServerFixture cloud;

        public SocketTests(CloudServerFixture cloud) => this.cloud = cloud;

        /// <summary>The plug-in's socket, built from the services as ZenbeNo's constructor does.</summary>
        internal static Websocket NewSocket(PluginHarness plugin) =>
            new Websocket(plugin.Service<SettingsManager>("settingsManager"), plugin.Service<TroubleManager>("troubleManager"),
                plugin.Commands, plugin.Service<MenuTransferProcessor>("menuTransferProvider"), plugin.Service<StoplistPushProcessor>("stoplistProvider"));

        [Fact]
        public async Task Socket_ConnectsWithIdsAndToken_AnswersCommands_AndResendsTheLastReplyAfterClosing()
        {
            // As the constructor does before InitServices.
            Entry.FileVersion = FileVersionInfo.GetVersionInfo(typeof(Entry).Assembly.Location).FileVersion;
            using (var plugin = new PluginHarness(cloud))
            using (var socket = NewSocket(plugin))
            {
                // The order is department, group, crm. The same three values are expected under
                // camelCase keys in the query and under snake_case keys in the token claims.
                var ids = new[] { plugin.Front.Restaurant.DepartmentId.ToString(), plugin.Front.Group.Id.ToString(), "1001" };

                // The socket reports success, and the fixture must also see the connection arrive
                // within its wait.
                Assert.True(await socket.InitSocketAsync() && cloud.WaitForConnection(10));
                var connection = cloud.Connection();
                Assert.Equal(ids, new[] { "organizationId", "terminalId", "crmId" }.Select(k => (string)connection["query"][k]));
                Assert.Equal(ids, new[] { "organization_id", "terminal_id", "crm_id" }.Select(k => (string)connection["claims"][k]));
                Assert.Equal(Entry.FileVersion, (string)connection["query"]["version"]);

                var health = cloud.Command(new { pluginMethod = "HEALTH_CHECK", crmId = "1001" });
                Assert.True((bool)health["success"], health.ToString());
                Assert.Equal("1.0.128.63319", (string)health["data"]["pluginVersion"]);
                Assert.Equal("1001", (string)health["data"]["crmId"]);

                // A method the plug-in does not know is answered with success false and
                // INVALID_INPUT rather than being ignored.
                var unknown = cloud.Command(new { pluginMethod = "NO_SUCH_METHOD" });
                Assert.False((bool)unknown["success"]);
                Assert.Equal("INVALID_INPUT", (string)unknown["errorCode"]);

                // Close is non-public, so reflection is used here to drop the socket the way the
                // plug-in itself would.
                typeof(Websocket).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(socket, null);
                Assert.NotEqual(WebSocketState.Open, socket.State);
                // With the socket no longer open, the last reply goes to the callback endpoint
                // over HTTP. It is matched to the unknown command's reply by id and carries the
                // crm in its claims.
                await socket.SendCallbackIfRequired();
                var callback = cloud.Received("/api/operation/plugin/callback").SingleOrDefault(r => (string)r["body"]["id"] == (string)unknown["id"]);
                Assert.NotNull(callback);
                Assert.Equal("INVALID_INPUT", (string)callback["body"]["errorCode"]);
                Assert.Equal("1001", (string)callback["claims"]["crm_id"]);
            }
        }

        [Fact]
        public async Task Socket_WithNoSavedAddressAndNoCloudAnswer_ConnectsToTheDefaultServer()
        {
            using (var plugin = new PluginHarness(cloud, configure: s =>
                   {
                       // An empty saved address, together with a settings URL the fixture does not
                       // answer, leaves the socket with no address but the default one.
                       s.saved_websocket_server = "";
                       s["cloudSettings_Url"] = cloud.BaseUrl + "/no-cloud-settings";
                   }))
            using (var socket = NewSocket(plugin))
            {
                // The expected default here is the fixture's WebSocketUrl, and the socket must
                // also connect to it.
                Assert.Equal(cloud.WebSocketUrl, socket.Server);
                Assert.True(await socket.InitSocketAsync() && cloud.WaitForConnection(10));
            }
        }
    }
}
