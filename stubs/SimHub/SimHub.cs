// Stand-in for SimHub's plugin SDK. SimHub is the host program that loads the plugin and is not on
// these machines; this holds only the members that the plugin and the example host call: a property
// store, settings saved as JSON files, and a log that writes to the console.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GameReaderCommon
{
    /// <summary>The game data SimHub hands to DataUpdate; the plugin reads nothing of it.</summary>
    public class GameData
    {
    }
}

namespace SimHub
{
    public static class Logging
    {
        public static Logger Current { get; } = new Logger();
    }

    public class Logger
    {
        public void Info(string message)
        {
            Console.WriteLine(message);
        }
    }
}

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
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    /// <summary>
    /// SimHub's settings panel interface. Its members return WPF types that only SimHub's own window
    /// calls, so none stand here: a member typed with a WPF type would keep the plugin from loading
    /// without WPF.
    /// </summary>
    public interface IWPFSettingsV2 : IPlugin
    {
    }

    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { }
    }

    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { }
    }

    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { }
    }

    public class PluginManager
    {
        /// <summary>Every published value, under "PluginTypeName.propertyName".</summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public void SetPropertyValue(string propertyName, Type pluginType, object value)
        {
            Properties[pluginType.Name + "." + propertyName] = value;
        }
    }

    public static class PluginSettingsExtensions
    {
        static string SettingsPath(string name)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), "PluginsData", "Common", name + ".json");
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string name, T settings)
        {
            string path = SettingsPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string name, Func<T> defaults)
        {
            string path = SettingsPath(name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaults();
        }
    }
}
