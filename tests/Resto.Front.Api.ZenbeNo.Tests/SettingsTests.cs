/*
 * Tests that settings fetched from the cloud by a code are applied on the main terminal, and that
 * the second terminal of the group gets them, all against one shared cloud server fixture. Each
 * harness built from the main one and its SecondTerminal plays the other terminal. Applied values
 * end up in the static PluginSettings.Default, so the tests read them from there. Log output is
 * checked by taking Watch.LogLength before an action and Watch.LogSince after it.
 */
using System;
using Resto.Front.Api.ZenbeNo.Setting;
using Xunit;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and never run in parallel, which matters
    /// because the settings are static and the cloud keeps state between tests.
    /// </summary>
    [Collection(CloudServerCollection.Name)]
    public class SettingsTests : IDisposable
    {
        private readonly CloudServerFixture cloud;

        public SettingsTests(CloudServerFixture cloud) => this.cloud = cloud;

        /// <summary>The cloud keeps the last connected settings per crm: leave none for later start-ups.</summary>
        public void Dispose()
        {
            // A code with null settings is registered and then connected, so the cloud replaces
            // what it kept for this crm.
            cloud.AddCode("100001", null);
            using (var plugin = new PluginHarness(cloud))
                plugin.Service<SettingsManager>("settingsManager").Connect("100001", out _);
        }

        [Fact]
        public void SettingsByCode_AreAppliedAndPushedToTheSecondTerminal_AndAnUnknownCodeGivesTheServiceMessage()
        {
            using (var main = new PluginHarness(cloud))
            using (new PluginHarness(main, main.Front.SecondTerminal))
            {
                var settings = main.Service<SettingsManager>("settingsManager");

                // An unknown code gives no response and an error message that quotes the code.
                Assert.Null(settings.Connect("999999", out var error));
                Assert.Contains("Код '999999' не найден", error);

                var response = settings.Connect("111111", out error);
                Assert.Null(error);
                // The log position is taken here so that LogSince sees only the lines written by
                // the apply and the push to the second terminal.
                var log = Watch.LogLength();
                settings.ApplyAndSyncMainTerminalSettings(response, main.Front.ViewManager);

                var s = PluginSettings.Default;
                // The expected text is the partner's name line and phone line joined by
                // Environment.NewLine.
                var text = "Партнёр: Тестовый ресторан" + Environment.NewLine + "Телефон: +7 700 000 00 01";
                Assert.Equal(text, s.text);
                Assert.Equal("http://cloud.test/qr/", s.precheque_url);
                Assert.True(s.print_precheque);
                Assert.Equal((true, "*3:00", 2, true, 500), (s.menu_upload_enabled, s.menu_upload_schedule, s.menu_upload_retries, s.stopList_push_enabled, s.stopList_push_debounce_ms));
                // Popups holds (title, message) pairs. The message is the success line, a blank
                // line, then the same text.
                Assert.Contains(("Obdatec настройка", "Настройки успешно получены" + Environment.NewLine + Environment.NewLine + text), main.Front.ViewManager.Popups);
                Assert.Contains("Got settings from main terminal: {\"precheque_url\":\"http://cloud.test/qr/\"", Watch.LogSince(log));

                // Settings without partner info give an empty text.
                cloud.AddCode("333333", new { obdatecQrPaymentUrl = "http://cloud.test/qr3/", obdatecPartnerInfo = new { } });
                // This code's partner info is an empty object, so the text becomes "" while the
                // URL is still applied.
                settings.ApplyAndSyncMainTerminalSettings(settings.Connect("333333", out _), main.Front.ViewManager);
                Assert.Equal(("", "http://cloud.test/qr3/"), (s.text, s.precheque_url));
            }
        }

        [Fact]
        public void StartUp_TheMainTerminalLoadsSettingsByCrm_AndTheSecondPullsThem()
        {
            // Connecting with 222222 makes the cloud keep those settings for the crm, and the next
            // harness loads them at start-up without calling Connect.
            using (var first = new PluginHarness(cloud))
                Assert.NotNull(first.Service<SettingsManager>("settingsManager").Connect("222222", out _));

            using (var main = new PluginHarness(cloud))
            {
                Assert.Equal(("http://cloud.test/pay/", 120, true), (PluginSettings.Default.precheque_url, PluginSettings.Default.paymentHoldTimeout, PluginSettings.Default.connect_to_socket));

                var log = Watch.LogLength();
                // Starting the second terminal pulls the main terminal's settings, and its log
                // shows the response JSON.
                using (new PluginHarness(main, main.Front.SecondTerminal))
                    Assert.Contains("GetSettingsResponse: {\"paymentHoldTimeout\":120,", Watch.LogSince(log));

                // With no main terminal in its group, the second terminal still starts and says why it got no settings.
                main.Front.Group.MainTerminal = null;
                // A new log position, so the earlier success line cannot satisfy the next
                // assertion.
                log = Watch.LogLength();
                using (new PluginHarness(main, main.Front.SecondTerminal))
                    Assert.Contains("Error while getting settings from main terminal", Watch.LogSince(log));
            }
        }
    }
}
