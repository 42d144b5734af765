/*
 * Keeps one app-user session with the Eldenix cloud running in the background and turns its
 * messages into events. Start cancels any earlier run and launches RunAsync. That loop logs in
 * with an HTTP POST, or takes a direct address from the settings, and opens a web socket.
 * ReceiveLoopAsync and HomeTimerAsync then share the socket until it drops, and the loop waits
 * with a growing delay before trying again. Handle parses each complete text message: app_set_home
 * replaces the stored home, and set_endpoint updates one option in it. Commands go out through
 * Send, which serializes writes with a semaphore on a pool task and aborts the socket when a write
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eldenix.Core
{
    /// <summary>
    /// One connection to the Eldenix cloud, logged in as an app user.
    ///
    /// The login is a JSON POST (user/password -> server, project and user identifier),
    /// then a web socket to <server>?type=app_cloud&auth=1&user=...&listen_id=...
    /// The cloud sends the whole home (app_set_home) and then the options that changed
    /// (set_endpoint).
    /// </summary>
    public sealed class EldenixClient : IDisposable
    {
        /// <summary>
        /// Raised on the receive task after each app_set_home, with the newly built home that Home
        /// returns from then on.
        /// </summary>
        public event Action<EldenixHome> HomeReceived;
        /// <summary>
        /// Raised on the receive task, outside _lock, after a set_endpoint message has stored its
        /// value in the live home.
        /// </summary>
        public event Action<EldenixEndpoint, string> ValueChanged;   // endpoint, option id
        /// <summary>
        /// Raised only when the state actually flips: true on the first app_set_home of a
        /// connection, false when a connection ends or Stop runs.
        /// </summary>
        public event Action<bool> OnlineChanged;
        /// <summary>Something the user should know (shown by the driver).</summary>
        public event Action<string> Problem;

        /// <summary>
        /// Read under _lock because Handle swaps the instance from the receive task; the same
        /// object keeps receiving option values from later set_endpoint messages.
        /// </summary>
        public EldenixHome Home { get { lock (_lock) return _home; } }
        /// <summary>
        /// True from the first app_set_home of a connection until that connection ends or Stop is
        /// called.
        /// </summary>
        public bool Online { get { return _online; } }
        /// <summary>
        /// Local time of the last switch to online; null while offline.
        /// </summary>
        public DateTime? OnlineSince { get; private set; }
        /// <summary>
        /// Counts every loop pass after the first, whether the previous connection failed or ended
        /// normally.
        /// </summary>
        public int Reconnects { get; private set; }   // diagnostics

        readonly EldenixSettings _settings;
        readonly Action<string> _log;
        /// <summary>
        /// Belongs to the running RunAsync; Stop cancels and clears it, so the next Start creates a
        /// fresh one.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// The connected socket, or null between connections; it is set only after the handshake
        /// and is read by Send, Reconnect and Stop.
        /// </summary>
        ClientWebSocket _ws;
        /// <summary>
        /// Reused across reconnects; cleared after a login error and replaced after five failed
        /// connections.
        /// </summary>
        LoginResult _login;
        EldenixHome _home;
        bool _online;
        /// <summary>
        /// UTC time of the last complete message; HomeTimerAsync compares it with Silence.
        /// </summary>
        DateTime _lastReceive;
        readonly object _lock = new object();
        /// <summary>
        /// Allows only one SendAsync on the socket at a time.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        // The home is asked for quickly until the first app_set_home arrives, more slowly after
        // 20 tries, and every 10 minutes once online.
        static readonly TimeSpan HomeRetry = TimeSpan.FromSeconds(3);
        static readonly TimeSpan HomeRetrySlow = TimeSpan.FromSeconds(30);
        static readonly TimeSpan Refresh = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Longer than Refresh, so the answer to the ten-minute home request normally arrives
        /// before a connection counts as silent.
        /// </summary>
        static readonly TimeSpan Silence = TimeSpan.FromMinutes(11);
        /// <summary>
        /// Limits for the login POST, the web-socket handshake, and one send including its wait for
        /// _sendLock.
        /// </summary>
        static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(30);
        static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
        static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);

        public EldenixClient(EldenixSettings settings, Action<string> log)
        {
            _settings = settings;
            // A null log becomes a no-op, so every _log call below can skip a null check.
            _log = log ?? (_ => { });
        }

        public void Start()
        {
            // Cancels an earlier loop and aborts its socket before a new loop starts on the same
            // fields.
            Stop();
            // Adds TLS 1.2 to the protocols HttpWebRequest may use for the login and keeps those
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Start returns at once; RunAsync catches its own errors and exits only on
            // cancellation.
            Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            var cts = _cts; _cts = null;
            if (cts != null) cts.Cancel();
            var ws = _ws;
            // Aborting ends a pending ReceiveAsync at once instead of waiting for the next
            // message.
            if (ws != null) { try { ws.Abort(); } catch { } }
            // Raises OnlineChanged from the caller's thread if the client was online.
            SetOnline(false);
        }

        public void Dispose() { Stop(); }

        /// <summary>Sends a command to one endpoint ("OnOff","Slider","Open","Up"...).</summary>
        public void SetEndpoint(EldenixEndpoint ep, string optionId, string value, string property)
        {
            // Nothing is sent without an endpoint or an option id.
            if (ep == null || optionId == null) return;
            // Read once because RunAsync may replace it; before the first login, project_id goes
            // out empty.
            var login = _login;
            var msg = new Dictionary<string, object>
            {
                { "command", "set_endpoint" },
                { "project_id", login == null ? "" : login.ProjectId },
                { "device_id", ep.DeviceId ?? "" },
                { "endpoint_id", ep.EndpointId ?? "" },
                { "option_id", optionId },
                { "value", value ?? "" },
                { "property", property ?? "" }
            };
            _log("Send " + ep.Label + ": " + optionId + "=" + value + (string.IsNullOrEmpty(property) ? "" : " " + property));
            // Returns before the message is written; if the socket is not open, the command is
            // only logged and dropped.
            Send(Json.Write(msg));
        }

        public void PlayScene(string sceneId)
        {
            var login = _login;
            var msg = new Dictionary<string, object>
            {
                { "command", "play_scene" },
                { "project_id", login == null ? "" : login.ProjectId },
                { "scene_id", sceneId ?? "" }
            };
            // Takes the same fire-and-forget path as SetEndpoint, but the command is not logged.
            Send(Json.Write(msg));
        }

        /// <summary>Drops the web socket so the loop logs in and connects again.</summary>
        public void Reconnect()
        {
            // Only the socket is aborted, not _cts: the receive fails, ConnectAndReceiveAsync
            // returns through its cleanup, and RunAsync connects again after its delay.
            _log("Reconnect requested");
            var ws = _ws;
            if (ws != null) { try { ws.Abort(); } catch { } }
        }

        public void RequestHome()
        {
            // The answer arrives later as app_set_home through Handle; nothing here waits for it.
            Send("{\"command\":\"app_get_home\"}");
        }

        // ------------------------------------------------------------------------------------------

        void Send(string text)
        {
            var ws = _ws;                            // grab it once - a reconnect may swap _ws
            // Commands are not queued while offline; they are lost.
            if (ws == null || ws.State != WebSocketState.Open)
            { _log("Not connected, dropped: " + Shorten(text)); return; }
            // Fire and forget: callers must not wait behind a slow socket write, and two
            // SendAsync at once on one socket are not allowed.
            Task.Run(async () =>
            {
                // If an earlier send holds the lock for longer than SendTimeout, the socket is
                // treated as dead and aborted, instead of piling up more waiting tasks.
                if (!await _sendLock.WaitAsync(SendTimeout).ConfigureAwait(false))
                { _log("Send queue stuck, reconnecting"); try { ws.Abort(); } catch { } return; }
                try
                {
                    using (var cts = new CancellationTokenSource(SendTimeout))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
                        // endOfMessage is true, so each command goes out as one complete text
                        // message.
                        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    _log("Send failed (" + e.Message + "), reconnecting");
                    // Aborting makes the pending receive fail, which ends the connection and lets
                    // RunAsync rebuild it; the finally still releases the lock for later sends.
                    try { ws.Abort(); } catch { }
                }
                finally { _sendLock.Release(); }
            });
        }

        async Task RunAsync(CancellationToken ct)
        {
            // The delay starts at 5 s and doubles after each wait while it is under 60 s (5, 10,
            // 20, 40, 80). A login error sets it to 2 minutes, which is not doubled. A connection
            // that ends without an exception resets it to 5 s.
            var delay = TimeSpan.FromSeconds(5);
            // Connection failures since the last login; when it reaches 5, the next pass logs in
            // again to get a fresh server address.
            int failures = 0;
            bool first = true;
            while (!ct.IsCancellationRequested)
            {
                if (!first) Reconnects++;
                first = false;
                try
                {
                    // Direct mode rebuilds the login from the settings on every pass, so it never
                    // calls LoginAsync.
                    if (_settings.IsDirect)
                    {
                        // No cloud at all: connect straight to the configured web-socket address.
                        _login = new LoginResult
                        {
                            Server = _settings.WebSocketUrl,
                            Identifier = _settings.Identifier,
                            ProjectId = _settings.ProjectId,
                        };
                    }
                    else if (_login == null || failures >= 5)
                    {
                        // After a few failed connections, log in again - the cloud then gives
                        // us the current URL and project.
                        _login = await LoginAsync(ct).ConfigureAwait(false);
                        failures = 0;
                    }
                    // Returns when the cloud closes the socket or it stops being open; throws on
                    // connect or receive errors.
                    await ConnectAndReceiveAsync(_login, ct).ConfigureAwait(false);
                    // A connection that ended cleanly resets the backoff, so the next attempt
                    // comes after 5 s.
                    delay = TimeSpan.FromSeconds(5);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only our own cancellation ends the loop. A connect timeout also throws
                    // OperationCanceledException, but ct is not cancelled then, so it falls to the
                    // generic catch and counts as a failure.
                    break;
                }
                catch (EldenixLoginException e)
                {
                    // Forces a fresh login on the next pass instead of reusing the old result.
                    _login = null;
                    Report(e.Message);
                    delay = TimeSpan.FromMinutes(2);   // a wrong password does not get righter in five seconds
                }
                catch (Exception e)
                {
                    failures++;
                    _log("Connection problem: " + e.Message);
                    // The driver sees this until a home arrives, because SetOnline(true) reports
                    // null.
                    Report("Cannot reach the Eldenix cloud");
                }
                // Every pass ends offline, whether the connection closed, failed or never opened.
                SetOnline(false);
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                if (delay < TimeSpan.FromSeconds(60)) delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
            }
        }

        async Task ConnectAndReceiveAsync(LoginResult login, CancellationToken ct)
        {
            var url = login.Server;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "ws" + url.Substring(4);
            // Uses & when the server address already carries a query string.
            url += (url.IndexOf('?') >= 0 ? "&" : "?") +
                   "type=app_cloud&auth=1&user=" + Uri.EscapeDataString(login.Identifier) + "&listen_id=" + Uri.EscapeDataString(login.ProjectId);

            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                _log("Connecting to " + Redact(url));
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                { connectCts.CancelAfter(ConnectTimeout); await ws.ConnectAsync(new Uri(url), connectCts.Token).ConfigureAwait(false); }
                // Set only once connected; from here on Send, Reconnect and Stop can reach this
                // socket.
                _ws = ws;
                // Starts the silence clock at connect time, so a connection that never delivers a
                // message is aborted after Silence.
                _lastReceive = DateTime.UtcNow;
                _log("Connected, asking for the home");

                using (var timerCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Not awaited; the timer runs beside the receive loop and asks for the home on
                    // its first pass, because lastAsk starts at MinValue.
                    var timer = HomeTimerAsync(ws, timerCts.Token);
                    try
                    {
                        await ReceiveLoopAsync(ws, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Stops the timer, clears _ws and waits for the timer to finish before the
                        // using block disposes the socket; the timer's cancellation exception is
                        // swallowed.
                        timerCts.Cancel();
                        _ws = null;
                        try { await timer.ConfigureAwait(false); } catch { }
                    }
                }
            }
        }

        // -------------------- the whole home

        async Task HomeTimerAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Counts home requests sent while offline on this connection.
            int tries = 0;
            var lastAsk = DateTime.MinValue;
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var now = DateTime.UtcNow;
                // Offline, the home is requested every 3 s for the first 20 requests (about a
                // minute), then every 30 s; online, every 10 minutes.
                var retry = _online ? Refresh : (tries < 20 ? HomeRetry : HomeRetrySlow);
                if (now - lastAsk >= retry)
                {
                    // Fires once per connection, on the 21st request, because tries passes 20
                    // right after.
                    if (!_online && tries == 20) Report("The Eldenix controller does not answer (offline?)");
                    RequestHome();
                    lastAsk = now;
                    // Reset while online, so the count restarts from zero if the client later goes
                    // offline on this connection.
                    if (!_online) tries++; else tries = 0;
                }
                if (now - _lastReceive > Silence)
                {
                    _log("No message from the cloud for 11 minutes, reconnecting");
                    try { ws.Abort(); } catch { }
                    // The abort makes ReceiveAsync fail, and returning ends the timer; RunAsync
                    // then reconnects.
                    return;
                }
                // Checks once a second; cancellation throws here and ends the timer.
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Frames of up to 16 KiB are collected in message until EndOfMessage, so an
            // app_set_home spread over many frames is decoded as one text.
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close from the cloud returns normally, which RunAsync treats as a clean end
                // and answers with a 5 s delay.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _log("Cloud closed the connection");
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // GetBuffer avoids a copy; only the first Length bytes are valid.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // The stream is reused for the next message.
                message.SetLength(0);
                // Only complete messages refresh the silence clock.
                _lastReceive = DateTime.UtcNow;
                // A message that cannot be handled is logged and skipped; the connection stays
                // open.
                try { Handle(text); }
                catch (Exception e) { _log("Could not handle message: " + e.Message + " in " + Shorten(text)); }
            }
        }

        void Handle(string text)
        {
            var trimmed = text.TrimStart();
            // Empty texts and texts that are not JSON objects are ignored.
            if (trimmed.Length == 0 || trimmed[0] != '{') return;
            var msg = Json.ParseObject(trimmed);
            var command = Json.Str(msg, "command");
            if (command == "app_set_home")
            {
                // The home is built outside the lock; only the swap is locked, so readers of Home
                // briefly wait at most for an assignment.
                var home = EldenixHome.FromAppSetHome(msg);
                lock (_lock) _home = home;
                _log("Home received: " + home.Endpoints.Count + " endpoints, " + home.Scenes.Count + " scenes");
                // The first home of a connection switches the client online and clears any
                // reported problem.
                SetOnline(true);
                var h = HomeReceived; if (h != null) h(home);
            }
            else if (command == "set_endpoint")
            {
                // Holds the full endpoint Id, which is what EldenixHome.Find compares.
                var id = Json.Str(msg, "endpoint");
                var option = Json.Str(msg, "option_id");
                if (id == null || option == null) return;
                EldenixEndpoint ep;
                lock (_lock)
                {
                    ep = _home == null ? null : _home.Find(id);
                    // Updates for endpoints not in the current home are dropped without an event.
                    if (ep == null) return;
                    var o = ep.Option(option);
                    // An option the home did not list is added, so later reads and the Kind-based
                    // properties see it.
                    if (o == null) { o = new EldenixOption { Id = option }; ep.Options.Add(o); }
                    // A missing value key stores null.
                    object value; msg.TryGetValue("value", out value); o.Value = value;
                }
                var handler = ValueChanged;
                if (handler != null) handler(ep, option);
            }
        }

        sealed class LoginResult
        {
            public string ProjectId;
            public string Identifier;   // user_identifier from the login
            public string Server;       // web-socket address of the home server
        }

        /// <summary>
        /// Marks errors that retrying soon will not cure; RunAsync clears the login and waits two
        /// minutes after one.
        /// </summary>
        sealed class EldenixLoginException : Exception
        {
            public EldenixLoginException(string message) : base(message) { }
        }

        async Task<LoginResult> LoginAsync(CancellationToken ct)
        {
            // Rejects a user with no @ or with the @ as its first character before any request is
            // made.
            if (string.IsNullOrEmpty(_settings.User) || _settings.User.IndexOf('@') <= 0)
                throw new EldenixLoginException("The Eldenix user must look like name@CloudID");
            // The one-time code and push tokens are always sent empty.
            var body = Json.Write(new Dictionary<string, object>
            {
                { "user", _settings.User.Trim() }, { "password", _settings.Password ?? "" },
                { "otp", "" }, { "fcm_token", "" }, { "apns_token", "" }
            });
            _log("Logging in to " + _settings.LoginUrl + " as " + _settings.User);
            var req = (HttpWebRequest)WebRequest.Create(_settings.LoginUrl);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 20000;
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var loginCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (loginCts.Token.Register(req.Abort))
            {
                loginCts.CancelAfter(LoginTimeout);   // WebRequest.Timeout does not cover the GetRequestStream/GetResponse stage
                // The write gets ct only; the timeout works through the registered req.Abort.
                using (var stream = await req.GetRequestStreamAsync().ConfigureAwait(false))
                { await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false); }
                string answer;
                using (var resp = (HttpWebResponse)await req.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                { answer = await reader.ReadToEndAsync().ConfigureAwait(false); }
                // A Stop during the request still ends the login here instead of returning a
                // result.
                ct.ThrowIfCancellationRequested();
                answer = (answer ?? "").Trim();
                // An empty, [] or null answer is taken as rejected credentials.
                if (answer.Length == 0 || answer == "[]" || answer == "null")
                    throw new EldenixLoginException("Wrong Eldenix user name or password");
                var msg = Json.ParseObject(answer);
                var error = Json.Str(msg, "error");
                if (error == "license_expired")
                    throw new EldenixLoginException("The Eldenix licence of this home has expired");
                if (!string.IsNullOrEmpty(error))
                    throw new EldenixLoginException("Eldenix login refused: " + error);
                if (Json.Str(msg, "otp_required") == "true")
                    throw new EldenixLoginException("This Eldenix user needs an e-mail code; use an app user without e-mail");
                var login = new LoginResult
                {
                    ProjectId = Json.Str(msg, "project_id"),
                    Identifier = Json.Str(msg, "user_identifier"),
                    Server = Json.Str(msg, "server")
                };
                // All three values are needed to build the web-socket address, so a partial answer
                // counts as a login error.
                if (string.IsNullOrEmpty(login.ProjectId) || string.IsNullOrEmpty(login.Identifier) || string.IsNullOrEmpty(login.Server))
                    throw new EldenixLoginException("Unexpected answer from the Eldenix login");
                _log("Logged in, home server " + login.Server);
                return login;
            }
        }

        void SetOnline(bool online)
        {
            // No event is raised when the state does not change.
            if (_online == online) return;
            _online = online;
            OnlineSince = online ? DateTime.Now : default(DateTime?);
            if (online) Report(null);
            var h = OnlineChanged; if (h != null) h(online);
        }

        /// <summary>
        /// A null problem is not logged but is still passed to Problem, so the driver can clear its
        /// message.
        /// </summary>
        void Report(string problem)
        {
            if (problem != null) _log(problem);
            var h = Problem; if (h != null) h(problem);
        }

        /// <summary>
        /// Cuts everything after the first ?, so the user and project ids in the query stay out of
        /// the log.
        /// </summary>
        static string Redact(string url)
        {
            // The web-socket address carries the user only - never the password (that stays in the login POST).
            var i = url.IndexOf('?'); return i < 0 ? url : url.Substring(0, i) + "?type=app_cloud&...";
        }

        static string Shorten(string s)
        {
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            // Drops "project_id" and everything after it, then caps the result at 200 characters
            // plus "...".
            int i = s.IndexOf("\"project_id\"", StringComparison.Ordinal);
            if (i >= 0) s = s.Substring(0, i) + "...";
            return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
        }
    }
}
