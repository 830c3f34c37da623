// Stands in for SimHub, the host program that loads the plugin and is not on these machines. Like
// SimHub it sets the plugin's PluginManager, calls Init once, DataUpdate about every 16 ms and End
// when it closes (here on Ctrl+C); about once a second it prints the properties that changed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;

namespace SimHubHost
{
    static class Program
    {
        static void Main()
        {
            PluginManager manager = new PluginManager();
            WelriTo.WelriTo plugin = new WelriTo.WelriTo();
            plugin.PluginManager = manager;
            plugin.Init(manager);

            ManualResetEventSlim closing = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; closing.Set(); };

            GameData data = new GameData();
            Dictionary<string, object> printed = new Dictionary<string, object>();
            Stopwatch sincePrint = new Stopwatch();
            do
            {
                plugin.DataUpdate(manager, ref data);
                if (sincePrint.IsRunning && sincePrint.ElapsedMilliseconds < 1000) continue;
                foreach (KeyValuePair<string, object> property in manager.Properties)
                {
                    object last;
                    if (printed.TryGetValue(property.Key, out last) && Equals(last, property.Value)) continue;
                    Console.WriteLine(property.Key + " = " + property.Value);
                    printed[property.Key] = property.Value;
                }
                sincePrint.Restart();
            }
            while (!closing.Wait(16));

            plugin.End(manager);
        }
    }
}
