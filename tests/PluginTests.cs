/*
 * Drives the plug-in end to end over real sockets. GameFixture loads the sample world, picks a
 * free loopback port, writes it into the plug-in's config and loads both plug-ins; every
 * PluginTests case shares that one instance through the xunit collection. Requests are raw TCP
 * text, so malformed heads can be sent. Poll runs game frames between requests so that ticks can
 * fill the catalog and state. A few cases build their own TrackerModule or plug-in and restore the
 * shared config and plug-in registry afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AchievementTracker;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace AchievementTracker.Tests
{
    /// <summary>The stand-in game with the sample world and both plug-ins, on a free port set in the .cfg.</summary>
    public sealed class GameFixture : IDisposable
    {
        readonly GameObject _manager;
        public readonly int Port;

        public GameFixture()
        {
            SampleWorld.Load();
            // The port is chosen and written to the config before LoadPlugins, so the plug-ins
            // find it when they start.
            Port = FreePort();
            WriteConfig(Port);
            _manager = Program.LoadPlugins(typeof(SampleMod), typeof(HostPlugin));
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS pick a free port. The listener stops at once, so the
            // port is only likely to be free, not reserved, when the plug-in binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The plug-in's .cfg: the port, and a tick as often as the plug-in allows.</summary>
        public static void WriteConfig(int port)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, HostPlugin.Guid + ".cfg"), "[Server]\nPort = " + port + "\nRefreshSeconds = 0\n");
        }

        public (int Code, string Type, string Body) Send(string head) => Send(Port, head);

        /// <summary>Sends a raw request head and gives the status code, content type and body.</summary>
        public static (int Code, string Type, string Body) Send(int port, string head)
        {
            using TcpClient c = new TcpClient("127.0.0.1", port);
            NetworkStream s = c.GetStream();
            byte[] req = Encoding.ASCII.GetBytes(head + "\r\n\r\n");
            s.Write(req, 0, req.Length);
            // ReadToEnd returns only when the server closes the connection, so each call gets
            // exactly one response.
            string all = new StreamReader(s, Encoding.UTF8).ReadToEnd();
            int split = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // The status code is the second space-separated word of the status line. The head
            // given to Header keeps its final CRLF, so the last header line ends like the others.
            // The body starts after the blank line.
            return (int.Parse(all.Split(' ')[1]), Http.Header(all.Substring(0, split + 2), "Content-Type"), all.Substring(split + 4));
        }

        /// <summary>
        /// The Host header names localhost on the test port, which the host check accepts.
        /// </summary>
        public (int Code, string Type, string Body) Get(string path) => Send("GET " + path + " HTTP/1.1\r\nHost: localhost:" + Port);

        /// <summary>Runs frames until the JSON at path satisfies until, for at most 10 s.</summary>
        public JObject Poll(string path, Func<JObject, bool> until)
        {
            JObject last = null;
            // Each round runs one frame, fetches and tests the JSON, and sleeps 20 ms. The last
            // body parsed goes into the timeout message.
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                MonoBehaviour.RunFrame();
                last = JObject.Parse(Get(path).Body);
                if (until(last)) return last;
            }
            throw new TimeoutException(path + ": " + last);
        }

        public void Dispose() => UnityEngine.Object.Destroy(_manager);
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("game")]
    public class PluginTests
    {
        readonly GameFixture _game;

        public PluginTests(GameFixture game) { _game = game; }

        [Fact]
        public void CatalogHasEveryMapFilledAndNamesTheMod()
        {
            // The catalog version is 0 until a catalog has been built, so this waits for the first
            // build.
            JObject cat = _game.Poll("/api/catalog", c => (int)c["v"] != 0);
            foreach (string map in new[] { "achievements", "modded", "recipes", "itemInfo", "cook", "ferment", "smelt", "drops", "pickables",
                                           "creatures", "fishBiomes", "fishBaits", "treeBiomes", "pieces", "names" })
                Assert.NotEmpty(cat[map]);
            Assert.Equal("Sample Swords", (string)cat["modded"]["$item_sword_bronze"]);
            Assert.Equal("Cooking station", (string)cat["names"]["$piece_cookingstation"]);
            Assert.Equal(new[] { 1, 17 }, new[] { (int)cat["creatures"]["Boar"][2], (int)cat["creatures"]["Boar"][3] });
        }

        [Fact]
        public void StateShowsProgressStationsAndAvailability()
        {
            // Waits for both ok and a non-empty avail, so the assertions below find availability
            // filled in.
            JObject st = _game.Poll("/api/state", s => (bool)s["ok"] && s["avail"].HasValues);
            // Lumberjack: 11 chops at its difficulty, 14 over the run.
            Assert.Equal(11, (float)st["ach"][0][1][0]);
            Assert.Equal(14, (float)st["ach"][0][2]["0"]);
            Assert.Equal(2, (float)st["current"]["Trophies"]);
            Assert.Equal(20, (int)st["inv"]["$item_wood"]);
            // Owners come out as labels: the server, the local player as "you", and another player
            // by name.
            Assert.Equal(new[] { "server", "you", "Bjorn" }, st["stations"].Select(s => (string)s["owner"]));
            Assert.Equal(2, (int)st["stations"][0]["level"]);
            Assert.Equal("Cooked meat", (string)st["stations"][1]["slots"][1][2]);
            Assert.True((bool)st["avail"]["items"]["$item_torch"][0]);
            Assert.Equal(new JArray("$item_leatherscraps"), st["avail"]["items"]["$item_chest_leather"][3]);
            Assert.True((bool)st["avail"]["pieces"]["$piece_cookingstation"][0]);
            Assert.Equal(4, (int)st["avail"]["chestInv"]["$item_leatherscraps"]);
            Assert.Equal(2.8f, (float)st["chestDist"]["$item_wood"]);
            Assert.Equal(0, (int)st["avail"]["verify"]["mismatches"]);
        }

        [Fact]
        public void StateIsNotReadyOutsideAWorld()
        {
            Player player = Player.m_localPlayer;
            Player.m_localPlayer = null;
            // The local player is restored in finally because the fixture is shared and later
            // tests need it.
            try { Assert.Equal("Not in a world yet", (string)_game.Poll("/api/state", s => !(bool)s["ok"])["reason"]); }
            finally { Player.m_localPlayer = player; }
        }

        [Fact]
        public void StateWaitsForARequestAfterFiveIdleSeconds()
        {
            TrackerModule module = new TrackerModule(new ManualLogSource("test"), ".");
            // The private last-request time is set six seconds back, past the five-second idle
            // limit, so the first tick treats the module as idle.
            typeof(TrackerModule).GetField("_lastRequestTicks", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(module, DateTime.UtcNow.AddSeconds(-6).Ticks);
            module.Tick();
            // The first state request after an idle tick gets a waking-up reply and counts as a
            // request, so the next tick produces full state.
            Assert.Contains("Waking up", module.Handle("/api/state", ""));
            module.Tick();
            Assert.Contains("\"ok\":true", module.Handle("/api/state", ""));
        }

        [Fact]
        public void StateSkipsANullGoal()
        {
            TrackerModule module = new TrackerModule(new ManualLogSource("test"), ".");
            var goals = Achievements.m_instance.m_achievementLists[0].m_achievements;
            // The null goal is present only around one tick and is removed in finally, so the
            // shared list is restored even if the tick throws.
            goals.Add(null);
            try { module.Tick(); }
            finally { goals.Remove(null); }
            Assert.Contains("\"ok\":true", module.Handle("/api/state", ""));
        }

        [Fact]
        public void RebuildRaisesTheCatalogVersion()
        {
            int v = (int)_game.Poll("/api/catalog", c => (int)c["v"] != 0)["v"];
            // A state request comes first, so the module has had a recent request when the rebuild
            // is asked for.
            _game.Get("/api/state");
            Assert.Equal("{\"ok\":true}", _game.Get("/api/rebuild").Body);
            // The rebuilt catalog must carry a version above the one read before the rebuild.
            _game.Poll("/api/catalog", c => (int)c["v"] > v);
        }

        [Fact]
        public void HostReportsTheModule()
        {
            JObject host = JObject.Parse(_game.Get("/api/host").Body);
            Assert.Equal("built-in", (string)host["name"]);
            Assert.Equal("", (string)host["error"]);
        }

        [Fact]
        public void DestroyingThePluginStopsItsListeners()
        {
            string cfg = Path.Combine(Paths.ConfigPath, HostPlugin.Guid + ".cfg");
            string before = File.ReadAllText(cfg);
            // The registry entry and the config are saved here and put back in finally, because
            // loading a second plug-in instance and writing a new port change both.
            PluginInfo info = Chainloader.PluginInfos[HostPlugin.Guid];
            int port = GameFixture.FreePort();
            try
            {
                GameFixture.WriteConfig(port);
                GameObject manager = Program.LoadPlugins(typeof(HostPlugin));
                Assert.Equal(200, GameFixture.Send(port, "GET /api/host HTTP/1.1\r\nHost: localhost:" + port).Code);
                UnityEngine.Object.Destroy(manager);
                // The connect fails right after Destroy, so destroying the manager object has
                // already closed the listener.
                SocketException refused = Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Dispose());
                Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
            }
            finally
            {
                File.WriteAllText(cfg, before);
                Chainloader.PluginInfos[HostPlugin.Guid] = info;
            }
        }

        [Fact]
        public void GuardAnswers400And403And404()
        {
            // A request line that cannot be parsed gives 400 and a foreign Host gives 403. An
            // unknown API path, a missing file, and an encoded dot segment that would leave the
            // web root all give 404.
            Assert.Equal(400, _game.Send("GARBAGE").Code);
            Assert.Equal(403, _game.Send("GET /api/state HTTP/1.1\r\nHost: attacker.example:" + _game.Port).Code);
            Assert.Equal(404, _game.Get("/api/nothing").Code);
            Assert.Equal(404, _game.Get("/missing.js").Code);
            Assert.Equal(404, _game.Get("/%2e%2e/AchievementTracker.dll").Code);
        }

        [Fact]
        public void PageAndScriptAreServed()
        {
            (int code, string type, string body) = _game.Get("/");
            // The page is UTF-8 HTML that references app.js, and app.js is served as UTF-8
            // JavaScript.
            Assert.Equal((200, "text/html; charset=utf-8"), (code, type));
            Assert.Contains("app.js", body);
            Assert.Equal("text/javascript; charset=utf-8", _game.Get("/app.js").Type);
        }
    }
}
