// Stand-in for SimHub, the host program that loads the plugin: it makes the PluginManager and the
// real IxnenexPlugin, calls Init, plays a steps file (see README.md), then calls End. After each
// step it prints every IxnenexPlugin.* property whose value changed since the last print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using Ixnenex.Plugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SimHubHost steps.json");
    return 2;
}
var steps = JArray.Parse(File.ReadAllText(args[0]));
var pm = new PluginManager();
var plugin = new IxnenexPlugin { PluginManager = pm };
plugin.Init(pm);

var data = new GameData { GameRunning = true, NewData = new StatusData() };
var merge = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
var printed = new Dictionary<string, string>();
for (int n = 0; n < steps.Count; n++)
{
    var step = (JObject)steps[n];
    if (step["game"] != null) data.GameName = (string)step["game"];
    if (step["running"] != null) data.GameRunning = (bool)step["running"];
    if (step.TryGetValue("data", out var d))
    {
        if (d.Type == JTokenType.Null) data.NewData = null;
        else JsonConvert.PopulateObject(d.ToString(), data.NewData ??= new StatusData(), merge);
    }
    if (step["props"] is JObject props)
        foreach (var p in props.Properties())
            pm.SetPropertyValue(p.Name, (p.Value as JValue)?.Value);
    if (step["action"] != null) pm.TriggerAction("IxnenexPlugin." + step["action"]);
    if (step["press"] != null) pm.TriggerInputPress("IxnenexPlugin." + step["press"]);
    if (step["release"] != null) pm.TriggerInputRelease("IxnenexPlugin." + step["release"]);
    if (step["event"] != null) pm.TriggerEvent((string)step["event"]);
    int ticks = (int?)step["ticks"] ?? 1;
    for (int t = 0; t < ticks; t++)
    {
        plugin.DataUpdate(pm, ref data);
        // About 60 updates a second, as SimHub makes them.
        if (t + 1 < ticks) Thread.Sleep(16);
    }

    Console.WriteLine("# step " + (n + 1));
    foreach (var name in pm.AttachedPropertyNames.OrderBy(x => x, StringComparer.Ordinal))
    {
        string value = Convert.ToString(pm.GetPropertyValue(name), CultureInfo.InvariantCulture) ?? "";
        if (printed.TryGetValue(name, out var old) && old == value) continue;
        printed[name] = value;
        Console.WriteLine(name + " = " + value);
    }
}
plugin.End(pm);
return 0;
