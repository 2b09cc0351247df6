/*
 * Shared helpers for WebSocket command handlers. One takes or creates an order block through an
 * IOrderSessionsManager and turns unexpected failures into an ErrorResponseException. The others
 * run an operation through OperationServiceHelper.TryExecute and log any exception under this
 * class's logger. The Action overload without an order id logs the exception and swallows it; the
 * other three log it and rethrow.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

#nullable enable
namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;

/// <summary>
/// Abstract base that adds these helpers to WebSocketCommandHandlerBase; the only shared state is
/// the static Logger.
/// </summary>
public abstract class BaseWebSocketCommandHandler : WebSocketCommandHandlerBase
{
    private static readonly PluginLogger Logger = new PluginLogger("BaseWebSocketCommandHandler");

    /// <summary>
    /// Returns whatever GetOrCreateOrderBlock returns for the order, using defaultSeconds (60
    /// unless given) as the timeout; errorCode is used only if that call fails.
    /// </summary>
    protected static TimeSpan TryGetOrderTimeoutSeconds(IOrderSessionsManager orderSessionsManager, Guid orderId,
        string errorCode,
        int defaultSeconds = 60)
    {
        try
        {
            return orderSessionsManager.GetOrCreateOrderBlock(orderId,
                TimeSpan.FromSeconds(defaultSeconds));
        }
        catch (EntityAlreadyInUseException)
        {
            // Rethrown unchanged, so callers can tell an order already in use apart from other
            // failures.
            throw;
        }
        catch (Exception e)
        {
            Logger.Error("Error while TryGetOrderTimeoutSeconds", e, "TryGetOrderTimeoutSeconds");

            // Any other failure becomes an error response with the exception message, the caller's
            // errorCode, success false and no entity info.
            throw new ErrorResponseException(new ErrorResponse<(Guid OrderId, string Status, decimal SumToPay,
                string CrmId)?>()
            {
                description = e.Message,
                success = false,
                EntityInfo = null,
                errorCode = errorCode
            });
        }
    }

    protected static TimeSpan TryGetOrderTimeoutSeconds(IOrderSessionsManager orderSessionsManager, Order order,
        string errorCode, int defaultSeconds = 60)
    {
        // Only the order's OrderId is used.
        return TryGetOrderTimeoutSeconds(orderSessionsManager, order.OrderId, errorCode, defaultSeconds);
    }

    protected void TryExecuteOperationWithIOperationServiceFallback(
        IOperationService operationService, Action<IOperationService> action)
    {
        try
        {
            OperationServiceHelper.TryExecute(operationService, action);
        }
        catch (Exception e)
        {
            // The exception is logged but never reaches the caller, so the caller cannot tell that
            // the action failed.
            Logger.Error("Error trying execute operation", e,"TryExecuteOperationWithIOperationServiceFallback");
        }
    }

    protected T TryExecuteOperationWithIOperationServiceFallback<T>(IOperationService operationService,
        Func<IOperationService, T> func)
    {
        try
        {
            return OperationServiceHelper.TryExecute(operationService, func);
        }
        catch (Exception e)
        {
            Logger.Error("Error trying execute operation", e, "TryExecuteOperationWithIOperationServiceFallback");
            throw;
        }
    }

    protected void TryExecuteOperationWithIOperationServiceFallback(Guid orderId,
        IOperationService operationService, Action<IOperationService> action)
    {
        try
        {
            OperationServiceHelper.TryExecute(operationService, action);
        }
        catch (Exception e)
        {
            // Same as the overloads without an id, except the order id appears in the log message.
            Logger.Error($"Error trying execute operation for order {orderId}", e,
                "TryExecuteOperationWithIOperationServiceFallback");
            throw;
        }
    }

    protected T TryExecuteOperationWithIOperationServiceFallback<T>(Guid orderId,
        IOperationService operationService, Func<IOperationService, T> func)
    {
        try
        {
            return OperationServiceHelper.TryExecute(operationService, func);
        }
        catch (Exception e)
        {
            Logger.Error($"Error trying execute operation for order {orderId}", e,
                "TryExecuteOperationWithIOperationServiceFallback");
            throw;
        }
    }
}
