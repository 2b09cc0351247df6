/*
 * Maps the pluginMethod string of an incoming socket request to a ready-made handler object. The
 * constructor reads the host restaurant and terminal group ids, stores the shared managers and
 * then builds every handler once. GetHandler only looks handlers up, so each command name uses one
 * handler instance for all requests. Every handler receives the CRM id, plus only the managers it
 * needs.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Setting;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.Stoplist;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;

namespace Resto.Front.Api.ZenbeNo.WebSocket;

public class CommandHandlerFactory
{
    private static readonly PluginLogger _logger = new PluginLogger(nameof(CommandHandlerFactory));

    /// <summary>
    /// Keys are exact, case-sensitive command names; Add throws on a duplicate key, so each name
    /// may appear only once in InitHandlers.
    /// </summary>
    private Dictionary<string, IWebSocketCommandHandler> handlers = new Dictionary<string, IWebSocketCommandHandler>();

    private readonly SettingsManager settingsManager;
    private readonly OrdersTablesManager ordersTablesManager;
    private readonly TroubleManager troubleManager;
    private readonly OrdersSessionsManager ordersSessionsManager;
    private readonly MenuTransfer.MenuTransferProcessor menuTransferProcessor;
    private readonly StoplistPushProcessor stoplistPushProcessor;
    private readonly PendingPrepayManager pendingPrepayManager;
    private readonly OrderChangeNotificationManager orderChangeNotificationManager;

    private readonly string organizationId;
    private readonly string terminalId;
    private readonly string crmId;
    private readonly string restarauntId;

    public CommandHandlerFactory(
        SettingsManager settingsManager,
        OrdersTablesManager ordersTablesManager,
        TroubleManager troubleManager,
        OrdersSessionsManager ordersSessionsManager,
        PendingPrepayManager pendingPrepayManager,
        MenuTransfer.MenuTransferProcessor menuTransferProcessor,
        StoplistPushProcessor stoplistPushProcessor,
        OrderChangeNotificationManager orderChangeNotificationManager)
    {
        _logger.InfoCallerOnly();
        // When GetHostRestaurant returns null, organizationId and crmId stay null, while the
        // terminal group id is read directly.
        this.organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
        this.terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        this.crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        this.restarauntId = RestarauntIdBuilder.Build(this.organizationId, this.terminalId, this.crmId);

        this.settingsManager = settingsManager;
        this.ordersTablesManager = ordersTablesManager;
        this.troubleManager = troubleManager;
        this.ordersSessionsManager = ordersSessionsManager;
        this.pendingPrepayManager = pendingPrepayManager;
        this.menuTransferProcessor = menuTransferProcessor;
        this.stoplistPushProcessor = stoplistPushProcessor;
        this.orderChangeNotificationManager = orderChangeNotificationManager;

        // InitHandlers runs last because the handlers capture crmId and the managers assigned
        // above; calling it earlier would hand them nulls.
        InitHandlers();
    }

    /// <summary>
    /// Registers one handler per supported command. A new command needs both a handler class and a
    /// line here; otherwise GetHandler returns null and Websocket answers INVALID_INPUT.
    /// </summary>
    private void InitHandlers()
    {
        this.handlers.Add("GET_LOG", new GetLogCommandHandler(this.crmId));
        this.handlers.Add("GET_LOG_TEXT", new GetLogTextCommandHandler(this.crmId));
        this.handlers.Add("HEALTH_CHECK", new HealthCheckCommandHandler(this.crmId));
        // Order and payment handlers are given the same OrdersSessionsManager and
        // PendingPrepayManager instances, so they all work on the same manager objects.
        this.handlers.Add("GET_ORDER", new GetOrderCommandHandler(this.ordersTablesManager, this.pendingPrepayManager, this.crmId));
        this.handlers.Add("PAY_AND_CLOSE", new PayAndCloseCommandHandler(this.ordersSessionsManager, this.pendingPrepayManager, this.crmId));
        this.handlers.Add("BEGIN_PAYMENT", new BeginPaymentCommandHandler(this.ordersSessionsManager, this.crmId));
        this.handlers.Add("CANCEL_PAYMENT", new CancelPaymentCommandHandler(this.ordersSessionsManager, this.crmId));
        this.handlers.Add("GET_TABLES", new GetTablesCommandHandler(this.crmId));
        this.handlers.Add("GET_CURRENT_ORDER", new GetCurrentOrderCommandHandler(this.ordersSessionsManager, pendingPrepayManager, this.crmId));
        this.handlers.Add("GET_STATIONS", new GetStationsCommandHandler(this.crmId));
        this.handlers.Add("GET_WAITERS", new GetWaitersCommandHandler(this.crmId));
        this.handlers.Add("CLOSE_CURRENT_ORDER", new CloseCurrentOrderCommandHandler(this.crmId));
        this.handlers.Add("UPLOAD_MENU", new UploadMenuCommandHandler(this.menuTransferProcessor, this.crmId));
        this.handlers.Add("UPLOAD_STOPLIST", new UploadStoplistCommandHandler(this.stoplistPushProcessor, this.crmId));
        this.handlers.Add("CREATE_ORDER", new CreateOrderCommandHandler(this.ordersSessionsManager, this.pendingPrepayManager, this.crmId, this.orderChangeNotificationManager));
        this.handlers.Add("PREPAY", new PrepayCommandHandler(this.ordersSessionsManager, this.pendingPrepayManager, this.crmId));
    }

    /// <summary>
    /// Returns null after logging rather than throwing for an unknown method; pluginMethod must not
    /// be null, since TryGetValue throws on a null key.
    /// </summary>
    public IWebSocketCommandHandler GetHandler(WebSocketRequest request)
    {
        var found = this.handlers.TryGetValue(request.pluginMethod, out IWebSocketCommandHandler handler);

        if (found)
        {
            return handler;
        }
        else
        {
            _logger.Error($"Handler for method {request.pluginMethod} not found");
            return null;
        }
    }
}
