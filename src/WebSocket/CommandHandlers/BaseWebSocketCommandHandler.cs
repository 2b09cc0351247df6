/*
 * Base class for socket command handlers that first run an operation through a given operation
 * service. If that call fails with a RemotingException, it logs the error and runs the same
 * delegate again through PluginContext.Operations. Two overloads cover delegates with and without
 * a result. The retry is not wrapped, so a second failure propagates to the caller.
 */
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;

public abstract class BaseWebSocketCommandHandler : IWebSocketCommandHandler
{
    private readonly PluginLogger _logger = new PluginLogger(nameof(BaseWebSocketCommandHandler));

    public abstract Task<CommandHandleResult> Handle(WebSocketRequest request);

    protected T TryExecuteOperationWithIOperationServiceFallback<T>(
        Guid orderId,
        IOperationService operationService,
        Func<IOperationService, T> action)
    {
        try
        {
            return action.Invoke(operationService);
        }
        catch (RemotingException e)
        {
            _logger.Warn($"Remoting error for order: {orderId}", e);
            return action.Invoke(PluginContext.Operations);
        }
    }

    protected void TryExecuteOperationWithIOperationServiceFallback(
        Guid orderId,
        IOperationService operationService,
        Action<IOperationService> action)
    {
        try
        {
            action.Invoke(operationService);
        }
        catch (RemotingException e)
        {
            _logger.Warn($"Remoting error for order: {orderId}", e);
            action.Invoke(PluginContext.Operations);
        }
    }
}
