// Stand-in for the cloud payment service that the plug-in talks to (its WebSocket, its HTTP API, the
// log upload targets) and for the messaging bot API that receives log files; neither can be reached
// here. Written from the plug-in's clients. It keeps in memory what arrives, answers from that and
// from codes.json, and shows every call on GET /control/received; /control/* is for the tests.
// Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080 (hosts cloud.test and
// cloud-stoplist.test point at 127.0.0.1).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.UseWebSockets();

var received = new List<JsonObject>();
var codes = new ConcurrentDictionary<string, JsonNode?>(
    JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "codes.json")))!["codes"]!.AsObject()
        .Select(c => KeyValuePair.Create(c.Key, c.Value?.DeepClone())));
var settingsByCrm = new ConcurrentDictionary<string, JsonObject>();
var remoteCommands = new ConcurrentQueue<JsonObject>();
var replies = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
var sendLock = new SemaphoreSlim(1, 1);
WebSocket? plugin = null;
JsonObject? connection = null;

// Every call outside /control and /ws is recorded, with its body, before its endpoint answers.
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.StartsWithSegments("/control") && !ctx.WebSockets.IsWebSocketRequest)
        ctx.Items["body"] = (await Record(ctx.Request, true))["body"];
    await next();
});

// The plug-in's socket: one connection at a time; each reply completes the command with its id.
app.Map("/ws", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    var rec = await Record(ctx.Request, false);
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    (plugin, connection) = (ws, rec);
    var buffer = new byte[64 * 1024];
    var message = new MemoryStream();
    try
    {
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
                break;
            }
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage)
                continue;
            var text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            Add(new JsonObject { ["method"] = "WS", ["path"] = "/ws", ["body"] = Parse(text) });
            Complete(text);
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally
    {
        if (plugin == ws)
            plugin = null;
    }
});

// Cloud settings: the socket address is this server's own, as the request reached it.
app.MapGet("/api/settings/getSettings", (HttpRequest r) => new { websocket_server = $"ws://{r.Host}" });

// Connect by code: the settings of the code, kept as the crm's current settings.
app.MapPost("/api/obdatec/plugin/connect", (HttpContext ctx) =>
{
    var body = ctx.Items["body"] as JsonObject;
    var code = body?["code"]?.ToString();
    if (code == null || !codes.TryGetValue(code, out var settings))
        return Results.Json(new { status = "error", errorCode = "NotFound", message = $"Код '{code}' не найден" }, statusCode: 404);
    var data = new JsonObject
    {
        ["access_token"] = Guid.NewGuid().ToString("N"),
        ["hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings?.ToJsonString() ?? ""))),
        ["settings"] = settings?.DeepClone(),
    };
    settingsByCrm[body!["crm_id"]?.ToString() ?? ""] = data;
    return Results.Json(new JsonObject { ["status"] = "success", ["data"] = data.DeepClone() });
});

app.MapGet("/api/obdatec/plugin/settings/crm_id", (string? crm_id) =>
    settingsByCrm.TryGetValue(crm_id ?? "", out var data)
        ? Results.Json(new JsonObject { ["status"] = "success", ["data"] = data.DeepClone() })
        : Results.Json(new { status = "error", errorCode = "NoContent", message = $"No settings for crm_id '{crm_id}'" }));

// A reply resent over HTTP completes its command like one over the socket.
app.MapPost("/api/operation/plugin/callback", (HttpContext ctx) =>
{
    Complete((ctx.Items["body"] as JsonNode)?.ToJsonString() ?? "");
    return Done(ctx);
});
app.MapPut("/api/sessionReport/plugin", Done);
app.MapPost("/api/ping/plugin", Done);
app.MapPut("/api/trouble/plugin", Done);
app.MapPost("/api/webhook/plugin", Done);
app.MapPost("/api/stoplist/plugin", Done);
app.MapPost("/api/menu/plugin", Done);

// Remote commands: each queued command is handed out once.
app.MapGet("/api/command/plugin", () =>
{
    var commands = new JsonArray();
    while (remoteCommands.TryDequeue(out var c))
        commands.Add(c);
    return Results.Json(new JsonObject { ["commands"] = commands });
});
app.MapPost("/api/command/plugin/result/{id}", Done);

// Log uploads go to the URL that the request names (PUT multipart, POST text).
app.MapMethods("/upload/{**rest}", new[] { "PUT", "POST" }, Done);

// The bot API: documents sent to a chat; every media item must name an attached part, and no file may be empty.
app.MapPost("/{bot:regex(^bot.)}/sendDocument", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    var doc = form.Files.GetFile("document");
    if (string.IsNullOrEmpty(form["chat_id"]) || doc is not { Length: > 0 })
        return Results.Json(new { ok = false }, statusCode: 400);
    return Results.Json(new { ok = true });
});
app.MapPost("/{bot:regex(^bot.)}/sendMediaGroup", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    var media = Parse(form["media"].ToString()) as JsonArray;
    var files = media?.Select(m => form.Files.GetFile(m?["media"]?.ToString().Replace("attach://", "") ?? "")).ToList();
    if (string.IsNullOrEmpty(form["chat_id"]) || files == null || files.Count is < 2 or > 10 || files.Any(f => f is not { Length: > 0 }))
        return Results.Json(new { ok = false }, statusCode: 400);
    return Results.Json(new { ok = true });
});

// Control endpoints for the tests.
app.MapPost("/control/command", async (HttpRequest r, int? timeout) =>
{
    var request = (await JsonNode.ParseAsync(r.Body))!.AsObject();
    request["id"] ??= Guid.NewGuid().ToString();
    var ws = plugin;
    if (ws is not { State: WebSocketState.Open })
        return Results.Json(new { message = "No plug-in is connected" }, statusCode: 503);
    var id = Key(request["id"]!.ToString());
    var reply = replies[id] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, default); }
    finally { sendLock.Release(); }
    if (await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(timeout ?? 30))) != reply.Task)
    {
        replies.TryRemove(id, out _);
        return Results.Json(new { message = $"No reply to '{id}' within {timeout ?? 30} s" }, statusCode: 504);
    }
    return Results.Content(reply.Task.Result, "application/json");
});
app.MapPost("/control/code", async (HttpRequest r) =>
{
    var body = (await JsonNode.ParseAsync(r.Body))!;
    var code = body["code"]?.ToString() ?? Random.Shared.Next(100000, 1000000).ToString();
    codes[code] = body["settings"]?.DeepClone();
    return Results.Json(new JsonObject { ["code"] = code, ["settings"] = codes[code]?.DeepClone() });
});
app.MapPost("/control/remote-command", async (HttpRequest r) =>
{
    var body = (await JsonNode.ParseAsync(r.Body))!;
    var command = new JsonObject
    {
        ["commandId"] = Guid.NewGuid().ToString(),
        ["createdUtcDateTime"] = DateTime.UtcNow,
        ["type"] = body["type"]?.DeepClone(),
        ["parameters"] = body["parameters"]?.DeepClone(),
    };
    remoteCommands.Enqueue(command);
    return Results.Json(command.DeepClone());
});
app.MapGet("/control/received", () =>
{
    lock (received)
        return Results.Json(new JsonArray(received.Select(x => x.DeepClone()).ToArray()));
});
app.MapGet("/control/connection", () =>
{
    var c = connection?.DeepClone().AsObject() ?? new JsonObject();
    c["connected"] = plugin is { State: WebSocketState.Open };
    return Results.Json(c);
});

app.Run();

IResult Done(HttpContext ctx) => Results.Json(new { success = true, description = $"Received #{ctx.Items["n"]}" });

async Task<JsonObject> Record(HttpRequest r, bool readBody)
{
    var rec = new JsonObject
    {
        ["method"] = r.Method,
        ["host"] = r.Host.Value,
        ["path"] = r.Path.Value,
        ["query"] = new JsonObject(r.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)q.Value.ToString()))),
        ["claims"] = Claims(r.Headers.Authorization.ToString()),
    };
    if (readBody && r.HasFormContentType)
    {
        var form = await r.ReadFormAsync();
        rec["fields"] = new JsonObject(form.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value.ToString())));
        rec["files"] = new JsonArray(form.Files.Select(f => (JsonNode)new JsonObject
        {
            ["name"] = f.Name, ["fileName"] = f.FileName, ["size"] = f.Length, ["entries"] = ZipEntries(f),
        }).ToArray());
    }
    else if (readBody)
    {
        var bytes = new MemoryStream();
        await r.Body.CopyToAsync(bytes);
        if (bytes.Length > 0)
        {
            rec["size"] = bytes.Length;
            rec["body"] = Parse(Encoding.UTF8.GetString(bytes.ToArray()));
        }
    }
    r.HttpContext.Items["n"] = Add(rec);
    return rec;
}

int Add(JsonObject rec)
{
    lock (received)
    {
        rec["n"] = received.Count + 1;
        received.Add(rec);
        return received.Count;
    }
}

void Complete(string reply)
{
    var id = (Parse(reply) as JsonObject)?["id"]?.ToString();
    if (id != null && replies.TryRemove(Key(id), out var waiting))
        waiting.TrySetResult(reply);
}

static string Key(string id) => Guid.TryParse(id, out var g) ? g.ToString() : id;

static JsonNode? Parse(string text)
{
    try { return JsonNode.Parse(text); }
    catch (System.Text.Json.JsonException) { return text; }
}

// The bearer token's claims (organization_id, terminal_id, crm_id); the signature is not checked.
static JsonNode? Claims(string authorization)
{
    var parts = authorization.StartsWith("Bearer ") ? authorization[7..].Split('.') : [];
    if (parts.Length != 3)
        return null;
    var payload = parts[1].Replace('-', '+').Replace('_', '/');
    try { return JsonNode.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='))); }
    catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { return null; }
}

static JsonArray? ZipEntries(IFormFile file)
{
    if (!file.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        return null;
    try
    {
        using var zip = new ZipArchive(file.OpenReadStream());
        return new JsonArray(zip.Entries.Select(e => (JsonNode)new JsonObject { ["name"] = e.FullName, ["size"] = e.Length }).ToArray());
    }
    catch (Exception e) when (e is InvalidDataException or ArgumentException) { return null; }
}
