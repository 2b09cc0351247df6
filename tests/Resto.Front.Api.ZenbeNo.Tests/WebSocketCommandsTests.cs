/*
 * Runs each websocket command through PluginHarness.Run and checks the JSON reply, which has
 * success, data and errorCode, or checks what the fixture received. The fixture's Received records
 * persist across the tests in the collection. Tests therefore count a path's records before acting
 * and compare after. Each upload command is run twice: once in a harness with the feature off,
 * where nothing may be sent, then with it enabled and a debounce of 0. RunUntilStarted retries a
 * command that fails while the plug-in's own start-up send is still in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.StandIn;
using Xunit;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>The websocket commands that read the front or send what it holds: one test a command.</summary>
    [Collection(CloudServerCollection.Name)]
    public class WebSocketCommandsTests
    {
        private readonly CloudServerFixture cloud;

        public WebSocketCommandsTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void HealthCheck_AnswersTheVersionsAndCrmId()
        {
            // The constructor, which needs WPF, reads the file version before InitServices.
            ZenbeNo.FileVersion = FileVersionInfo.GetVersionInfo(typeof(ZenbeNo).Assembly.Location).FileVersion;
            using (var plugin = new PluginHarness(cloud))
            {
                var data = plugin.Run("HEALTH_CHECK", new { })["data"];

                Assert.Equal("1.0.128.63319", data.Value<string>("pluginVersion"));
                // The second version is whatever the front's integration reports, so the test
                // compares against that call and not a literal.
                Assert.Equal(plugin.Front.Integration.GetApplicationVersion(), data.Value<string>("iikoVersion"));
                Assert.Equal("1001", data.Value<string>("crmId"));
            }
        }

        [Fact]
        public void GetStations_ListsBothTerminalsOfTheGroup()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                // Each station is rendered as "id name address", with the main terminal first and
                // the second terminal after it.
                var stations = plugin.Run("GET_STATIONS", new { })["data"]["stations"];

                Assert.Equal(
                    new[] { $"{plugin.Front.MainTerminal.Id} Main terminal main-terminal.test", $"{plugin.Front.SecondTerminal.Id} Second terminal second-terminal.test" },
                    stations.Select(s => $"{s["id"]} {s["name"]} {s["address"]}"));
            }
        }

        [Fact]
        public void GetWaiters_ListsTheUsersOfTheConfiguredRolesByName_OrEveryUserWithoutRoles()
        {
            using (var plugin = new PluginHarness(cloud, configure: s => s.waiter_roles_names = "Waiter, cashier"))
            {
                // Aaron takes the first role of Users[1], so he matches a configured role even
                // though he was added after the harness started.
                plugin.Front.Users.Add(new User { Id = Guid.NewGuid(), Name = "Aaron", CellPhone = "+10000000035", Roles = { plugin.Front.Users[1].Roles[0] } });

                var waiters = plugin.Run("GET_WAITERS", new { })["data"]["waiters"];
                // The list is sorted by name, so Aaron, added last, comes first. Users without a
                // configured role, such as Administrator, are left out.
                Assert.Equal(new[] { "Aaron", "Anna", "Boris", "Clara" }, waiters.Select(w => w.Value<string>("name")));
                // waiters[1] is Anna, and her id is that of Users[1], so the id and phone come
                // from the front's user.
                Assert.Equal("+10000000032", waiters[1].Value<string>("phone"));
                Assert.Equal(plugin.Front.Users[1].Id.ToString(), waiters[1].Value<string>("id"));

                // Changing the static setting takes effect on the next run, and with no roles
                // every user is listed.
                PluginSettings.Default.waiter_roles_names = "";
                waiters = plugin.Run("GET_WAITERS", new { })["data"]["waiters"];
                Assert.Equal(new[] { "Aaron", "Administrator", "Anna", "Boris", "Clara" }, waiters.Select(w => w.Value<string>("name")));
            }
        }

        [Fact]
        public void GetTables_AnswersTheSectionWithItsTablesAndSchema()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var data = plugin.Run("GET_TABLES", new { })["data"];

                // The front has a single section, belonging to the harness's terminal group.
                var section = data["restaurantSections"].Single();
                Assert.Equal(plugin.Front.Sections[0].Id.ToString(), section.Value<string>("id"));
                Assert.Equal(plugin.Front.Group.Id.ToString(), section.Value<string>("terminalGroupId"));
                Assert.Equal("Main hall", section.Value<string>("name"));
                // Table 4 is deleted but still listed with isDeleted True, so deleted tables are
                // reported, not dropped.
                Assert.Equal(new[] { "1 Table 1 False", "2 Table 2 False", "3 Table 3 False", "4 Table 4 True" },
                    section["tables"].Select(t => $"{t["number"]} {t["name"]} {t["isDeleted"]}"));
                var schema = section["schema"];
                Assert.Equal(new[] { 800, 600, 3 }, new[] { schema.Value<int>("width"), schema.Value<int>("height"), schema.Value<int>("revision") });
                Assert.Equal("Bar", schema["markElements"].Single().Value<string>("text"));
                Assert.Equal("Arial", schema["markElements"][0]["font"].Value<string>("fontFamily"));
                // Table elements of the schema refer to the tables by id, in the same order as the
                // section's tables.
                Assert.Equal(plugin.Front.Sections[0].Tables.Select(t => t.Id.ToString()), schema["tableElements"].Select(e => e.Value<string>("tableId")));
                Assert.Equal(550, schema["rectangleElements"].Single().Value<double>("y"));
                Assert.Equal(128, schema["ellipseElements"].Single()["color"].Value<int>("g"));
            }
        }

        [Fact]
        public void UploadMenu_SendsTheMenuTree_OnlyWhenEnabled()
        {
            // This is a baseline count, since earlier tests may already have sent menus to this
            // path.
            var sent = cloud.Received("/api/menu/plugin").Count;
            using (var plugin = new PluginHarness(cloud))
            {
                // With upload disabled the command still answers success. The one-second sleep
                // gives any send time to arrive before checking that none did.
                Assert.True(RunUntilStarted(plugin, "UPLOAD_MENU"));
                Thread.Sleep(1000);
                Assert.Equal(sent, cloud.Received("/api/menu/plugin").Count);
            }

            // A debounce of 0 lets the send go out without delay, so the waits below stay short.
            using (var plugin = new PluginHarness(cloud, configure: s => { s.menu_upload_enabled = true; s.menu_upload_debounce_ms = 0; }))
            {
                // The menu is sent once at start (the cafe session is open), then on the request.
                Assert.True(RunUntilStarted(plugin, "UPLOAD_MENU"));
                // Two sends are awaited: one at start-up because the cafe session is open, and one
                // for the request, which is the last.
                var menus = cloud.WaitForReceived("/api/menu/plugin", sent + 2, 10);

                Assert.Equal(sent + 2, menus.Count);
                var request = menus.Last()["body"];
                Assert.Equal("UPLOAD_MENU", request.Value<string>("pluginMethod"));
                Assert.Equal("1001", request.Value<string>("crmId"));
                // data is itself a JSON string, parsed here. Names are looked for in quotes so
                // that they match whole string values.
                var tree = JToken.Parse(request.Value<string>("data")).ToString();
                Assert.All(new[] { "Drinks", "Food", "Coffee", "Tea", "Burger", "Margherita" }, name => Assert.Contains($"\"{name}\"", tree));
            }
        }

        [Fact]
        public void UploadStoplist_SendsTheStopList_OnlyWhenEnabled()
        {
            var sent = cloud.Received("/api/stoplist/plugin").Count;
            using (var plugin = new PluginHarness(cloud))
            {
                // Products[1] is put on the stop list with no size and amount 0, which a disabled
                // push must not send.
                plugin.Front.SetStopListAmount(plugin.Front.Products[1], null, 0);
                Assert.True(plugin.Run("UPLOAD_STOPLIST", new { }).Value<bool>("success"));
                Thread.Sleep(1000);
                Assert.Equal(sent, cloud.Received("/api/stoplist/plugin").Count);
            }

            using (var plugin = new PluginHarness(cloud, configure: s => { s.stopList_push_enabled = true; s.stopList_push_debounce_ms = 0; }))
            {
                var coffee = plugin.Front.Products[0];
                plugin.Front.SetStopListAmount(plugin.Front.Products[1], null, 0);
                // Coffee's first size gets amount 2, giving a second position with a size.
                plugin.Front.SetStopListAmount(coffee, ((ProductScale)coffee.Scale).Sizes[0], 2);

                Assert.True(plugin.Run("UPLOAD_STOPLIST", new { }).Value<bool>("success"));
                var stopLists = cloud.WaitForReceived("/api/stoplist/plugin", sent + 1, 10);

                Assert.Equal(sent + 1, stopLists.Count);
                // The stop list goes to its own host, compared without the port.
                Assert.Equal("cloud-stoplist.test", stopLists.Last().Value<string>("host").Split(':')[0]);
                var positions = stopLists.Last()["body"]["positions"];
                // For example, Tea has no size, so p["size"]?["Name"] is null and leaves two
                // spaces in "Tea  0". The ordinal-looking sort puts Coffee before Tea.
                Assert.Equal(new[] { "Coffee Small 2", "Tea  0" },
                    positions.Select(p => $"{p["product"]["Name"]} {p["size"]?["Name"]} {p.Value<decimal>("remainings")}").OrderBy(p => p));
            }
        }

        [Fact]
        public void GetLog_SendsTheDaysLogsToTheServiceUrlAndTheBot()
        {
            // The line is stamped with the current time, so that it falls in today's cash-server
            // log.
            File.AppendAllText(Path.Combine(Log.Folder, "cash-server.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}] INFO  cash server line{Environment.NewLine}");
            // A unique path per run means Received on it holds only this test's upload.
            var url = $"{cloud.BaseUrl}/upload/getlog-{Guid.NewGuid():N}";
            var bot = cloud.Received("/bot").Count;
            using (var plugin = new PluginHarness(cloud))
            {
                plugin.Front.Log.Info("a line of the plug-in log");

                // One of the requested names has no log file. The upload still succeeds and holds
                // only the cash-server log and the plug-in's own log.
                var result = plugin.Run("GET_LOG", new { date = DateTime.Today, logTypes = 1, logNames = new[] { "cash-server", "no-such-log" }, serviceOptions = new { url } });

                Assert.True(result.Value<bool>("success"), result.ToString());
                // The fixture records the upload under the URL's path with a trailing slash.
                var upload = cloud.Received(new Uri(url).AbsolutePath + "/").Single();
                Assert.Equal("PUT", upload.Value<string>("method"));
                Assert.Equal(new[] { "cash-server.log", "plugin-ObdatecQrPayment.log" }, upload["files"].Single()["entries"].Select(e => e.Value<string>("name")));
                // Besides the upload, exactly one message goes to the bot endpoint.
                Assert.Equal(bot + 1, cloud.Received("/bot").Count);
            }
        }

        [Fact]
        public void GetLogText_SendsTheLinesOfTheWindow_OrAnswersAnErrorWhenItHasNone()
        {
            var url = $"{cloud.BaseUrl}/upload/logtext-{Guid.NewGuid():N}";
            using (var plugin = new PluginHarness(cloud))
            {
                var marker = "log text marker " + Guid.NewGuid();
                // A unique marker proves that the uploaded text comes from this run's log lines.
                plugin.Front.Log.Info(marker);

                var result = plugin.Run("GET_LOG_TEXT", new { datetime = DateTime.Now, interval = 1, url });

                Assert.True(result.Value<bool>("success"), result.ToString());
                var upload = cloud.Received(new Uri(url).AbsolutePath + "/").Single();
                Assert.Equal("POST", upload.Value<string>("method"));
                Assert.Contains(marker, upload["body"].ToString());

                // A window two hours ahead holds no log lines, so the command fails with
                // INTERNAL_ERROR. Assert.Single then shows that no second upload was made.
                result = plugin.Run("GET_LOG_TEXT", new { datetime = DateTime.Now.AddHours(2), interval = 1, url });

                Assert.False(result.Value<bool>("success"));
                Assert.Equal("INTERNAL_ERROR", result.Value<string>("errorCode"));
                Assert.Single(cloud.Received(new Uri(url).AbsolutePath + "/"));
            }
        }

        /// <summary>
        /// A send by request waits for the one the plug-in starts at a cafe session's opening:
        /// runs the command until it is started, for 10 s at most.
        /// </summary>
        private static bool RunUntilStarted(PluginHarness plugin, string method)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Every retry sends the command again, and success false means the start-up send has
            // not finished.
            while (!plugin.Run(method, new { }).Value<bool>("success"))
            {
                // Past the deadline it returns false, so the caller's Assert.True fails instead of
                // the test hanging.
                if (DateTime.UtcNow > deadline)
                    return false;
                // Polling every 100 ms gives about a hundred tries before the 10 s deadline.
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
