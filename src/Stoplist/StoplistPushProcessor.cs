/*
 * Pushes the host's stop list, the products with their remaining amounts, to the server, and does
 * so on the main terminal only. The first push of a cafe session comes either from session opening
 * or, when menu upload is on, from the menu processor's session-opened MenuSended event.
 * Remaining-amount change events are pushed only after that first attempt, and both change events
 * and manual requests are debounced by a replaceable timer when a debounce interval is set. Each
 * send runs on a pool thread under a read lock, takes a fresh snapshot and retries with capped
 * exponential backoff. A newer send cancels an older send's retry loop through the shared
 * cancellation source, and Dispose waits on the write lock for sends in progress.
 */
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Json;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.MenuTransfer;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Models;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Stoplist.Enums;
using Resto.Front.Api.ZenbeNo.Stoplist.Models;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Enums;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.Stoplist
{
    public class StoplistPushProcessor : IDisposable
    {
        #region Fields

        private static readonly PluginLogger _logger = new PluginLogger(nameof(StoplistPushProcessor));

        /// <summary>
        /// Organization and CRM ids are read once at construction and are null when there is no
        /// host restaurant.
        /// </summary>
        private readonly string _organizationId;
        private readonly string _crmId;
        private readonly string _terminalId;
        /// <summary>
        /// Gates every push: off the main terminal the constructor subscribes to nothing and
        /// TrySendStoplist refuses.
        /// </summary>
        private readonly bool _isMainTerminal;
        private readonly StoplistClient _client;

        private const string STOPLIST_FILE_NAME = "stoplist.json";
        private readonly string _filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), STOPLIST_FILE_NAME);

        /// <summary>
        /// The pending debounce timer; it is swapped only with Interlocked.Exchange, so at most one
        /// stays armed.
        /// </summary>
        private Timer _delayedSendTimer;
        /// <summary>
        /// Cancellation source of the newest send's retry loop; each new send replaces it and
        /// cancels the old one.
        /// </summary>
        private CancellationTokenSource _sendCts = new CancellationTokenSource();

        /// <summary>
        /// A stack, so subscriptions are disposed in the reverse of the order they were made.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        private readonly MenuTransferProcessor _menuTransferProcessor;
        /// <summary>
        /// Set once a session-opened send finishes and cleared on session closing. While set,
        /// repeat session-opened pushes are refused; while clear, change-event pushes are refused.
        /// </summary>
        private bool _cafeSessionOpenedStoplistSended;

        /// <summary>
        /// 0 while live, 1 while Dispose runs, 2 once disposed; reset to 0 if Dispose throws.
        /// </summary>
        private int _disposeState;

        /// <summary>
        /// Held for reading by each send and taken for writing by Dispose, which so returns only
        /// after the sends in progress have ended.
        /// </summary>
        private readonly ReaderWriterLockSlim _sendLock = new ReaderWriterLockSlim();
        #endregion Fields

        #region Constructors
        public StoplistPushProcessor(IPaymentServiceAddressProvider serviceAddressProvider, MenuTransferProcessor menuTransferProcessor)
        {
            _client = new StoplistClient(serviceAddressProvider);

            // get data
            _organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            _crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            _terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            _menuTransferProcessor = menuTransferProcessor;

            _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;

            // Returning before any subscription means a non-main terminal never reacts to session
            // or stop-list events.
            if (!_isMainTerminal)
            {
                _logger.Info($"Stop list push is disabled on non-main terminal");
                return;
            }

            // With menu upload enabled, the session-opened push follows the menu processor's event
            // rather than session opening, so the stop list is sent after that menu upload.
            if (_menuTransferProcessor != null && _menuTransferProcessor.MenuUploadEnabled)
            {
                _menuTransferProcessor.MenuSended += MenuTransferProcessor_MenuSended;
            }
            else
            {
                // subscribe events
                _subscriptions.Push(PluginContext.Notifications.CafeSessionOpening
                        .Subscribe(OnCafeSessionOpening));
            }

            // The closing handler clears the session flag, so the next session's opening push is
            // allowed again.
            _subscriptions.Push(PluginContext.Notifications.CafeSessionClosing
                .Subscribe(OnCafeSessionClosing));

            _subscriptions.Push(PluginContext.Notifications
                .StopListProductsRemainingAmountsChanged
                .Subscribe(StoplistProductsRemainingAmountsChanged));

            _logger.Info($"Init with settings: "
                + $"{nameof(Properties.Settings.Default.stopList_push_enabled)}={Properties.Settings.Default.stopList_push_enabled}, "
                + $"{nameof(Properties.Settings.Default.stopList_push_debounce_ms)}={Properties.Settings.Default.stopList_push_debounce_ms}, "
                + $"{nameof(Properties.Settings.Default.stopList_push_retries)}={Properties.Settings.Default.stopList_push_retries}, "
                + $"{nameof(Properties.Settings.Default.stopList_push_retry_delay_sec)}={Properties.Settings.Default.stopList_push_retry_delay_sec}, "
                + $"{nameof(Properties.Settings.Default.stopList_push_max_retry_delay_sec)}={Properties.Settings.Default.stopList_push_max_retry_delay_sec}, "
                + $"{nameof(Properties.Settings.Default.stopList_push_retry_backoff_multiplier)}={Properties.Settings.Default.stopList_push_retry_backoff_multiplier}");
        }

        /// <summary>
        /// Menu uploads for other reasons do not trigger a push.
        /// </summary>
        private void MenuTransferProcessor_MenuSended(object sender, MenuSendEventArgs e)
        {
            if (e.reason == MenuTransferReason.CafeSessionOpened)
                TrySendStoplist(StopListPushReason.CafeSessionOpened, out _);
        }

        private void ChangeStopListPushEnabledSettings(bool enabled)
        {
            bool valOnStart = Properties.Settings.Default.stopList_push_enabled;
            var operationUser = PluginContext.Operations.GetCurrentUser();
            if (enabled != valOnStart)
            {
                string message = $"{{0}} settings: Value changed from {{1}} to {{2}} by {{3}} (id: {{4}})"
                    .FormatWith(nameof(Properties.Settings.Default.stopList_push_enabled), valOnStart, enabled, operationUser?.Name, operationUser?.Id);
                _logger.Info(message);
                IEditSession editSession = PluginContext.Operations.CreateEditSession();
                editSession.CreateJournalEvent("Resto.Front.Api.ZenbeNo", Resto.Front.Api.Data.JournalEvents.Severity.Operational, message);
                PluginContext.Operations.SubmitChanges(editSession, CredentialsHelper.GetCredentials());

                Properties.Settings.Default.stopList_push_enabled = enabled;
                SettingsSaver.SafeSaveSettings();
                PluginContext.Operations.AddNotificationMessage($"ObdatecQR: передача стоплиста {(Properties.Settings.Default.stopList_push_enabled ? "активирована" : "деактивирована")}", "ObdatecQR", null);
            }
        }

        private void OnCafeSessionOpening((IReceiptPrinter printer, IViewManager winManager) tuple)
        {
            // Runs off the notification thread, so the optional wait below does not hold up
            // session opening.
            Task.Run(async () =>
            {
                if (Properties.Settings.Default.start_upload_random_delay_min > 0)
                {
                    var random = new Random();
                    // Spreads terminals' first pushes over the configured minutes. For example a
                    // setting of 2 gives 120000, and the wait is 1 to 119999 ms, since the upper
                    // bound is exclusive.
                    int randomInterval = random.Next(1, (Properties.Settings.Default.start_upload_random_delay_min * 60 * 1000)); // random interval in milliseconds

                    _logger.Info($"Wait random interval before send stoplist: {TimeSpan.FromMilliseconds(randomInterval):mm\\:ss}");

                    await Task.Delay(randomInterval);
                }

                TrySendStoplist(StopListPushReason.CafeSessionOpened, out _);
            });
        }

        private void OnCafeSessionClosing((IReceiptPrinter printer, IViewManager winManager) tuple)
        {
            _logger.InfoCallerOnly(nameof(OnCafeSessionClosing));
            // Until the next session-opened push, change events are refused by TrySendStoplist.
            _cafeSessionOpenedStoplistSended = false;
        }

        private void StoplistProductsRemainingAmountsChanged(VoidValue value)
        {
            TrySendStoplist(StopListPushReason.Event, out _);
        }
        #endregion Constructors

        /// <summary>
        /// Возвращает позиции в стоплисте
        /// </summary>
        public StoplistSnapshot GetStoplistSnapshot()
        {
            // Reads the host's current remaining amounts and turns each entry into a DTO; the
            // timestamp is taken in UTC.
            var remainingAmounts = PluginContext.Operations.GetStopListProductsRemainingAmounts();

            return new StoplistSnapshot
            {
                data = remainingAmounts.Select(x => new StoplistPositionDto
                {
                    product = MenuProductDto.From(x.Key.Product),
                    size = x.Key.ProductSize,
                    remainings = x.Value,
                }).ToArray(),
                timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Отправляет стоплист на сервер
        /// </summary>
        private void SendStoplistInternal(StopListPushReason reason)
        {
            // A read lock lets several sends run at once, while Dispose's write lock waits for all
            // of them.
            _sendLock.EnterReadLock();
            try
            {
                // A send that starts once Dispose has begun does nothing.
                if (_disposeState != 0)
                {
                    return;
                }

                // Any send, timer-driven or not, clears the pending debounce timer, because this
                // send takes a fresh snapshot that already includes the changes the timer was
                // waiting for.
                var debounceTimer = Interlocked.Exchange(ref _delayedSendTimer, null);
                debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                debounceTimer?.Dispose();

                // The setting is checked when the send runs, so a debounced send honours a change
                // made during the wait.
                if (!Properties.Settings.Default.stopList_push_enabled)
                {
                    _logger.Info($"Stoplist push is disabled, skip sending stoplist");
                    return;
                }

                StoplistSnapshot stoplistToSend = GetStoplistSnapshot();
                if (stoplistToSend == null)
                {
                    _logger.Info($"Stoplist push failed. Stoplist is null");
                    return;
                }

                SendStoplistInternalWithRetries(stoplistToSend, reason);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on send stoplist to server", ex);
            }
            finally
            {
                // Runs in finally, so the flag is set after any session-opened attempt, including
                // one skipped here because push is disabled or the processor is disposing, and one
                // that failed.
                if (reason == StopListPushReason.CafeSessionOpened)
                    _cafeSessionOpenedStoplistSended = true;
                _sendLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Retries one snapshot until it succeeds, gets a client-error status, runs out of attempts
        /// or is cancelled. Returns true only on success.
        /// </summary>
        private bool SendStoplistInternalWithRetries(StoplistSnapshot stoplistSnapshot, StopListPushReason reason)
        {
            if (stoplistSnapshot == null) throw new ArgumentNullException(nameof(stoplistSnapshot));

            // Cancels the token an earlier send checks and may be waiting on, so its backoff delay
            // throws or its next check ends that loop with false. Only the newest snapshot keeps
            // retrying.
            var sendCts = new CancellationTokenSource();
            var oldSendCts = Interlocked.Exchange(ref _sendCts, sendCts);
            oldSendCts?.Cancel();
            oldSendCts?.Dispose();

            int retryCount = 0;
            int delay = 0;

            while (true)
            {
                // Counted before the attempt, so the first attempt is number 1 in the logs and in
                // the backoff exponent.
                retryCount++;
                try
                {
                    if (sendCts.IsCancellationRequested)
                        return false;

                    var model = new AddStoplistRequest
                    {
                        id = Guid.NewGuid(),
                        positions = stoplistSnapshot.data,
                        timestamp = stoplistSnapshot.timestamp,
                        pluginMethod = "UPLOAD_STOPLIST",
                        crmId = _crmId,
                        organizationId = _organizationId,
                        terminalId = _terminalId,
                        pluginModuleId = ZenbeNo.MODULE_ID.ToString(),
                        pluginName = "Resto.Front.Api.ZenbeNo"
                    };

                    var response = _client.SendStopList(model, out var statusCode);
                    // Success needs both the status check and the body's success flag. A null body
                    // with a success status throws here, and the catch below counts that as a
                    // failed attempt.
                    if (statusCode.IsSuccess() && response.success)
                    {
                        _logger.Info($"Stoplist sent successfully by '{reason}' on {retryCount}/{Properties.Settings.Default.stopList_push_retries} attempt");
                        return true;
                    }
                    else if (statusCode.IsClientError())
                    {
                        _logger.Error($"Failed to send stoplist by '{reason}' on {retryCount}/{Properties.Settings.Default.stopList_push_retries} attempt, status code: {statusCode}");
                        return false;                        
                    }
                    else
                    {
                        _logger.Warn($"Failed to send stoplist by '{reason}' on {retryCount}/{Properties.Settings.Default.stopList_push_retries} attempt, status code: {statusCode}, description: {response?.description ?? "<NULL>"}");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error on sending stoplist by '{reason}' on {retryCount}/{Properties.Settings.Default.stopList_push_retries} attempt", e);
                }

                if (sendCts.IsCancellationRequested)
                    return false;

                // The setting is the total number of attempts: with 3, attempts 1, 2 and 3 are
                // made. A value of 0 or less allows only the first attempt.
                if (retryCount >= Properties.Settings.Default.stopList_push_retries)
                {
                    return false;
                }

                // wait next attempt

                int backoff = Properties.Settings.Default.stopList_push_retry_backoff_multiplier > 0
                    ? (int)Math.Pow(Properties.Settings.Default.stopList_push_retry_backoff_multiplier, retryCount - 1)
                    : 1; // multiplier  ^ (number of retry - 1)
                int calculatedDelay = backoff * Properties.Settings.Default.stopList_push_retry_delay_sec * 1000;
                int maxDelay = Properties.Settings.Default.stopList_push_max_retry_delay_sec * 1000;
                // A cap of 0 or less means no cap.
                delay = maxDelay > 0
                    ? Math.Min(maxDelay, calculatedDelay)
                    : calculatedDelay;
                try
                {
                    _logger.Info($"Wait {TimeSpan.FromMilliseconds(delay)} ms before next attempt to send stoplist");
                    // Blocks this pool thread. Cancellation by a newer send or by Dispose makes
                    // the wait throw, and the catch ends the loop.
                    Task.Delay(delay, sendCts.Token)
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception e)
                {
                    _logger.Warn($"Stoplist send delay cancelled", e);
                    return false;
                }
            }
        }

        #region API

        /// <summary>
        /// Отправить стоплист на сервер Obdatec
        /// </summary>
        /// <param name="description">выходное сообщение (описание успешной операции или текст ошибки)</param>
        /// <returns>Результат операции</returns>
        public bool TrySendStoplist(out string description)
        {
            // Manual request path; true means the send was scheduled, not that the server accepted
            // it.
            return TrySendStoplist(StopListPushReason.Request, out description);
        }

        private bool TrySendStoplist(StopListPushReason reason, out string description)
        {
            if (!_isMainTerminal)
            {
                _logger.Info($"Stop list push is disabled on non-main terminal");
                description = $"Stop list push is disabled on non-main terminal";
                return false;
            }

            _logger.Info($"Try send stop list by reason: {reason}");

            description = string.Empty;

            // Allows at most one session-opened push per session.
            if (reason == StopListPushReason.CafeSessionOpened && _cafeSessionOpenedStoplistSended)
            {
                description = $"Stoplist by '{StopListPushReason.CafeSessionOpened}' was already sent";
                _logger.Info(description);
                return false;
            }

            if (reason == StopListPushReason.Event && !_cafeSessionOpenedStoplistSended)
            {
                description = $"Menu by '{StopListPushReason.CafeSessionOpened}' was not sent. Skip send stoplist by '{reason}'";
                _logger.Info(description);
                return false;
            }

            // Session-opened pushes are never debounced. For the others, each call replaces the
            // timer, so a burst collapses into one send debounce_ms after the last call. With 2000
            // ms and calls at 0, 500 and 1200 ms, one send runs at 3200 ms, and it uses the reason
            // of the last call.
            if (reason != StopListPushReason.CafeSessionOpened && Properties.Settings.Default.stopList_push_debounce_ms > 0)
            {
                // The timer that the exchange takes out is the one stopped, so a timer set by a
                // concurrent call is never left running.
                var previousTimer = Interlocked.Exchange(ref _delayedSendTimer, new Timer(_ =>
                {
                    SendStoplistInternal(reason);
                }, null, Properties.Settings.Default.stopList_push_debounce_ms, Timeout.Infinite));
                previousTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                previousTimer?.Dispose();

                description = $"Send stop list delayed by debounce settings for {Properties.Settings.Default.stopList_push_debounce_ms} ms, waiting for possible new changes";
                _logger.Info(description);
                return true;
            }
            else
            {
                // Fire-and-forget on the thread pool; description stays empty.
                _ = Task.Run(() => SendStoplistInternal(reason));
                return true;
            }
        }

        /// <summary>
        /// Сохранить файл со стоплистом в каталог плагина
        /// </summary>
        private int SaveStoplistToFile(StoplistSnapshot stoplistSnapshot)
        {
            // Writes the snapshot as JSON to the plugin's data folder and returns the size of the
            // written file in bytes.
            if (stoplistSnapshot == null) throw new ArgumentNullException(nameof(stoplistSnapshot));
            if (string.IsNullOrEmpty(_filePath)) throw new ArgumentException(nameof(_filePath));

            JsonFileHelper.SerilizeToFile(_filePath, stoplistSnapshot, false, JsonSettings.Default, true);
            return (int)new FileInfo(_filePath).Length;
        }

        #endregion API

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            //// см. https://learn.microsoft.com/en-us/dotnet/standard/design-guidelines/dispose-pattern
            try
            {
                // Only the first caller moves the state from 0 to 1; any concurrent or later call
                // returns at once.
                if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0) return;

                if (disposing)
                {
                    // Sends that start from here on see a non-zero state and exit without doing
                    // anything.
                    DisposeManagedResources();
                }

                DisposeUnmanagedResources();

                Interlocked.Exchange(ref _disposeState, 2);
            }
            catch (Exception ex)
            {
                _logger.Error("Erron on dispose", ex);
                // Going back to 0 lets a later Dispose call try again.
                Interlocked.Exchange(ref _disposeState, 0);
            }
        }

        /// <summary>
        /// The order matters: the timer is stopped, retries are cancelled and the client is closed
        /// first, so that sends in progress end quickly before the write lock below is taken.
        /// </summary>
        protected virtual void DisposeManagedResources()
        {
            if (_menuTransferProcessor != null)
            {
                _menuTransferProcessor.MenuSended -= MenuTransferProcessor_MenuSended;
            }

            _delayedSendTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _delayedSendTimer?.Dispose();

            // Wakes any backoff wait, which then throws and ends its retry loop.
            _sendCts?.Cancel();
            _sendCts?.Dispose();

            _client?.Dispose();
            // Waits for the sends in progress, which the cancellation and the closed client end.
            _sendLock.EnterWriteLock();
            _sendLock.ExitWriteLock();
            // The subscriptions stay active until the wait above ends; any notification that
            // arrives meanwhile reaches a send that sees the dispose state and returns.
            while (_subscriptions.Count > 0)
            {
                _subscriptions.Pop()
                    .Dispose();
            }
        }

        /// <summary>
        /// Empty hook for derived classes; it runs whether or not disposing is true.
        /// </summary>
        protected virtual void DisposeUnmanagedResources()
        {
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
