// A plain stand-in for an Eldenix hub, which the driver reaches in Direct mode: a web socket at
// /wsapi that serves a home file (app_get_home), stores and echoes endpoint values (set_endpoint),
// prints the scenes played (play_scene), and a /login that answers as a sign-in service whose
// licence check stays in force: it always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed class EldenixHub
{
    readonly string _homeFile, _user, _listenId;
    readonly Action<string> _print;
    readonly object _lock = new object();
    readonly List<WebSocket> _sockets = new List<WebSocket>();
    readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    JsonObject _home;
    DateTime _loaded;
    WebApplication _app;

    EldenixHub(string homeFile, string user, string listenId, Action<string> print)
    {
        _homeFile = homeFile;
        _user = user;
        _listenId = listenId;
        _print = print;
    }

    /// <summary>Listens on 127.0.0.1 only.</summary>
    public static async Task<EldenixHub> StartAsync(int port, string homeFile, string user, string listenId, Action<string> print)
    {
        var hub = new EldenixHub(homeFile, user, listenId, print);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/wsapi", hub.AcceptAsync);
        app.MapPost("/login", hub.LoginAsync);
        // A stop, or Ctrl+C, drops the drivers' sockets as a hub that goes away would.
        app.Lifetime.ApplicationStopping.Register(() => { lock (hub._lock) foreach (var ws in hub._sockets) ws.Abort(); });
        await app.StartAsync();
        hub._app = app;
        print("Eldenix hub stand-in on ws://127.0.0.1:" + port + "/wsapi");
        return hub;
    }

    public async Task StopAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public Task WaitForShutdownAsync() { return _app.WaitForShutdownAsync(); }

    async Task AcceptAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        if (ctx.Request.Query["user"] != _user || ctx.Request.Query["listen_id"] != _listenId)
        {
            _print("Refused a driver: user " + ctx.Request.Query["user"] + ", listen_id " + ctx.Request.Query["listen_id"]);
            ctx.Response.StatusCode = 401;
            return;
        }
        using (var ws = await ctx.WebSockets.AcceptWebSocketAsync())
        {
            lock (_lock) _sockets.Add(ws);
            _print("Driver connected");
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    await HandleAsync(ws, text);
                }
            }
            catch (Exception e) when (!(e is WebSocketException)) { _print("Hub error: " + e.Message); }
            catch (WebSocketException) { }
            finally
            {
                lock (_lock) _sockets.Remove(ws);
                _print("Driver disconnected");
            }
        }
    }

    async Task HandleAsync(WebSocket ws, string text)
    {
        var msg = JsonNode.Parse(text) as JsonObject;
        var command = (string)msg?["command"];
        if (command == "app_get_home")
        {
            string answer;
            lock (_lock)
            {
                var home = Home();
                answer = new JsonObject
                {
                    ["command"] = "app_set_home",
                    ["home"] = home["home"]?.DeepClone(),
                    ["endpoints"] = home["endpoints"]?.DeepClone(),
                    ["scenes"] = home["scenes"]?.DeepClone(),
                }.ToJsonString();
            }
            await SendAsync(new[] { ws }, answer);
        }
        else if (command == "set_endpoint")
        {
            var id = (string)msg["device_id"] + "__" + (string)msg["endpoint_id"];
            var property = (string)msg["property"];
            _print("set_endpoint " + id + " " + (string)msg["option_id"] + "=" + (string)msg["value"]
                + (string.IsNullOrEmpty(property) ? "" : " " + property));
            await SetAsync(id, (string)msg["option_id"], JsonValue.Create((string)msg["value"]));
        }
        else if (command == "play_scene")
        {
            var id = (string)msg["scene_id"];
            JsonNode scene;
            lock (_lock) scene = Home()["scenes"]?.AsArray().FirstOrDefault(s => Text(s["id"] ?? s["scene_id"]) == id);
            _print(scene == null ? "play_scene " + id + ": unknown scene" : "play_scene " + id + " " + (string)scene["name"]);
        }
    }

    /// <summary>Changes a value as a device would ("+1" and "-1" step a number) and sends it to every driver.</summary>
    public async Task SetAsync(string endpointId, string optionId, JsonNode value)
    {
        JsonObject option;
        lock (_lock)
        {
            var endpoint = Home()["endpoints"]?.AsArray().FirstOrDefault(e => (string)e["id"] == endpointId
                || (string)e["device_id"] + "__" + (string)e["endpoint_id"] == endpointId);
            option = endpoint?["options"]?.AsArray().FirstOrDefault(o => (string)o["option_id"] == optionId) as JsonObject;
            if (option == null) { _print("Unknown endpoint or option: " + endpointId + " " + optionId); return; }
            var text = Text(value);
            if (text == "+1" || text == "-1")
                value = (double.TryParse(Text(option["value"]), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var now) ? now : 0) + double.Parse(text);
            option["value"] = value;
            endpointId = (string)endpoint["id"];
        }
        List<WebSocket> all;
        lock (_lock) all = _sockets.ToList();
        await SendAsync(all, new JsonObject
        {
            ["command"] = "set_endpoint", ["endpoint"] = endpointId, ["option_id"] = optionId, ["value"] = value?.DeepClone(),
        }.ToJsonString());
    }

    async Task LoginAsync(HttpContext ctx)
    {
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        _print("Login of " + (string)JsonNode.Parse(body)?["user"] + ": refused, the licence has expired");
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync("{\"error\":\"license_expired\"}");
    }

    /// <summary>The home file, read again when it has changed on disk.</summary>
    JsonObject Home()
    {
        var written = File.GetLastWriteTimeUtc(_homeFile);
        if (_home == null || written != _loaded)
        {
            _home = JsonNode.Parse(File.ReadAllText(_homeFile)).AsObject();
            _loaded = written;
        }
        return _home;
    }

    static string Text(JsonNode node)
    {
        return node == null ? null : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)node : node.ToJsonString();
    }

    async Task SendAsync(IEnumerable<WebSocket> sockets, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync();
        try
        {
            foreach (var ws in sockets)
                try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception e) { _print("Send failed: " + e.Message); }
        }
        finally { _sendLock.Release(); }
    }
}
