// Stand-in server for the outside programs the plugin's modules call, which can't be had on these
// machines: the ghost telemetry service (SSE at /events), Le Mans Ultimate's local REST API
// (/rest/garage/getVehicleCondition) and the rating platforms (LFM, RaceRoom, SimGrid, reached
// through the PlatformBaseUrl setting). It holds no answers of its own: a GET of a path serves the
// file at that path under the folder (404 where there is none), and /events streams the lines of
// the folder's events.jsonl as SSE "data:" events, about 20 a second, in a loop.
// Usage: Services FOLDER PORT [PORT ...]   (listens on 127.0.0.1 and localhost)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Services FOLDER PORT [PORT ...]");
    return 2;
}
string root = Path.GetFullPath(args[0]);
var listener = new HttpListener();
for (int i = 1; i < args.Length; i++)
{
    listener.Prefixes.Add("http://127.0.0.1:" + args[i] + "/");
    listener.Prefixes.Add("http://localhost:" + args[i] + "/");
}
listener.Start();
Console.Error.WriteLine("serving " + root + " on ports " + string.Join(", ", args[1..]));

var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    [".json"] = "application/json", [".jsonl"] = "application/jsonl", [".html"] = "text/html",
    [".ics"] = "text/calendar", [".txt"] = "text/plain",
};

while (true)
{
    var ctx = listener.GetContext();
    _ = Task.Run(() =>
    {
        try { Answer(ctx); }
        catch (Exception ex) { Console.Error.WriteLine(ctx.Request.Url.AbsolutePath + ": " + ex.Message); }
        finally { ctx.Response.Close(); }
    });
}

void Answer(HttpListenerContext ctx)
{
    string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
    Console.Error.WriteLine(ctx.Request.HttpMethod + " " + path);
    var res = ctx.Response;
    if (path == "/events")
    {
        var lines = File.ReadAllLines(Path.Combine(root, "events.jsonl"));
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        for (int i = 0; ; i = (i + 1) % lines.Length)
        {
            if (lines[i].Trim().Length == 0) continue;
            var bytes = Encoding.UTF8.GetBytes("data: " + lines[i].Trim() + "\n\n");
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.OutputStream.Flush();
            Thread.Sleep(50);
        }
    }
    string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
    if (ctx.Request.HttpMethod != "GET" || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
    {
        res.StatusCode = 404;
        return;
    }
    res.ContentType = types.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
    var body = File.ReadAllBytes(file);
    res.OutputStream.Write(body, 0, body.Length);
}
