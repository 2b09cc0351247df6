/*
 * Keeps one client WebSocket connection to the configured server, receives JSON commands on it,
 * runs them through CommandHandlerFactory and writes each reply back on the same socket.
 * InitSocketAsync builds a fresh socket with a bearer token, connects and starts ListenSocketAsync
 * without awaiting it. The listener returns when the socket closes, fails or is cancelled, and
 * another InitSocketAsync call is needed to reconnect. The latest reply and its send time are kept
 * under a semaphore. After a connect or receive failure, SendCallbackIfRequired re-posts that
 * reply over HTTP if it is recent enough.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Setting;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System.Net.WebSockets;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Resto.Front.Api.ZenbeNo.WebSocket;

public class Websocket : IDisposable
{
    private static readonly PluginLogger _logger = new PluginLogger(nameof(Websocket));

    /// <summary>
    /// Overwritten from the settings on every InitSocketAsync.
    /// </summary>
    public string Server;

    /// <summary>
    /// These static ids are refreshed on every InitSocketAsync and shared by all instances; CrmId
    /// also appears in error descriptions.
    /// </summary>
    public static string OrganizationId;
    public static string CrmId;
    public static string TerminalId;

    private Uri uri;
    private string serviceToken;
    /// <summary>
    /// The last reply sent and when it was stored. MinValue means there is nothing to resend,
    /// because the timeout check in SendCallbackIfRequired fails for it.
    /// </summary>
    private string lastSentData = null;
    private DateTime lastSendTime = DateTime.MinValue;

    /// <summary>
    /// A single-slot semaphore that guards lastSentData and lastSendTime between the reply path and
    /// the callback path.
    /// </summary>
    private readonly SemaphoreSlim callbackSemaphore = new SemaphoreSlim(1, 1);

    private bool isWebSocketConnected = false;

    /// <summary>
    /// Holds 0 or 1 and is switched only through Interlocked, so only one InitSocketAsync runs at a
    /// time.
    /// </summary>
    private int initSocketInProgress;

    /// <summary>
    /// One token source for connect, receive and send; Dispose cancels and disposes it, and nothing
    /// recreates it.
    /// </summary>
    CancellationTokenSource source = new CancellationTokenSource();

    private readonly SettingsManager settingsManager;
    private readonly TroubleManager troubleManager;
    private readonly CommandHandlerFactory commandFactory;
    private readonly MenuTransfer.MenuTransferProcessor menuTransferProvider;
    private readonly Stoplist.StoplistPushProcessor stoplistProvider;

    /// <summary>
    /// Cancelling first signals the listener loop to stop before the socket is closed and disposed;
    /// any failure in these steps is logged, not thrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            this.source.Cancel();
            this.source.Dispose();
            this.Close();
            this._ws_native?.Dispose();
            this.callbackSemaphore?.Dispose();
        }
        catch (Exception ex) 
        {
            _logger.Error("Error on dispose WebSocket", ex);
        }
    }

    public Websocket(
        SettingsManager settingsManager,
        TroubleManager troubleManager,
        CommandHandlerFactory commandHandlerFactory,
        MenuTransfer.MenuTransferProcessor menuTransferProvider,
        Stoplist.StoplistPushProcessor stoplistProvider
        ) 
    {
        _logger.Info("Start socket");

        Server = settingsManager.WebSocketServer;
        this.settingsManager = settingsManager;
        this.commandFactory = commandHandlerFactory;
        this.troubleManager = troubleManager;
        this.menuTransferProvider = menuTransferProvider;
        this.stoplistProvider = stoplistProvider;
    }

    private ClientWebSocket _ws_native;


    /// <summary>
    /// Состояние соединения для внешнего мониторинга (health checker и т.п.).
    /// </summary>
    public WebSocketState State => _ws_native?.State ?? WebSocketState.Closed;

    public string CloseStatusDescription => _ws_native?.CloseStatusDescription ?? "Native socket is null";

    /// <summary>
    /// Инициализация/переустановка соединения.
    /// </summary>
    internal async Task<bool> InitSocketAsync()
    {
        // CompareExchange sets the flag from 0 to 1 atomically. A caller that finds it already at
        // 1 returns false at once instead of waiting. The finally block resets it to 0 on every
        // exit path.
        if (Interlocked.CompareExchange(ref this.initSocketInProgress, 1, 0) != 0)
        {
            _logger.Info("Init socket already in progress, skip");
            return false;
        }

        try
        {
            _logger.Info("Init socket start");

            OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            this.serviceToken = PaymentServiceTokenGenerator.GenerateToken(OrganizationId, TerminalId, CrmId);

            // The previous socket is disposed before its replacement is created, so each instance
            // holds one socket at a time.
            var oldSocket = this._ws_native;
            if (oldSocket != null)
            {
                try { oldSocket.Dispose(); }
                catch (Exception ex) { _logger.Error("Error disposing previous socket", ex); }
            }

            _ws_native = new ClientWebSocket();

            // The token built from the three ids authenticates the upgrade request and is reused
            // later for the HTTP callback.
            _ws_native.Options.SetRequestHeader("Authorization", $"Bearer {this.serviceToken}");
            // 64 KB buffers match the 64 KB receive segment that ListenSocketAsync allocates.
            _ws_native.Options.SetBuffer(receiveBufferSize: 65536, sendBufferSize: 65536);
            _ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

            this.Server = this.settingsManager.GetAndUpdateWebSocketServerAddress();

            // Any id that is null because there is no host restaurant is interpolated as an empty
            // query value.
            this.uri = new Uri($"{Server}/ws?organizationId={OrganizationId}&terminalId={TerminalId}&crmId={CrmId}&version={ZenbeNo.FileVersion}");

            _logger.Info("Connect socket to: '" + uri.ToString() + "'");
            await this._ws_native.ConnectAsync(uri, source.Token);
            this.isWebSocketConnected = true;

            _logger.Info("Connected");
            PluginContext.Operations.AddNotificationMessage("ObdatecQR: Соединение установлено", "ObdatecQR");
            _logger.Info("State: " + _ws_native.State.ToString());

            try
            {
                // Started without await, so InitSocketAsync can return true as soon as it is
                // connected while the listener runs on its own.
                ListenSocketAsync(this.source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while starting socket listener", ex);
            }

            return true;
        }
        catch (WebSocketException wsEx)
        {
            _logger.Error("Init socket failed", wsEx);
            isWebSocketConnected = false;
            SendCallbackIfRequired();
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("Init socket failed", ex);
            isWebSocketConnected = false;
            PluginContext.Operations.AddErrorMessage("ObdatecQR: Соединение не установлено. Обратитесь к администратору", "ObdatecQR");
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref this.initSocketInProgress, 0);
        }
    }

    /// <summary>
    /// Reads frames until the socket is no longer open, a Close frame arrives, an error occurs or
    /// the token is cancelled; each of these exits returns instead of reconnecting.
    /// </summary>
    public async Task ListenSocketAsync(CancellationToken token)
    {
        _logger.Info("Start listen socket");
        // Text frames are appended until EndOfMessage, so a message split across frames is handled
        // once as a whole. The one decoder keeps a character split between two frames whole.
        string fullMessage = "";
        var decoder = Encoding.UTF8.GetDecoder();

        while (true)
        {
            try {
                token.ThrowIfCancellationRequested();

                _logger.Info("Socket state: " + _ws_native.State.ToString());

                // While the socket is still connecting the loop just repeats, and the delay in the
                // finally block makes this a one-second poll.
                if (_ws_native.State == WebSocketState.Connecting)
                {
                    continue;
                }

                // A fresh 64 KB array is used on each pass, and only result.Count bytes of it are
                // decoded.
                ArraySegment<byte> newBuffer = new ArraySegment<byte>(new byte[1024 * 64]);

                if (_ws_native.State != WebSocketState.Open)
                {
                    _ws_native.Dispose();
                    _logger.Info("Reconnect");
                    return;
                }

                if (_ws_native.State == WebSocketState.Open) {

                    WebSocketReceiveResult result = await _ws_native.ReceiveAsync(newBuffer, token);

                    _logger.Info("Result type: " + result.MessageType.ToString());
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _ws_native.Dispose();
                        _logger.Info("Reconnect");
                        return;
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // GetCharCount sizes the array without changing the decoder state, and
                        // GetChars then fills it; binary frames fall through and are ignored.
                        var chars = new char[decoder.GetCharCount(newBuffer.Array, 0, result.Count)];
                        decoder.GetChars(newBuffer.Array, 0, result.Count, chars, 0);
                        fullMessage += new string(chars);
                        _logger.Info("Receive: (" + result.EndOfMessage.ToString() + "): " + fullMessage);

                        if (result.EndOfMessage)
                        {
                            // The message is handled inline, so the next frame is not read until
                            // this command's handler finishes.
                            await HandleMessageAsync(fullMessage);
                            fullMessage = "";
                        }
                    }
                }
            } catch (OperationCanceledException)
            {
                _logger.Info("Task canceled");
                return;
            } catch (Exception ex)
            {
                // Any other receive error is logged, the last reply is re-posted if recent, and
                // listening stops.
                var inner = ex.GetInnerException();

                _logger.Error("Error while receiving socket message", inner);
                _logger.Info("Reconnect");
                SendCallbackIfRequired();
                return;
            } finally
            {
                // Runs on every pass, including after each handled frame and before each return,
                // so the loop reads at most about one frame per second.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Turns one JSON text into a request, dispatches it, and builds a response that echoes the
    /// request's id, method and ids. Every early return inside the inner try still passes through
    /// its finally block, which serialises and sends the response when needAnswer is true.
    /// Malformed JSON throws during deserialisation and is only logged by the outer catch, so no
    /// reply is sent.
    /// </summary>
    private async Task HandleMessageAsync(string text)
    {
        try
        {
            _logger.Info("Handle message: " + text);
            // присылается на внешний Web-Socket
            var request = JsonConvert.DeserializeObject<WebSocketRequest>(text);

            bool needAnswer = true;
            // request?. keeps the response buildable when the JSON deserialises to null; the id
            // then becomes Guid.Empty.
            var response = new WebSocketResponse()
            {
                id = request?.id ?? Guid.Empty,
                pluginMethod = request?.pluginMethod,
                pluginModuleId = request?.pluginModuleId,
                organizationId = request?.organizationId,
                crmId = request?.crmId,
                terminalId = request?.terminalId,
                pluginName = request?.pluginName
            };

            try
            {
                if (request == null)
                {
                    response.success = false;
                    response.data = new { };
                    response.errorCode = "INVALID_INPUT";
                    response.description = "Request is notvalid";
                    needAnswer = true;
                    return;
                }

                IWebSocketCommandHandler handler = this.commandFactory.GetHandler(request);

                if (handler == null)
                {
                    response.success = false;
                    response.data = new { };
                    response.errorCode = "INVALID_INPUT";
                    response.description = $"Command '{request.pluginMethod}' not supported";
                    needAnswer = true;
                    return;
                }

                CommandHandleResult result = await handler.Handle(request);

                if (result == null)
                {
                    response.success = false;
                    response.data = new { };
                    response.errorCode = "INTERNAL_ERROR";
                    response.description = "Handler result is null";
                    needAnswer = true;
                    return;
                }

                response.description = result.description;
                response.success = result.success;
                response.data = result.data;
                response.errorCode = result.errorCode;

                // Only a handler result can turn the reply off; every error path in this block
                // keeps needAnswer true.
                needAnswer = result.needAnswer;
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Task canceled");
                return;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling websocket command", ex);
                response.success = false;
                response.description = "CrmId: " + CrmId + ". " + ex.Message;
                response.errorCode = "INTERNAL_ERROR";
                needAnswer = true;
            }
            finally
            {
                _logger.Info("Finally HandleMessage");
                // на конечной точке операции, без веба нужно отвечать
                // внешний Web-Socket не нужно дублировать
                if (needAnswer)
                {
                    // Null members are left out of the JSON, so unset fields such as errorCode do
                    // not appear at all.
                    var response_string = JsonConvert.SerializeObject(response, Formatting.None, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    _logger.Info("Response: " + response_string);

                    try
                    {
                        // The reply is recorded before it is sent, so a later failure can re-post
                        // it even if this send never reaches the server.
                        WithCallbackSemaphoreLock(
                            () => {
                                this.lastSentData = response_string;
                                this.lastSendTime = DateTime.Now;
                        });

                        // The send is attempted only while the socket is open and is not awaited;
                        // a reply skipped here stays stored for the callback.
                        if (_ws_native.State == WebSocketState.Open)
                            _ws_native.SendAsync(new ArraySegment<byte>(
                            Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true,
                            this.source.Token)
                            .LogExceptions();
                    }
                    catch (Exception ex)
                    {
                        this.SendCallbackIfRequired();
                        _logger.Error("Error while sending websocket response", ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Error while handling websocket message", ex);
        }
    }

    /// <summary>
    /// Re-posts the stored reply at most once. If it was stored within timeout seconds, it is
    /// posted and lastSendTime is reset to MinValue, which fails the check until a new reply is
    /// stored. For example, a timeout of 30 and a reply stored 12 s earlier give 12 &lt;= 30, so
    /// the reply is posted.
    /// </summary>
    public async Task SendCallbackIfRequired()
    {
        await WithCallbackSemaphoreLockAsync(async () =>
        {
            if ((DateTime.Now - this.lastSendTime).TotalSeconds <= Properties.Settings.Default.timeout)
            {
                await this.SendCallback(this.lastSentData);
                this.lastSendTime = DateTime.MinValue;
            }
        });
    }

    /// <summary>
    /// Posts the JSON to the callback path on the settings server, using the same bearer token as
    /// the socket. Any failure, including a non-success status raised by EnsureSuccessStatusCode,
    /// is logged and yields null.
    /// </summary>
    private async Task<string> SendCallback(string request)
    {
        try
        {
            using (var client = new HttpClient())
            {
                var url = UrlHelper.CombineUrl(this.settingsManager.Server, "api/operation/plugin/callback");

                _logger.Info("POST to URL: " + url);
                _logger.Info("Request: " + request);

                var content = new StringContent(request, Encoding.UTF8, "application/json");
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {this.serviceToken}");
                var response = await client.PostAsync(url, content);
                response.EnsureSuccessStatusCode();

                var strResponse = await response.Content.ReadAsStringAsync();
                _logger.Info("Response: " + strResponse);
                return strResponse;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Error on send request", ex);
        }

        return null;
    }

    /// <summary>
    /// Waits synchronously for the slot before awaiting the action, so the calling thread blocks
    /// while another holder runs, including during the HTTP post.
    /// </summary>
    private async Task WithCallbackSemaphoreLockAsync(Func<Task> action)
    {
        try
        {
            this.callbackSemaphore.Wait();
            await action.Invoke();
        }
        finally
        {
            this.callbackSemaphore.Release();
        }
    }

    private void WithCallbackSemaphoreLock(Action action)
    {
        try
        {
            this.callbackSemaphore.Wait();
            action.Invoke();
        }
        finally
        {
            this.callbackSemaphore.Release();
        }
    }

    /// <summary>
    /// Requests a normal close and blocks for at most 500 ms; errors, the timeout included, are
    /// logged.
    /// </summary>
    private void Close()
    {
        try
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
            {
                _ws_native.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).LogExceptions().GetAwaiter().GetResult();
            }

        } catch (Exception ex) 
        {
            _logger.Error("Error on close socket", ex);
        }
    }
}
