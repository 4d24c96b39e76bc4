/*
 * Contract for plugin modules: setup, handling game data updates, and teardown.
 */
using GameReaderCommon;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules {
    public interface IPluginModule {
        void Init(IxnenexPlugin plugin, PluginManager pluginManager);
        /// <summary>
        /// Because it is passed by ref, an implementation can reassign the caller's GameData
        /// variable.
        /// </summary>
        void DataUpdate(ref GameData data);
        void End();
    }
}
