/*
 * A handler's outcome that Websocket copies into its reply; needAnswer false suppresses the reply.
 */
namespace Resto.Front.Api.ZenbeNo.WebSocket;

public class CommandHandleResult
{
    public bool success { get; set; }

    public string description {  get; set; }

    public object data { get; set; }

    public string errorCode { get; set; }

    public bool needCache { get; set; } = false;

    public bool needAnswer { get; set; } = true;
}
