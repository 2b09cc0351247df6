/*
 * Tests of when the plug-in uploads the menu and pushes the stop list: at start-up, when a cafe
 * session opens, on a schedule and after stop-list changes. They also check how a failed send
 * retries, and how Dispose and a newer send end the sends already running. Calls are read from the
 * shared fake server through Last and Since, which use the number "n" that the server gives each
 * recorded call, so a test sees only the calls made after its mark. Several tests point the cloud
 * URL at port 1 so that every attempt fails. The two concurrency tests swap the PluginContext log
 * for HeldLog, which stops send threads at a chosen warning, and they restore the front's log in
 * finally.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.ZenbeNo.MenuTransfer;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Stoplist;
using Xunit;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    [Collection(CloudServerCollection.Name)]
    public class MenuAndStoplistTests
    {
        private readonly CloudServerFixture cloud;

        public MenuAndStoplistTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void TheMenu_IsUploadedAtStartUp_OnCafeSessionOpening_AndWhenTheScheduleMatches()
        {
            // The scheduler checks at each minute start: start clear of a minute's end, match the next one.
            if (DateTime.Now.Second >= 50)
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            // A leading * replaces the first digit of the hour in the next minute's time; for
            // example, at 14:37 the pattern is *4:38.
            var pattern = "*" + DateTime.Now.AddMinutes(1).ToString("HH:mm", CultureInfo.InvariantCulture).Substring(1);
            // This marks the last menu call so far, so the counts below include only this test's
            // uploads.
            var before = Last("/api/menu/plugin");
            using (var plugin = new PluginHarness(cloud, configure: s =>
            {
                s.menu_upload_enabled = true;
                // A random delay and a debounce of zero let the start-up upload go at once.
                s.start_upload_random_delay_min = 0;
                s.menu_upload_debounce_ms = 0;
                s.menu_upload_schedule = pattern;
            }))
            {
                // The start-up upload is the first one.
                Assert.Single(Since("/api/menu/plugin", before, 1));
                plugin.Front.CloseCafeSession();
                // Closing and reopening the session triggers the second upload.
                plugin.Front.OpenCafeSession();
                Assert.Equal(2, Since("/api/menu/plugin", before, 2).Length);

                // Up to 75 s are allowed because the scheduled upload comes at the start of the
                // next minute, at most about a minute away after the wait above.
                var menus = Since("/api/menu/plugin", before, 3, 75);
                Assert.Equal(3, menus.Length);
                // Each upload's data is a JSON string that includes the seeded Coffee.
                Assert.All(menus, m => Assert.Contains("\"Name\":\"Coffee\"", (string)m["body"]["data"]));
            }
        }

        [Fact]
        public void AFailedMenuUpload_IsRetriedAfterTheRetryDelay()
        {
            var before = Last("/api/menu/plugin");
            // This marks the log length, so only lines written after this point are searched.
            var log = Watch.LogLength();
            // The service is out of reach at start-up: the start-up upload fails.
            using (var plugin = new PluginHarness(cloud, configure: s =>
            {
                // Setting by name; port 1 makes every request fail.
                s["cloudSettings_Url"] = "http://cloud.test:1";
                s.saved_websocket_server = "ws://cloud.test:1";
                s.menu_upload_enabled = true;
                s.menu_upload_retries = 3;
                s.menu_upload_retry_delay_sec = 2;
            }))
            {
                // The 2 s retry delay shows up in the log as 00:00:02.
                Assert.True(Watch.Until(() => Watch.LogSince(log).Contains("Wait 00:00:02 ms before next attempt to send menu")));
                PluginSettings.Default["cloudSettings_Url"] = cloud.BaseUrl;
                // After the URL points back to the fake server, the WebSocket address is fetched
                // again.
                plugin.Service<SettingsManager>("settingsManager").GetAndUpdateWebSocketServerAddress();

                Assert.Single(Since("/api/menu/plugin", before, 1));
                // The first attempt failed and the second of three succeeded; the start-up send is
                // logged under CafeSessionOpened.
                Assert.Contains("Menu sent successfully by 'CafeSessionOpened' on 2/3 attempt", Watch.LogSince(log));
            }
        }

        [Fact]
        public void StopListChanges_ArePushedDebounced_OnlyAfterTheOpeningSend()
        {
            var before = Last("/api/stoplist/plugin");
            using (var plugin = new PluginHarness(cloud, configure: s =>
            {
                s.stopList_push_enabled = true;
                s.stopList_push_debounce_ms = 300;
                s.start_upload_random_delay_min = 0;
            }))
            {
                var products = plugin.Front.Products;
                // Tea is stopped with a null size and amount 0 before the session opens.
                plugin.Front.SetStopListAmount(products.First(p => p.Name == "Tea"), null, 0);
                plugin.Front.OpenCafeSession();
                // The opening send carries the stop list as it stands, which is only Tea.
                var opening = Since("/api/stoplist/plugin", before, 1).Single();
                Assert.Equal(new[] { "Tea" }, opening["body"]["positions"].Select(p => (string)p["product"]["Name"]));

                plugin.Front.SetStopListAmount(products.First(p => p.Name == "Burger"), null, 0);
                // A null amount takes Tea off the list; both changes fall inside one 300 ms
                // debounce.
                plugin.Front.SetStopListAmount(products.First(p => p.Name == "Tea"), null, null);
                // 1.5 s leaves room for the debounce and the push.
                Thread.Sleep(1500);
                var pushes = Since("/api/stoplist/plugin", before, 2);
                // Two pushes are expected: the opening one and a single debounced one for both
                // changes.
                Assert.Equal(2, pushes.Length);
                // The port is split off, so only the host is compared.
                Assert.Equal("cloud-stoplist.test", ((string)pushes[1]["host"]).Split(':')[0]);
                // The debounced push carries Burger only, because Tea was taken off.
                Assert.Equal(new[] { "Burger" }, pushes[1]["body"]["positions"].Select(p => (string)p["product"]["Name"]));
            }
        }

        [Fact]
        public void Dispose_ReturnsOnlyAfterTheMenuAndStopListSendsInProgressHaveEnded()
        {
            var log = Watch.LogLength();
            // The service is out of reach: each send fails at once and waits to retry.
            using (var plugin = new PluginHarness(cloud, configure: s =>
            {
                s["cloudSettings_Url"] = "http://cloud.test:1";
                s.saved_websocket_server = "ws://cloud.test:1";
                // The chained assignment sets both debounces to 0.
                s.menu_upload_debounce_ms = s.stopList_push_debounce_ms = 0;
            }))
            {
                // The start-up send, with the upload off, lets sends on request go once it has ended.
                var menu = plugin.Service<MenuTransferProcessor>("menuTransferProvider");
                // Sends on request wait for the start-up send, so the test waits until it has
                // ended.
                Assert.True(Watch.Until(() => StartUpSendEnded(menu)));
                // Both features are turned on only after start-up, so nothing else sends
                // meanwhile.
                PluginSettings.Default.menu_upload_enabled = PluginSettings.Default.stopList_push_enabled = true;
                var stoplist = plugin.Service<StoplistPushProcessor>("stoplistProvider");
                // Both requests have to be accepted.
                Assert.True(menu.TrySendMenu(out _) && stoplist.TrySendStoplist(out _));
                // Each send has failed once and is waiting to retry.
                Assert.True(Watch.Until(() => Watch.LogSince(log).Contains("before next attempt to send menu") && Watch.LogSince(log).Contains("before next attempt to send stoplist")));

                // Both sends are held where they log their cancelled retry wait.
                var held = new HeldLog(plugin.Front.Log, "send delay cancelled", 2);
                // From here on, every log call of the plug-in goes through the HeldLog.
                PluginContext.Setup(PluginContext.Operations, PluginContext.Notifications, held, PluginContext.Integration);
                try
                {
                    // Dispose runs on pool threads, because each call blocks until its send has
                    // ended and the sends will be held in Warn.
                    var disposing = new[] { Task.Run(() => stoplist.Dispose()), Task.Run(() => menu.Dispose()) };
                    // The countdown of 2 reaches zero once both sends are held.
                    Assert.True(held.Reached.Wait(TimeSpan.FromSeconds(15)));
                    // WaitAny gives -1 on timeout; a value of 0 or more would mean one Dispose
                    // finished while its send was held.
                    Assert.False(Task.WaitAny(disposing, 500) >= 0, "Dispose returned while its send was still running");
                    held.Release.Set();
                    // Once released, both Dispose calls have to end within 15 s.
                    Assert.True(Task.WaitAll(disposing, 15000));
                }
                finally
                {
                    // Setting it again in finally frees any held thread if an assertion failed;
                    // setting twice is harmless.
                    held.Release.Set();
                    // The front's log is put back, so later tests are not held.
                    PluginContext.Setup(PluginContext.Operations, PluginContext.Notifications, plugin.Front.Log, PluginContext.Integration);
                }
            }
        }

        [Fact]
        public void ANewerSend_EndsTheRetriesOfTheMenuAndStopListSendsCaughtInTheirAttempt()
        {
            var log = Watch.LogLength();
            // The service is out of reach: each attempt fails and waits 1 s to retry.
            using (var plugin = new PluginHarness(cloud, configure: s =>
            {
                s["cloudSettings_Url"] = "http://cloud.test:1";
                s.saved_websocket_server = "ws://cloud.test:1";
                // Debounces and the start-up delay are all set to 0 through one chained
                // assignment.
                s.menu_upload_debounce_ms = s.stopList_push_debounce_ms = s.start_upload_random_delay_min = 0;
                // The retry delay is 1 s, so a second attempt would come soon after release.
                s.menu_upload_retry_delay_sec = s.stopList_push_retry_delay_sec = 1;
            }))
            {
                // Requests wait for the menu's session-opened send at start-up: it sets its flag after its log line, then leaves its lock.
                // The stop list makes none here (with the menu upload off it waits for the next session opening).
                var menu = plugin.Service<MenuTransferProcessor>("menuTransferProvider");
                Assert.True(Watch.Until(() => StartUpSendEnded(menu)));
                PluginSettings.Default.menu_upload_enabled = PluginSettings.Default.stopList_push_enabled = true;
                // The sends on request are held after their first attempt while the opening sends start.
                var held = new HeldLog(plugin.Front.Log, "by 'Request' on 1/", 2);
                PluginContext.Setup(PluginContext.Operations, PluginContext.Notifications, held, PluginContext.Integration);
                try
                {
                    Assert.True(menu.TrySendMenu(out _)
                        && plugin.Service<StoplistPushProcessor>("stoplistProvider").TrySendStoplist(out _));
                    // Both request sends have logged attempt 1 and are held.
                    Assert.True(held.Reached.Wait(TimeSpan.FromSeconds(15)));
                    plugin.Front.CloseCafeSession();
                    // Reopening the session starts the newer, session-opened sends while the older
                    // ones are held.
                    plugin.Front.OpenCafeSession();
                    // Both opening sends have started their first attempt.
                    Assert.True(Watch.Until(() => Watch.LogSince(log).Contains("send menu by 'CafeSessionOpened' on 1/") && Watch.LogSince(log).Contains("send stoplist by 'CafeSessionOpened' on 1/")));
                    held.Release.Set();
                    // Four seconds is well past the 1 s retry delay, so a request send that still
                    // retried would have logged attempt 2 by then.
                    Assert.False(Watch.Until(() => Watch.LogSince(log).Contains("by 'Request' on 2/"), 4), "An earlier send kept retrying beside the newer one");
                }
                finally
                {
                    held.Release.Set();
                    PluginContext.Setup(PluginContext.Operations, PluginContext.Notifications, plugin.Front.Log, PluginContext.Integration);
                }
            }
        }

        /// <summary>Whether the menu's session-opened send set its flag, which requests wait for, and no send holds its lock any more.</summary>
        private static bool StartUpSendEnded(MenuTransferProcessor menu)
        {
            // Reads a private field by reflection; a renamed field gives a null FieldInfo and so a
            // NullReferenceException.
            object Field(string name) => typeof(MenuTransferProcessor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
            // CurrentReadCount counts the threads in read mode, so 0 means no send is inside the
            // lock.
            return (bool)Field("_cafeSessionOpenedMenuTransfered") && ((ReaderWriterLockSlim)Field("_sendLock")).CurrentReadCount == 0;
        }

        /// <summary>The front's log, holding each thread that writes a warning with the given text until released.</summary>
        private sealed class HeldLog : ILog
        {
            private readonly ILog log;
            private readonly string text;
            /// <summary>
            /// It starts at count and goes down once for each matching warning.
            /// </summary>
            public readonly CountdownEvent Reached;
            /// <summary>
            /// A manual-reset event: once set, it lets every held thread and every later one pass.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            public HeldLog(ILog log, string text, int count) => (this.log, this.text, Reached) = (log, text, new CountdownEvent(count));

            public void Info(string message) => log.Info(message);
            public void Error(string message) => log.Error(message);
            public void Error(string message, Exception exception) => log.Error(message, exception);

            public void Warn(string message)
            {
                // The warning is forwarded before the thread blocks, so the tests' log watches
                // already see it.
                log.Warn(message);
                // This is an ordinal substring match, so case matters.
                if (message.Contains(text))
                {
                    // With more matches than count, Signal on a spent CountdownEvent throws
                    // InvalidOperationException.
                    Reached.Signal();
                    // Blocks the writing thread, which is the send, until Release is set.
                    Release.Wait();
                }
            }
        }

        /// <summary>The number of the last call under path so far.</summary>
        private int Last(string path) => cloud.Received(path).Select(r => (int)r["n"]).DefaultIfEmpty(0).Max();

        /// <summary>Calls under path after the one numbered after, waited for until there are count (bounded).</summary>
        private JToken[] Since(string path, int after, int count, int timeoutSeconds = 15)
        {
            JToken[] calls = null;
            // The result of Until is ignored; on timeout the calls found so far are returned,
            // fewer than count, and the caller's assertion fails.
            Watch.Until(() => (calls = cloud.Received(path).Where(r => (int)r["n"] > after).ToArray()).Length >= count, timeoutSeconds);
            return calls;
        }
    }
}
