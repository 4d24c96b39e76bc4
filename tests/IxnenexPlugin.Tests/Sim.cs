/*
 * Runs the real plugin through a PluginManager. Sim can write a settings object as JSON into a
 * fresh folder before Init. Tests then tick DataUpdate, fire actions and inputs, set properties
 * and read published ones, and End runs once. TestServer is a loopback HTTP listener that answers
 * each request on its own thread from a path-to-body map and records every path it receives. It
 * streams "/events" repeatedly until the listener closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using GameReaderCommon;
using Ixnenex.Plugin;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace IxnenexPlugin.Tests
{
    /// <summary>Drives the real plugin as SimHub does, with its settings file in a folder of its own.</summary>
    internal sealed class Sim : IDisposable
    {
        // GhostModule reads %APPDATA%\IXNENEX once per process, so APPDATA is set before any plugin starts.
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ixnenex-tests-" + Environment.ProcessId);

        /// <summary>
        /// A module initializer runs when the test assembly loads, so APPDATA is set before any
        /// test constructs a Sim.
        /// </summary>
        [ModuleInitializer]
        internal static void SetAppData() => Environment.SetEnvironmentVariable("APPDATA", AppData);

        public readonly PluginManager Pm;
        public readonly Ixnenex.Plugin.IxnenexPlugin Plugin;
        /// <summary>
        /// Tests change New between ticks; Data is passed by ref to DataUpdate, so the plugin may
        /// replace it.
        /// </summary>
        public GameData Data = new GameData { GameRunning = true, NewData = new StatusData() };
        private bool ended;

        public Sim(object settings = null)
        {
            // A new GUID folder per Sim keeps tests from reading each other's saved settings. The
            // folder is created only when settings are given, so without them Init finds no file.
            Pm = new PluginManager { SettingsFolder = Path.Combine(Path.GetTempPath(), "ixnenex-" + Guid.NewGuid().ToString("N")) };
            if (settings != null)
            {
                Directory.CreateDirectory(Pm.SettingsFolder);
                File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(settings));
            }
            // PluginManager is assigned before Init, so the plugin can reach the manager during
            // Init.
            Plugin = new Ixnenex.Plugin.IxnenexPlugin { PluginManager = Pm };
            Plugin.Init(Pm);
        }

        public string SettingsFile => Path.Combine(Pm.SettingsFolder, "IxnenexPlugin.GeneralSettings.json");
        public IxnenexSettings Saved => JsonConvert.DeserializeObject<IxnenexSettings>(File.ReadAllText(SettingsFile));
        public IxnenexSettings Settings => Plugin.Settings;
        public StatusData New => Data.NewData;

        /// <summary>
        /// Published names carry the plugin prefix, so sim["Version"] reads IxnenexPlugin.Version.
        /// </summary>
        public object this[string name] => Pm.GetPropertyValue("IxnenexPlugin." + name);

        public void Tick(int count = 1)
        {
            for (int i = 0; i < count; i++) Plugin.DataUpdate(Pm, ref Data);
        }

        public void Action(string name) => Pm.TriggerAction("IxnenexPlugin." + name);
        public void Press(string name) => Pm.TriggerInputPress("IxnenexPlugin." + name);
        public void Release(string name) => Pm.TriggerInputRelease("IxnenexPlugin." + name);
        public void Prop(string path, object value) => Pm.SetPropertyValue(path, value);

        /// <summary>Ticks until the condition holds (background fetches), for at most the given seconds.</summary>
        public bool TickUntil(Func<bool> condition, double seconds = 10)
        {
            // Each pass ticks once and then sleeps 20 ms, so the default 10 s allows roughly 500
            // ticks. False means the condition never held.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Tick();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        public void End()
        {
            // The flag makes End run once, so a test may call End and still leave the using block
            // without a second save.
            if (ended) return;
            ended = true;
            Plugin.End(Pm);
        }

        public void Dispose() => End();
    }

    /// <summary>An HTTP server on 127.0.0.1 and localhost answering GETs from a path → body map; "/events" is streamed as SSE.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Files;
        public readonly List<string> Requests = new List<string>();
        public readonly int Port;

        public TestServer(Dictionary<string, string> files, int port = 0)
        {
            Files = files;
            // With port 0 a free port is chosen; a caller can pass one to get a fixed address.
            Port = port != 0 ? port : FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Base => "http://127.0.0.1:" + Port;

        public string[] Seen { get { lock (Requests) return Requests.ToArray(); } }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port, which is read back and released for
        /// HttpListener.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { ctx = listener.GetContext(); } catch { return; }
                new Thread(() => Answer(ctx)) { IsBackground = true }.Start();
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(path);
            try
            {
                // Paths not in Files get a 404 with an empty body.
                if (!Files.TryGetValue(path, out var body)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                if (path != "/events") { ctx.Response.OutputStream.Write(bytes); ctx.Response.Close(); return; }
                ctx.Response.ContentType = "text/event-stream";
                while (listener.IsListening)
                {
                    // Files[path] is read again on every pass, so a test can change the event body
                    // while the stream is open. Writing after the client has gone throws, and the
                    // catch ends the thread.
                    bytes = System.Text.Encoding.UTF8.GetBytes(Files[path]);
                    ctx.Response.OutputStream.Write(bytes);
                    ctx.Response.OutputStream.Flush();
                    Thread.Sleep(50);
                }
            }
            catch { }
        }

        public void Dispose() => listener.Close();
    }
}
