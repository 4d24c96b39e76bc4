// Stand-in for the part of SimHub's plugin SDK that the plugin calls. SimHub itself (the host
// program that loads plugins) is not served by any registry; this keeps the plugin's properties,
// actions, inputs, dash events and settings file working as the host does, so stubs/SimHubHost
// and the tests can drive the real plugin.
using System;
using System.Collections.Generic;
using System.IO;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    // PictureIcon (ImageSource) and GetWPFSettingsControl (Control) are left out on purpose: with a
    // WPF-typed member on this interface, .NET on Linux fails to load any class that implements it
    // (FileNotFoundException for PresentationCore), so the plugin could not run outside Windows.
    public interface IWPFSettingsV2 : IPlugin
    {
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { Name = name; } public string Name { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { Author = author; } public string Author { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { Description = description; } public string Description { get; } }

    public class PluginManager
    {
        public delegate void EventTriggeredDelegate(PluginManager source, string eventname);
        public event EventTriggeredDelegate EventTriggered;

        private readonly Dictionary<string, Func<object>> attached = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, object> gameValues = new Dictionary<string, object>();
        private readonly Dictionary<string, Action<PluginManager, string>> actions = new Dictionary<string, Action<PluginManager, string>>();
        private readonly Dictionary<string, Action<PluginManager, string>[]> inputs = new Dictionary<string, Action<PluginManager, string>[]>();

        /// <summary>Folder of the common settings files: PluginsData/Common under the current folder.</summary>
        public string SettingsFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "PluginsData", "Common");

        /// <summary>An attached plugin property by its full name, else a game value, else null.</summary>
        public object GetPropertyValue(string propertyName)
        {
            lock (attached)
                if (attached.TryGetValue(propertyName, out var getter)) return getter();
            lock (gameValues)
                return gameValues.TryGetValue(propertyName, out var v) ? v : null;
        }

        /// <summary>Sets a game value as a game reader would; null removes it.</summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            lock (gameValues)
            {
                if (value == null) gameValues.Remove(propertyName);
                else gameValues[propertyName] = value;
            }
        }

        public IList<string> AttachedPropertyNames
        {
            get { lock (attached) return new List<string>(attached.Keys); }
        }

        public void TriggerAction(string actionName) => actions[actionName](this, actionName);
        public void TriggerInputPress(string inputName) => inputs[inputName][0](this, inputName);
        public void TriggerInputRelease(string inputName) => inputs[inputName][1](this, inputName);
        public void TriggerEvent(string eventName) => EventTriggered?.Invoke(this, eventName);

        internal void Attach(string name, Func<object> getter) { lock (attached) attached[name] = getter; }
        internal void AddAction(string name, Action<PluginManager, string> action) => actions[name] = action;
        internal void AddInput(string name, Action<PluginManager, string> pressed, Action<PluginManager, string> released)
            => inputs[name] = new[] { pressed, released };
    }

    public static class PluginExtensions
    {
        // Properties, actions and inputs are named after the plugin type: "IxnenexPlugin.<name>".
        private static string Prefixed(IPlugin plugin, string name) => plugin.GetType().Name + "." + name;

        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> valueProvider)
            => plugin.PluginManager.Attach(Prefixed(plugin, propertyName), () => valueProvider());

        public static void AddAction(this IPlugin plugin, string actionName, Action<PluginManager, string> actionStart)
            => plugin.PluginManager.AddAction(Prefixed(plugin, actionName), actionStart);

        public static void AddInputMapping(this IPlugin plugin, string inputName,
            Action<PluginManager, string> inputPressed, Action<PluginManager, string> inputReleased)
            => plugin.PluginManager.AddInput(Prefixed(plugin, inputName), inputPressed, inputReleased);

        private static string SettingsFile(IPlugin plugin, string settingsName)
            => Path.Combine(plugin.PluginManager.SettingsFolder, plugin.GetType().Name + "." + settingsName + ".json");

        /// <summary>The saved settings, or the factory's value when there is no readable file.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> valueFactory)
        {
            try
            {
                var file = SettingsFile(plugin, settingsName);
                if (File.Exists(file))
                {
                    var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
                    if (value != null) return value;
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Info("Settings " + settingsName + " unreadable: " + ex.Message);
            }
            return valueFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T value)
        {
            var file = SettingsFile(plugin, settingsName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}

namespace SimHub.Plugins.Styles
{
    /// <summary>SimHub's secondary button style, as a plain WPF button.</summary>
    public class SHButtonSecondary : System.Windows.Controls.Button { }
}
