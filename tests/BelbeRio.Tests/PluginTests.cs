/*
 * Runs the WelriTo plugin the way the example host does. The constructor saves settings that point
 * the bridge at the loop's two ports, then sets PluginManager and calls Init; Dispose calls End
 * before closing the sockets. Property runs one DataUpdate and reads the value published under
 * "WelriTo.", the prefix PluginManager builds from the plugin's type name. Connect resends its
 * datagram on every 20 ms poll until Bridge.Connected is true.
 */
using System;
using System.IO;
using System.Net.Sockets;
using GameReaderCommon;
using SimHub.Plugins;
using WelriTo;
using Xunit;

namespace BelbeRio.Tests
{
    /// <summary>
    /// The plugin as SimHub runs it. Its settings file lies under the current directory, so these
    /// tests share one class and run one after another.
    /// </summary>
    public class PluginTests : IDisposable
    {
        static readonly string SettingsFile = Path.Combine("PluginsData", "Common", "WelriTo.json");
        readonly Loop _loop = new Loop();
        readonly WelriTo.WelriTo _plugin = new WelriTo.WelriTo();
        readonly PluginManager _manager = new PluginManager();

        public PluginTests()
        {
            BelbeRioSettings settings = new BelbeRioSettings();
            settings.Bridge.ListenPort = _loop.ListenPort;
            settings.Bridge.SimHubPort = _loop.SimPort;
            // Saved before Init so that Init reads these ports rather than the defaults.
            _plugin.SaveCommonSettings("WelriTo", settings);
            _plugin.PluginManager = _manager;
            _plugin.Init(_manager);
        }

        public void Dispose() { _plugin.End(_manager); _loop.Dispose(); }

        object Property(string name)
        {
            GameData data = new GameData();
            _plugin.DataUpdate(_manager, ref data);
            // A property that was never published throws KeyNotFoundException from the dictionary
            // indexer.
            return _manager.Properties["WelriTo." + name];
        }

        void Connect(byte[] datagram) { Udp.Until(() => (bool)Property("Bridge.Connected"), () => _loop.Send(datagram)); }

        /// <summary>
        /// The defaults delegate returns null, so a missing file shows up as a null-reference
        /// failure instead of passing on default values.
        /// </summary>
        BelbeRioSettings Saved() { return _plugin.ReadCommonSettings("WelriTo", () => (BelbeRioSettings)null); }

        [Fact]
        public void InitReadsTheSettingsListensAndPublishes()
        {
            // The settings file is deleted after Init has already read it, so the value checked
            // below must have been written again by End.
            File.Delete(SettingsFile);
            Connect(Udp.Legacy(5));
            Assert.Equal("Srs", Property("Bridge.Layout"));

            _plugin.End(_manager);
            // Binding the listen port succeeds only after End has released it; while the port is
            // still held, UdpClient throws SocketException.
            using (new UdpClient(_loop.ListenPort)) { }
            Assert.Equal(_loop.ListenPort, Saved().Bridge.ListenPort);
        }

        [Fact]
        public void ExpandedSlotsAreScaledAndTheFiringCounterPulses()
        {
            // Expects slots 4 to 6 scaled to 2, 10 and -10, and slots 10 to 12 published as the
            // three inputs.
            float[] slots = { 5, 6, 7, 100, 40, 300, -300, 0, 0, 0, 0.25f, -0.5f, 0.75f };
            Connect(Udp.Expanded(5, slots));
            byte[] first = _loop.Next();
            Assert.Equal(2, Udp.Float(first, Loop.Surge), 4);
            Assert.Equal(10, Udp.Float(first, Loop.Sway));
            Assert.Equal(-10, Udp.Float(first, Loop.Heave));

            // Moving the firing counter in slot 13 from 5 to 6 is expected to drive PrimaryImpulse
            // above 0.9, and Int13 then reports 6.
            _loop.Send(Udp.Expanded(6, slots));
            Udp.Until(() => (double)Property("Weapons.PrimaryImpulse") > 0.9);
            Assert.Equal(6, Property("Expanded.Int13"));
            Assert.Equal("Expanded", Property("Bridge.Layout"));
            Assert.Equal(0.25, Property("Input.Forward"));
            Assert.Equal(-0.5, Property("Input.Vertical"));
            Assert.Equal(0.75, Property("Input.Lateral"));
        }

        [Fact]
        public void DisablingReleasesThePortAndEnablingListensAgain()
        {
            Connect(Udp.Legacy(5));
            // Disabling must release the port and save Enabled as false; enabling again must
            // listen and reconnect.
            _plugin.SetEnabled(false);
            using (new UdpClient(_loop.ListenPort)) { }
            Assert.False(Saved().Enabled);

            _plugin.SetEnabled(true);
            Connect(Udp.Legacy(5));
        }
    }
}
