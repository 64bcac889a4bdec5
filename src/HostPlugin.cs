using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace AchievementTracker
{
    // Small BepInEx plugin that serves a web page for the Steam-achievement checklist.
    // Drop this folder under BepInEx/plugins/ and start the game.
    //
    // HostPlugin is infrastructure only: it owns config, the tick, the HTTP server and
    // the web assets. All Valheim-specific behaviour lives in TrackerModule, which the
    // host reaches only through the delegates of a Loaded record.
    [BepInPlugin(Guid, "Achievement Tracker", "1.1.0")]
    public class HostPlugin : BaseUnityPlugin
    {
        public const string Guid = "gardarex.achievementtracker";

        /// <summary>
        /// The host reaches the module only through these delegates. Handle takes the path and
        /// query and returns JSON, or null for an unknown endpoint, which Respond turns into a 404.
        /// </summary>
        class Loaded
        {
            public Action Tick;
            public Func<string, string, string> Handle;
            public Action Dispose;
            public string Name;
        }

        ConfigEntry<int> _port;
        ConfigEntry<float> _tick;

        /// <summary>
        /// Read by HTTP pool threads as well as the Unity main thread. Readers copy it into a local
        /// once, so the null check and the call use the same record.
        /// </summary>
        volatile Loaded _module;
        /// <summary>
        /// Written by Update on the main thread and read by HTTP threads for /api/host and 503
        /// bodies.
        /// </summary>
        volatile string _lastError = "";
        string _lastTickError;
        float _nextTick;
        volatile bool _stopping;

        // Each client is handled on a pool thread, but bounded: a flood of
        // connections must not spawn an unlimited number of threads.
        int _activeClients;
        const int MaxClients = 32;

        readonly List<TcpListener> _listeners = new List<TcpListener>();

        string _pluginDir;

        void Awake()
        {
            _pluginDir = Path.GetDirectoryName(Info.Location)
                         ?? Path.Combine(Paths.PluginPath, "AchievementTracker");

            _port = Config.Bind("Server", "Port", 8787,
                "Port for the tracker page: http://localhost:<port>/");
            _tick = Config.Bind("Server", "RefreshSeconds", 1f,
                "How often the game data snapshot is rebuilt.");

            var builtIn = new TrackerModule(Logger, _pluginDir);
            _module = new Loaded { Tick = builtIn.Tick, Handle = builtIn.Handle, Dispose = builtIn.Dispose, Name = "built-in" };

            StartServer();
        }

        string WebRoot { get { return Path.Combine(_pluginDir, "web"); } }

        void Update()
        {
            // Unscaled time keeps the refresh running when the game's time scale is zero.
            float now = Time.unscaledTime;
            if (now < _nextTick) return;
            // The 0.2 s floor means a RefreshSeconds of 0 or below still ticks at most five times
            // a second.
            _nextTick = now + Mathf.Max(0.2f, _tick.Value);

            var m = _module;
            if (m == null) return;
            try
            {
                m.Tick();
                _lastTickError = null;
            }
            catch (Exception e)
            {
                // Update() runs every frame; never let an exception propagate or the
                // game logs the same error continuously. Log once per distinct error.
                string message = (e.InnerException ?? e).ToString();
                if (message != _lastTickError) Logger.LogError("Module tick failed: " + message);
                _lastTickError = message;
                _lastError = message;
            }
        }

        void StartServer()
        {
            // Listen on BOTH loopback stacks, so the address preference doesn't matter:
            // localhost may resolve to 127.0.0.1, ::1, or both (Happy Eyeballs), and
            // binding a single family would make the page flakily unreachable.
            int port = _port.Value;
            foreach (var ip in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                try
                {
                    var l = new TcpListener(ip, port);
                    // IPv4 loopback has its own listener, so the IPv6 socket takes
                    // IPv6 traffic only.
                    if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                        l.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                    // No SO_REUSEADDR: registering game state is a local-only, single-user
                    // page, and two copies of the game must not be able to share it.
                    l.Start();
                    _listeners.Add(l);

                    var t = new Thread(() => Accept(l)) { IsBackground = true, Name = "AchievementTracker HTTP " + ip };
                    t.Start();
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Could not listen on " + ip + ":" + port + ": " + e.Message);
                }
            }

            if (_listeners.Count > 0)
                Logger.LogInfo("Achievement tracker page: http://localhost:" + port + "/");
            else
                Logger.LogError("Could not start web server on port " + port);
        }

        void Accept(TcpListener l)
        {
            // Transient accept failures (e.g. after a connection reset) must not kill
            // the listener for the whole session; only the first one is logged.
            bool loggedStreak = false;
            while (!_stopping)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception e)
                {
                    // OnDestroy stops the listener, which makes AcceptTcpClient throw. This exits
                    // quietly instead of logging it as a failure.
                    if (_stopping) break;
                    if (!loggedStreak) Logger.LogWarning("HTTP accept: " + e.Message);
                    loggedStreak = true;
                    // The pause keeps a persistent accept failure from spinning a CPU core.
                    Thread.Sleep(500);
                    continue;
                }

                // The slot is reserved before the check, so the two accept threads sharing this
                // counter cannot both slip past the limit. The 33rd concurrent client is closed
                // without a response.
                if (Interlocked.Increment(ref _activeClients) > MaxClients)
                {
                    Interlocked.Decrement(ref _activeClients);
                    c.Close();
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The slot is released in finally, so a client that throws still frees it.
                    try { ServeClient(c); } finally { Interlocked.Decrement(ref _activeClients); }
                });
            }
        }

        void ServeClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Each send and receive gives up after 5 s, so a silent client holds a pool
                    // thread and a client slot for a bounded time.
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;
                    var stream = client.GetStream();
                    string head = ReadHead(stream);
                    if (head == null) return;

                    string path, query;
                    if (!Http.Target(head, out path, out query))
                    {
                        Write(stream, 400, "text/plain", Encoding.UTF8.GetBytes("Bad request"));
                        return;
                    }

                    // DNS-rebinding and cross-site guard.
                    if (!Http.IsAllowedRequest(head))
                    {
                        Write(stream, 403, "text/plain", Encoding.UTF8.GetBytes("Forbidden"));
                        return;
                    }

                    int code; string type; byte[] body;
                    // Handler exceptions become a generic 500. The message goes only to the log.
                    try { Respond(path, query, out code, out type, out body); }
                    catch (Exception e) { Logger.LogWarning("HTTP " + path + ": " + e.Message); code = 500; type = "text/plain"; body = Encoding.UTF8.GetBytes("Internal error"); }

                    Write(stream, code, type, body);
                }
                // Client went away mid-request (send/receive fault); never surface to Thread.UnhandledException.
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (Exception e) { Logger.LogWarning("HTTP client: " + e.Message); }
            }
        }

        /// <summary>Request line + headers, up to the blank line; null on error/timeout.</summary>
        static string ReadHead(NetworkStream s)
        {
            // The head must fit in 8192 bytes. A larger head yields null, and the connection
            // closes without a response.
            var buf = new byte[8192];
            int n = 0;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (n < buf.Length)
            {
                int r = s.Read(buf, n, buf.Length - n);
                // The deadline is checked only after a read returns. One blocked read is bounded
                // by ReceiveTimeout, so the total wait can exceed 10 s by one read timeout.
                if (r <= 0 || DateTime.UtcNow > deadline) return null;
                n += r;
                // The scan restarts three bytes before the new data, so a terminator split across
                // reads is still found, e.g. "\r\n" ending one read and "\r\n" starting the next.
                for (int i = Math.Max(0, n - r - 3); i + 3 < n; i++)
                    if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                    {
                        // The result keeps the CRLF that ends the last header line but drops the
                        // blank line, so Header sees every header line complete.
                        return Encoding.ASCII.GetString(buf, 0, i + 2);
                    }
                // No complete header set yet — keep reading (request line often spans TCP packets).
            }
            return null;
        }

        static void Write(NetworkStream s, int code, string type, byte[] body)
        {
            // Codes with no listed phrase, such as 500, go out as "Error".
            string reason = code == 200 ? "OK" : code == 400 ? "Bad Request" : code == 403 ? "Forbidden"
                      : code == 404 ? "Not Found" : code == 503 ? "Service Unavailable" : "Error";
            // The html, js and css types from ContentType already name a charset and are left
            // alone. Bare "application/json" gets one here.
            if (!type.Contains("charset") && (type.StartsWith("text") || type == "application/json"))
                type += "; charset=utf-8";
            var head = Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\n",
                code, reason, type, body.Length) +
                "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        void Respond(string path, string query, out int code, out string type, out byte[] body)
        {
            code = 200;
            type = "application/json";
            body = null;
            string json = null;

            if (path == "/api/host")
            {
                var m = _module;
                json = "{\"module\":" + (m != null ? "true" : "false")
                     + ",\"name\":" + Http.JsonString((m != null ? m.Name : null) ?? "")
                     + ",\"error\":" + Http.JsonString(_lastError) + "}";
            }
            else if (path.StartsWith("/api/"))
            {
                var m = _module;
                json = m != null ? m.Handle(path, query) : null;
                if (json == null)
                {
                    // A null from Handle means 404 while a module exists, or 503 when none is
                    // loaded.
                    code = m == null ? 503 : 404;
                    json = "{\"error\":" + Http.JsonString(
                        m == null ? "module not loaded: " + _lastError : "unknown endpoint") + "}";
                }
            }
            else
            {
                string file = Http.StaticFile(WebRoot, path);
                if (file == null || !File.Exists(file))
                {
                    code = 404;
                    type = "text/plain";
                    json = "Not found";
                }
                else
                {
                    type = Http.ContentType(file);
                    body = File.ReadAllBytes(file);
                }
            }

            // Every branch except a found static file leaves text in json, which becomes the UTF-8
            // body here.
            if (body == null) body = Encoding.UTF8.GetBytes(json);
        }

        void OnDestroy()
        {
            // This is set before the listeners stop, so Accept threads treat the resulting
            // exception as shutdown.
            _stopping = true;
            foreach (var l in _listeners)
            {
                try { l.Stop(); } catch (Exception e) { Logger.LogWarning("Stop listener: " + e.Message); }
            }
            _listeners.Clear();

            var m = _module;
            try { if (m != null) m.Dispose(); } catch (Exception e) { Logger.LogWarning("Module dispose: " + e.Message); }
        }
    }
}
