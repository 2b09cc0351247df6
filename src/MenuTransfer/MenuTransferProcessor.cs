/*
 * Builds a tree of the visible menu from the host's product groups, products, compound templates,
 * modifiers and size prices, and uploads it as JSON through MenuTransferClient. This happens only
 * on the main terminal. Sends are triggered by cafe-session opening, entity-change notifications,
 * a wildcard schedule and manual requests. TrySendMenu gates every trigger on a flag that records
 * whether the session-open send has run; it then starts SendMenuInternal directly or through a
 * debounce timer. SendMenuInternal builds the snapshot, enforces the optional size limit, runs the
 * retry loop and raises MenuSended with the outcome. Dispose stops each trigger, cancels the retry
 * loop and waits on a reader-writer lock until the sends in progress finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Json;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Enums;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Models;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer
{
    /// <summary>
    /// Owns the notification subscriptions, the debounce timer, the scheduler and the retry
    /// cancellation source, so disposing it stops all menu uploads.
    /// </summary>
    public class MenuTransferProcessor : IDisposable
    {
        /// <summary>
        /// Reads the stored setting on each access; when it is false, SendMenuInternal skips the
        /// upload but still raises MenuSended.
        /// </summary>
        public bool MenuUploadEnabled => Settings.Default.menu_upload_enabled;

        /// <summary>
        /// Raised once at the end of each SendMenuInternal call, on the thread that ran the send,
        /// with success false for every outcome except an accepted upload.
        /// </summary>
        public event EventHandler<MenuSendEventArgs> MenuSended;

        /// <summary>
        /// Popped and disposed in reverse order of subscription during DisposeManagedResources; it
        /// stays empty on a non-main terminal.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Null when the host restaurant is unavailable; the null value is still placed in each
        /// upload request.
        /// </summary>
        private readonly string _organizationId;
        private readonly string _crmId;
        private readonly string _terminalId;
        private readonly bool _isMainTerminal;

        /// <summary>
        /// Disposed during DisposeManagedResources before the write lock is taken, which lets a
        /// blocked SendMenu call end.
        /// </summary>
        private readonly MenuTransferClient _client;
        private const string MENU_FILE_NAME = "menu.json";
        /// <summary>
        /// Resolved once at construction to menu.json in the plugin data directory; it is written
        /// only when a maximum file size is configured.
        /// </summary>
        private readonly string _filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), MENU_FILE_NAME);
        /// <summary>
        /// The pending debounce timer, or null. It is swapped with Interlocked.Exchange, so at most
        /// one pending timer is kept by TrySendMenu and SendMenuInternal.
        /// </summary>
        private Timer _delayedSendTimer;
        /// <summary>
        /// Stays null when the schedule setting is empty or the terminal is not the main one.
        /// </summary>
        private readonly WildCardScheduler _scheduleProcessor;
        /// <summary>
        /// The source of the retry loop currently running; a new loop replaces and cancels it.
        /// </summary>
        private CancellationTokenSource _sendCts = new CancellationTokenSource();
        /// <summary>
        /// Becomes true after any session-open send finishes, successful or not. It blocks a second
        /// session-open send and unblocks the other reasons until OnCafeSessionClosing resets it.
        /// </summary>
        private bool _cafeSessionOpenedMenuTransfered;
        private static readonly PluginLogger _logger = new PluginLogger("MenuTransferProcessor");

        /// <summary>
        /// 0 while live, 1 while Dispose runs, 2 once disposed; any nonzero value makes
        /// SendMenuInternal return without sending.
        /// </summary>
        private int _disposeState;

        /// <summary>
        /// Held for reading by each send and taken for writing by Dispose, which so returns only
        /// after the sends in progress have ended.
        /// </summary>
        private readonly ReaderWriterLockSlim _sendLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Everything below the main-terminal check is skipped on other terminals, so only the main
        /// terminal subscribes, schedules or sends.
        /// </summary>
        public MenuTransferProcessor(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            _client = new MenuTransferClient(serviceAddressProvider);
            // The host restaurant is looked up twice; either id is null when it is missing.
            _organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            _crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            _terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;

            // Returns before any subscription is made, leaving _scheduleProcessor null and
            // _cafeSessionOpenedMenuTransfered false.
            if (!_isMainTerminal)
            {
                _logger.Info("Menu transfer is disabled on non-main terminal");
                return;
            }

            // Each subscription goes onto the stack so DisposeManagedResources can release them
            // all.
            _subscriptions.Push(PluginContext.Notifications.CafeSessionOpening
                .Subscribe(OnCafeSessionOpening));

            _subscriptions.Push(PluginContext.Notifications.CafeSessionClosing
                .Subscribe(OnCafeSessionClosing));
            _subscriptions.Push(PluginContext.Notifications.CompoundItemTemplateChanged.Subscribe(OnCompoundItemTemplateChanged));
            _subscriptions.Push(PluginContext.Notifications.PriceCategoryChanged.Subscribe(OnPriceCategoryChanged));
            _subscriptions.Push(PluginContext.Notifications.ProductGroupChanged.Subscribe(OnProductGroupChanged));
            _subscriptions.Push(PluginContext.Notifications.ProductChanged.Subscribe(OnProductChanged));

            // Covers the processor being created after the session is already open, when no
            // opening notification will arrive.
            var allCafeSessionOpened = PluginContext.Operations.IsAllCafeSessionsOpen();
            _logger.Info("All cafe session opened");

            // This first send runs through TrySendMenu, which starts it on a worker task, so the
            // constructor does not wait for the upload.
            if (allCafeSessionOpened)
            {
                TrySendMenu(MenuTransferReason.CafeSessionOpened, out _);
            }

            // The schedule string is parsed once here; changing the setting later has no effect on
            // this instance.
            if (!string.IsNullOrEmpty(Settings.Default.menu_upload_schedule))
            {
                _scheduleProcessor = new WildCardScheduler(Settings.Default.menu_upload_schedule);
                _scheduleProcessor.ScheduleMatched += ScheduleMatched;
            }

            _logger.Info("Init with settings: " +
                $"{nameof(Settings.Default.menu_upload_enabled)}={Settings.Default.menu_upload_enabled}, " +
                $"{nameof(Settings.Default.start_upload_random_delay_min)}={Settings.Default.start_upload_random_delay_min}, " +
                $"{nameof(Settings.Default.menu_upload_debounce_ms)}={Settings.Default.menu_upload_debounce_ms}, " +
                $"{nameof(Settings.Default.menu_max_file_size_bytes)}={Settings.Default.menu_max_file_size_bytes}, " +
                $"{nameof(Settings.Default.menu_upload_retries)}={Settings.Default.menu_upload_retries}, " +
                $"{nameof(Settings.Default.menu_upload_retry_delay_sec)}={Settings.Default.menu_upload_retry_delay_sec}, " +
                $"{nameof(Settings.Default.menu_upload_schedule)}={Settings.Default.menu_upload_schedule}, " +
                $"{nameof(Settings.Default.menu_upload_max_retry_delay_sec)}={Settings.Default.menu_upload_max_retry_delay_sec}, " +
                $"{nameof(Settings.Default.menu_upload_retry_backoff_multiplier)}={Settings.Default.menu_upload_retry_backoff_multiplier}");
        }

        /// <summary>
        /// Scheduled sends use the Schedule reason, so they are refused until the session-open send
        /// has run, and they are debounced when a debounce is set.
        /// </summary>
        private void ScheduleMatched(object sender, EventArgs e)
        {
            _logger.Info("Send menu schedule matched");
            TrySendMenu(MenuTransferReason.Schedule, out _);
        }

        private void ChangeMenuUploadSettings(bool enabled)
        {
            var oldValue = Settings.Default.menu_upload_enabled;
            var currentUser = PluginContext.Operations.GetCurrentUser();

            if (enabled != oldValue)
            {
                var message = $"MenuUploadEnabled changed from {oldValue} to {enabled} by {currentUser?.Name} (id: {currentUser?.Id})";
                _logger.Info(message);

                IEditSession session = PluginContext.Operations.CreateEditSession();
                session.CreateJournalEvent("Resto.Front.Api.ZenbeNo", Resto.Front.Api.Data.JournalEvents.Severity.Info, message);
                PluginContext.Operations.SubmitChanges(session, CredentialsHelper.GetCredentials());

                Settings.Default.menu_upload_enabled = enabled;
                SettingsSaver.SafeSaveSettings();
                PluginContext.Operations.AddNotificationMessage("ObdatecQR: передача меню " + (Settings.Default.menu_upload_enabled ? "активирована" : "деактивирована"), "ObdatecQR");
            }
        }

        /// <summary>
        /// Runs the wait on a worker task so the notification handler returns at once. Example:
        /// with start_upload_random_delay_min = 5, the wait is between 1 and 299999 ms.
        /// </summary>
        private void OnCafeSessionOpening((IReceiptPrinter printer, IViewManager viewManager) tuple)
        {
            Task.Run(async () =>
            {
                if (Settings.Default.start_upload_random_delay_min > 0)
                {
                    // Random.Next excludes its upper bound, so the delay stays below the
                    // configured minutes converted to milliseconds.
                    var randomDelay = new Random().Next(1, Settings.Default.start_upload_random_delay_min * 60000);
                    _logger.Info("Wait random interval before send menu: " + TimeSpan.FromMilliseconds(randomDelay).ToString("mm\\:ss"));
                    await Task.Delay(randomDelay);
                }

                TrySendMenu(MenuTransferReason.CafeSessionOpened, out _);
            });
        }

        /// <summary>
        /// Clearing the flag lets the next session opening send again and makes the change,
        /// schedule and request triggers wait until it has.
        /// </summary>
        private void OnCafeSessionClosing((IReceiptPrinter printer, IViewManager viewManager) tuple)
        {
            _logger.InfoCallerOnly();
            _cafeSessionOpenedMenuTransfered = false;
        }

        /// <summary>
        /// The event arguments are ignored; any change to a template, price category, group or
        /// product resends the whole menu.
        /// </summary>
        private void OnCompoundItemTemplateChanged(EntityChangedEventArgs<ICompoundItemTemplate> args)
        {
            TrySendMenu(MenuTransferReason.Event, out _);
        }

        private void OnPriceCategoryChanged(EntityChangedEventArgs<IPriceCategory> args)
        {
            TrySendMenu(MenuTransferReason.Event, out _);
        }

        private void OnProductGroupChanged(EntityChangedEventArgs<IProductGroup> args)
        {
            TrySendMenu(MenuTransferReason.Event, out _);
        }

        private void OnProductChanged(IProduct product)
        {
            TrySendMenu(MenuTransferReason.Event, out _);
        }

        /// <summary>
        /// Prices are taken at one local time for the whole tree, while timestamp records the UTC
        /// moment the snapshot was built.
        /// </summary>
        public MenuSnapshot GetMenuSnapshot()
        {
            var hierarchicalMenu = PluginContext.Operations.GetHierarchicalMenu();
            var priceDate = DateTime.Now;
            // Walks the whole menu once, drops duplicate product ids and maps each template id to
            // its product ids across all groups. CreateCompound uses this map so a compound lists
            // every component product, not just those in its own group.
            var productIdsByTemplate = EnumerateMenuProducts(hierarchicalMenu.ProductGroups, hierarchicalMenu.Products)
                .Where(IsVisibleProduct)
                .GroupBy(product => product.Id)
                .Select(group => group.First())
                .Where(product => product.Template != null)
                .GroupBy(product => product.Template.Id)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .Select(product => product.Id)
                        .Distinct()
                        .ToList());

            // The root node has a null group and holds the top-level products and groups.
            return new MenuSnapshot()
            {
                data = GetMenu(null, hierarchicalMenu.ProductGroups, hierarchicalMenu.Products, productIdsByTemplate, priceDate),
                timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Recurses depth first: each node holds its own visible products and one compound per
        /// template they use, then one child node per subgroup. The same template used in two
        /// groups appears in both nodes.
        /// </summary>
        private MenuTreeDto GetMenu(
            IProductGroup group,
            IReadOnlyList<IProductGroup> productGroups,
            IReadOnlyList<IProduct> products,
            Dictionary<Guid, List<Guid>> productIdsByTemplate,
            DateTime priceDate)
        {
            // A null product list gives a node with no products and no compounds rather than an
            // exception.
            var visibleProducts = products?.Where(IsVisibleProduct).ToList() ?? new List<IProduct>();
            // MenuProductGroupDto.From receives null for the root node.
            var dto = new MenuTreeDto()
            {
                group = MenuProductGroupDto.From(group),
                products = new List<MenuTransferProductDto>(),
                compounds = CreateGroupCompounds(visibleProducts, productIdsByTemplate),
                childGroups = new List<MenuTreeDto>()
            };

            dto.products.AddRange(visibleProducts.Select(x => CreateMenuProduct(x, priceDate)));

            if (productGroups != null)
            {
                foreach (var g in productGroups)
                {
                    // Child groups are not filtered, so a group without visible products still
                    // appears as an empty node.
                    dto.childGroups.Add(GetMenu(g, g.GetChildGroups(), g.GetChildProducts(), productIdsByTemplate, priceDate));
                }
            }

            return dto;
        }

        /// <summary>
        /// One compound per distinct template id among the given products; the first product of
        /// each group supplies the template object.
        /// </summary>
        private static List<MenuCompoundDto> CreateGroupCompounds(
            IReadOnlyList<IProduct> products,
            Dictionary<Guid, List<Guid>> productIdsByTemplate)
        {
            return products
                .Where(product => product.Template != null)
                .GroupBy(product => product.Template.Id)
                .Select(productsByTemplate => CreateCompound(productsByTemplate.First().Template, productIdsByTemplate))
                .ToList();
        }

        /// <summary>
        /// Each product entry combines its own data with its modifier lists and its priced sizes.
        /// </summary>
        private MenuTransferProductDto CreateMenuProduct(IProduct product, DateTime priceDate)
        {
            return new MenuTransferProductDto()
            {
                product = MenuProductDto.From(product),
                groupModifiers = GetProductGroupModifiers(product),
                simpleModifiers = GetProductSimpleModifiers(product),
                sizes = GetProductSizes(product, priceDate)
            };
        }

        /// <summary>
        /// Group modifiers are the product's own followed by the template's splittable ones, with
        /// no visibility filter and no duplicate removal.
        /// </summary>
        private static List<MenuGroupModifierDto> GetProductGroupModifiers(IProduct product)
        {
            var own = product.GetGroupModifiers()?.ToList() ?? new List<IGroupModifier>();
            var splittable = product.Template?.GetSplittableGroupModifiers()?.ToList() ?? new List<IGroupModifier>();
            return own
                .Concat(splittable)
                .Select(MenuGroupModifierDto.From)
                .ToList();
        }

        /// <summary>
        /// Own, common and splittable simple modifiers are joined in that order, and only those
        /// whose product is active are kept.
        /// </summary>
        private static List<MenuSimpleModifierDto> GetProductSimpleModifiers(IProduct product)
        {
            var own = product.GetSimpleModifiers()?.ToList() ?? new List<ISimpleModifier>();
            var common = product.Template?.GetCommonSimpleModifiers()?.ToList() ?? new List<ISimpleModifier>();
            var splittable = product.Template?.GetSplittableSimpleModifiers()?.ToList() ?? new List<ISimpleModifier>();
            return own
                .Concat(common)
                .Concat(splittable)
                .Where(IsVisibleModifier)
                .Select(MenuSimpleModifierDto.From)
                .ToList();
        }

        /// <summary>
        /// Returns null for a product without a scale, which differs from an empty list for a scale
        /// that has no sizes.
        /// </summary>
        private static List<MenuProductSizeDto> GetProductSizes(IProduct product, DateTime priceDate)
        {
            // Without a scale there are no sizes to price.
            if (product.Scale == null)
            {
                return null;
            }

            // Null entries are dropped before the ids are collected, and a null result from the
            // host counts as no disabled sizes.
            var disabledSizesIds = new HashSet<Guid>((PluginContext.Operations.GetDisabledSizesByProduct(product) ?? new List<IProductSize>())
                .Where(size => size != null)
                .Select(size => size.Id));
            var sizes = PluginContext.Operations.GetProductScaleSizes(product.Scale) ?? new List<IProductSize>();
            var dto = new List<MenuProductSizeDto>();
            foreach (var size in sizes)
            {
                if (size == null)
                {
                    continue;
                }

                // A size disabled for this product stays in the list and is marked as not
                // available for sale.
                var isAvailableForSale = !disabledSizesIds.Contains(size.Id);

                dto.Add(new MenuProductSizeDto()
                {
                    size = MenuSizeDto.From(size, isAvailableForSale),
                    price = PluginContext.Operations.GetPrice(product, size, null, priceDate)
                });
            }

            return dto;
        }

        private static bool IsSellingRestricted(IProduct product, IProductSize size)
        {
            try
            {
                return PluginContext.Operations.IsStopListProductSellingRestricted(product, size);
            }
            catch (Exception exception)
            {
                _logger.Warn(
                    $"Failed to check stop list restriction for product '{product?.Name}' (id: {product?.Id}), size '{size.Name}' (id: {size.Id}). Size is treated as available for sale",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Builds one template entry. The component ids come from the whole-menu map, so they are
        /// the same wherever the template appears.
        /// </summary>
        private static MenuCompoundDto CreateCompound(
            ICompoundItemTemplate template,
            Dictionary<Guid, List<Guid>> productIdsByTemplate)
        {
            // A template whose products are all hidden is not in the map and gets an empty
            // component list.
            if (!productIdsByTemplate.TryGetValue(template.Id, out var templateProductIds))
            {
                templateProductIds = new List<Guid>();
            }

            var commonGroupModifiers = template.GetCommonGroupModifiers()?.ToList() ?? new List<IGroupModifier>();
            var commonSimpleModifiers = template.GetCommonSimpleModifiers()?.ToList() ?? new List<ISimpleModifier>();
            var splittableGroupModifiers = template.GetSplittableGroupModifiers()?.ToList() ?? new List<IGroupModifier>();
            var splittableSimpleModifiers = template.GetSplittableSimpleModifiers()?.ToList() ?? new List<ISimpleModifier>();

            return new MenuCompoundDto()
            {
                templateId = template.Id,
                templateName = template.Name,
                allowProductsCombining = template.AllowProductsCombining,
                componentProductIds = templateProductIds.ToList(),
                commonGroupModifiers = commonGroupModifiers
                    .Select(MenuGroupModifierDto.From)
                    .ToList(),
                commonSimpleModifiers = commonSimpleModifiers
                    .Where(IsVisibleModifier)
                    .Select(MenuSimpleModifierDto.From)
                    .ToList(),
                splittableGroupModifiers = splittableGroupModifiers
                    .Select(MenuGroupModifierDto.From)
                    .ToList(),
                splittableSimpleModifiers = splittableSimpleModifiers
                    .Where(IsVisibleModifier)
                    .Select(MenuSimpleModifierDto.From)
                    .ToList()
            };
        }

        /// <summary>
        /// A product is sent only when it is active and included in at least one menu section.
        /// </summary>
        private static bool IsVisibleProduct(IProduct product)
        {
            return product != null
                && product.IsActive
                && product.GetIncludedInMenuSections().Count > 0;
        }

        /// <summary>
        /// A simple modifier is kept only when it points to an active product.
        /// </summary>
        private static bool IsVisibleModifier(ISimpleModifier modifier)
        {
            return modifier != null
                && modifier.Product != null
                && modifier.Product.IsActive;
        }

        /// <summary>
        /// Lazily yields the products of a level before descending into each subgroup, covering the
        /// whole tree; a null product list or group list is treated as empty.
        /// </summary>
        private static IEnumerable<IProduct> EnumerateMenuProducts(IReadOnlyList<IProductGroup> groups, IReadOnlyList<IProduct> products)
        {
            if (products != null)
            {
                foreach (var product in products)
                {
                    yield return product;
                }
            }

            if (groups == null)
            {
                yield break;
            }

            foreach (var group in groups)
            {
                foreach (var product in EnumerateMenuProducts(group.GetChildGroups(), group.GetChildProducts()))
                {
                    yield return product;
                }
            }
        }

        /// <summary>
        /// Runs on a worker task or a debounce timer thread. The read lock held for the whole body
        /// lets Dispose wait for this call.
        /// </summary>
        private void SendMenuInternal(MenuTransferReason reason)
        {
            var isSuccess = false;
            _sendLock.EnterReadLock();
            try
            {
                // A send that starts once Dispose has begun does nothing.
                if (_disposeState != 0)
                {
                    return;
                }

                // A send starting now makes any pending debounced send redundant, so the pending
                // timer is taken out and stopped. When this call comes from that timer, it stops
                // its own timer.
                var debounceTimer = Interlocked.Exchange(ref _delayedSendTimer, null);
                debounceTimer?.Change(-1, -1);
                debounceTimer?.Dispose();

                // The check runs after the timer is cleared, so the pending send is dropped even
                // while upload is disabled.
                if (!Settings.Default.menu_upload_enabled)
                {
                    _logger.Info("Menu upload is disabled, skip sending menu");
                    return;
                }

                var menuSnapshot = GetMenuSnapshot();
                if (menuSnapshot == null)
                {
                    _logger.Info("Menu upload failed. Menu is null");
                    return;
                }

                // Writing the file is needed only to measure the serialized size. Example: with a
                // limit of 1000000 and a 1200000-byte file, nothing is uploaded and MenuSended
                // reports failure.
                if (Settings.Default.menu_max_file_size_bytes > 0)
                {
                    var fileSizeBytes = SaveMenuToFile(menuSnapshot);
                    if (fileSizeBytes > Settings.Default.menu_max_file_size_bytes)
                    {
                        _logger.Warn($"Menu file size [{fileSizeBytes} bytes] more than maximum file size [{Settings.Default.menu_max_file_size_bytes} bytes]. Menu upload failed. Menu file is not modified");
                        return;
                    }
                }

                // isSuccess stays false on every early return and on any exception caught below.
                isSuccess = SendMenuInternalWithRetries(menuSnapshot, reason);
            }
            catch (Exception exception)
            {
                _logger.Error("Error on send menu to server", exception);
            }
            finally
            {
                // Set in finally, so a failed, skipped or refused session-open send also unblocks
                // the other triggers.
                if (reason == MenuTransferReason.CafeSessionOpened)
                {
                    _cafeSessionOpenedMenuTransfered = true;
                }

                // The event is raised before the read lock is released, so Dispose also waits for
                // the MenuSended handlers.
                RaiseMenuSendEvent(isSuccess, reason);
                _sendLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns true only when the server accepts the menu. It stops early on a client error, on
        /// cancellation by a newer loop or by Dispose, or after menu_upload_retries attempts.
        /// </summary>
        private bool SendMenuInternalWithRetries(MenuSnapshot menuSnapshot, MenuTransferReason reason)
        {
            if (menuSnapshot == null)
            {
                throw new ArgumentNullException(nameof(menuSnapshot));
            }

            // Must run before the first attempt. It aborts any older loop, in its retry delay or
            // after its current attempt, since each loop checks only its own source.
            var sendCts = new CancellationTokenSource();
            var oldSendCts = Interlocked.Exchange(ref _sendCts, sendCts);
            oldSendCts?.Cancel();
            oldSendCts?.Dispose();

            var attempt = 0;
            var delayMilliseconds = 0;

            while (true)
            {
                attempt++;
                try
                {
                    if (sendCts.IsCancellationRequested)
    
                    {
                        return false;
                    }

                    // Every attempt sends a new request id and serializes the snapshot data again.
                    var addMethodResult = _client.SendMenu(new AddMenuRequest()
                    {
                        id = Guid.NewGuid(),
                        data = JsonConvert.SerializeObject(menuSnapshot.data),
                        timestamp = menuSnapshot.timestamp,
                        pluginMethod = "UPLOAD_MENU",
                        crmId = _crmId,
                        organizationId = _organizationId,
                        terminalId = _terminalId,
                        pluginModuleId = ZenbeNo.MODULE_ID.ToString(),
                        pluginName = "Resto.Front.Api.ZenbeNo"
                    }, out var status);

                    // Success requires both a successful status and success reported in the
                    // response body.
                    if (status.IsSuccess() && addMethodResult.success)
                    {
                        _logger.Info($"Menu sent successfully by '{reason}' on {attempt}/{Settings.Default.menu_upload_retries} attempt");
                        return true;
                    }

                    // Client errors are treated as final and are not retried, unlike server errors
                    // and exceptions.
                    if (status.IsClientError())
                    {
                        _logger.Error($"Failed to send menu by '{reason}' on {attempt}/{Settings.Default.menu_upload_retries} attempt, status code: {status}");
                        return false;
                    }

                    _logger.Warn($"Failed to send menu by '{reason}' on {attempt}/{Settings.Default.menu_upload_retries} attempt, status code: {status}, description: {addMethodResult?.description ?? "<NULL>"}");
                }
                catch (Exception exception)
                {
                    _logger.Error($"Error on sending menu by '{reason}' on {attempt}/{Settings.Default.menu_upload_retries} attempt", exception);
                }

                if (sendCts.IsCancellationRequested)
                {
                    return false;
                }

                // With menu_upload_retries set to 0 or 1, a single attempt is made.
                if (attempt >= Settings.Default.menu_upload_retries)
                {
                    return false;
                }

                // Exponential backoff with the power truncated to an integer. Example: delay 5 s,
                // multiplier 2, maximum 30 s gives waits of 5000, 10000, 20000 and then 30000 ms
                // after attempts 1 to 4.
                var calculatedDelay = (Settings.Default.menu_upload_retry_backoff_multiplier > 0
                        ? (int)Math.Pow(Settings.Default.menu_upload_retry_backoff_multiplier, attempt - 1)
                        : 1) * Settings.Default.menu_upload_retry_delay_sec * 1000;
                var maxDelay = Settings.Default.menu_upload_max_retry_delay_sec * 1000;
                delayMilliseconds = maxDelay > 0 ? Math.Min(maxDelay, calculatedDelay) : calculatedDelay;

                try
                {
                    _logger.Info($"Wait {TimeSpan.FromMilliseconds(delayMilliseconds)} ms before next attempt to send menu");
                    // Blocks this thread during the wait; cancelling the source makes the wait
                    // throw, and the catch below ends the loop.
                    Task.Delay(delayMilliseconds, sendCts.Token).GetAwaiter().GetResult();
                }
                catch (Exception delayException)
                {
                    _logger.Warn("Menu send delay cancelled", delayException);
                    return false;
                }
            }
        }

        /// <summary>
        /// Handler exceptions are logged and not passed on, so a failing subscriber cannot break
        /// the send path or the lock release.
        /// </summary>
        private void RaiseMenuSendEvent(bool success, MenuTransferReason reason)
        {
            try
            {
                MenuSended?.Invoke(this, new MenuSendEventArgs()
                {
                    success = success,
                    reason = reason
                });
            }
            catch (Exception exception)
            {
                _logger.Error("Error on invoke MenuSended event", exception);
            }
        }

        /// <summary>
        /// A manual request passes through the same gates, so it is refused before the session-open
        /// send has run.
        /// </summary>
        public bool TrySendMenu(out string description)
        {
            return TrySendMenu(MenuTransferReason.Request, out description);
        }

        /// <summary>
        /// A true result means a send was started or debounced, not that the upload succeeded; the
        /// outcome arrives through MenuSended.
        /// </summary>
        private bool TrySendMenu(MenuTransferReason reason, out string description)
        {
            if (!_isMainTerminal)
            {
                _logger.Info("Menu transfer is disabled on non-main terminal");
                description = "Menu transfer is disabled on non-main terminal";
                return false;
            }

            _logger.Info($"Try send menu by '{reason}'");
            description = string.Empty;

            // The flag is not set until the send finishes, so two session-open triggers arriving
            // close together can both pass this check.
            if (reason == MenuTransferReason.CafeSessionOpened && _cafeSessionOpenedMenuTransfered)
            {
                description = $"Menu by '{MenuTransferReason.CafeSessionOpened}' was already sent";
                _logger.Info(description);
                return false;
            }

            // Every trigger other than session opening waits until the session-open send has run.
            if (reason != MenuTransferReason.CafeSessionOpened && !_cafeSessionOpenedMenuTransfered)
            {
                description = $"Menu by '{MenuTransferReason.CafeSessionOpened}' was not sent yet. Skip send menu by '{reason}'";
                _logger.Info(description);
                return false;
            }

            // Each new trigger replaces the pending timer, so a burst of changes leads to one
            // send. Example: with a 2000 ms debounce and changes 100 ms apart, the send fires 2000
            // ms after the last change. The period of -1 makes each timer fire once.
            if (reason != MenuTransferReason.CafeSessionOpened && Settings.Default.menu_upload_debounce_ms > 0)
            {
                // The timer that the exchange takes out is the one stopped, so a timer set by a
                // concurrent call is never left running.
                var previousTimer = Interlocked.Exchange(ref _delayedSendTimer, new Timer(
                    _ => SendMenuInternal(reason),
                    null,
                    Settings.Default.menu_upload_debounce_ms,
                    -1));
                previousTimer?.Change(-1, -1);
                previousTimer?.Dispose();

                description = $"Send menu delayed by debounce settings for {Settings.Default.menu_upload_debounce_ms} ms, waiting for possible new changes";
                _logger.Info(description);
                return true;
            }

            // Session-open sends and sends with debounce off start at once on a worker task.
            Task.Run(() => { SendMenuInternal(reason); });

            return true;
        }

        /// <summary>
        /// Overwrites the menu file with unindented JSON and returns its length in bytes; the
        /// exceptions it throws are logged by the caller's catch.
        /// </summary>
        private int SaveMenuToFile(MenuSnapshot menuSnapshot)
        {
            if (menuSnapshot == null)
            {
                throw new ArgumentNullException(nameof(menuSnapshot));
            }

            if (string.IsNullOrEmpty(_filePath))
            {
                throw new ArgumentException(nameof(_filePath));
            }

            JsonFileHelper.SerilizeToFile(_filePath, menuSnapshot, indent: false);
            return (int)new FileInfo(_filePath).Length;
        }

        /// <summary>
        /// Only the first call that moves the state from 0 to 1 does the work; a failure resets the
        /// state to 0 so that a later call can try again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0) //await Dispose state = 1, then Dispose state = 2 
                {
                    return;
                }

                if (disposing)
                {
                    DisposeManagedResources();
                }

                DisposeUnmanagedResources();

                Interlocked.Exchange(ref _disposeState, 2);
            }
            catch (Exception e)
            {
                _logger.Error("Erron on dispose", e);
                // After this reset, the sends are allowed again by the dispose-state check in
                // SendMenuInternal.
                Interlocked.Exchange(ref _disposeState, 0); //default state =  0
            }
        }

        /// <summary>
        /// The order matters: the triggers and waits are stopped first so that the write lock below
        /// can be taken once the current sends end.
        /// </summary>
        protected virtual void DisposeManagedResources()
        {
            // The scheduler is disposed before its handler is removed.
            if (_scheduleProcessor != null)
            {
                _scheduleProcessor.Dispose();
                _scheduleProcessor.ScheduleMatched -= ScheduleMatched;
            }

            // Stops the pending debounced send; a send that starts later still returns at the
            // dispose-state check.
            _delayedSendTimer?.Change(-1, -1);
            _delayedSendTimer?.Dispose();
            // Cancels the current retry loop, ending its delay at once.
            _sendCts?.Cancel();
            _sendCts?.Dispose();

            // Closing the client makes an attempt that is in progress end, so the write lock is
            // not held up by network time.
            _client?.Dispose();
            // Waits for the sends in progress, which the cancellation and the closed client end.
            _sendLock.EnterWriteLock();
            _sendLock.ExitWriteLock();

            //subscriptions
            while (_subscriptions.Count > 0)
            {
                _subscriptions.Pop().Dispose();
            }
        }

        protected virtual void DisposeUnmanagedResources()
        {
        }

        /// <summary>
        /// The public entry point; it also stops finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
