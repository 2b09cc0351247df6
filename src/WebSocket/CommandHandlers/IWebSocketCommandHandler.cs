using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;

/// <summary>
/// Runs one pluginMethod of the service's requests; the result becomes the reply.
/// </summary>
public interface IWebSocketCommandHandler
{
    Task<CommandHandleResult> Handle(WebSocketRequest request);
}
