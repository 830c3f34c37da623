/*
 * Runs the bridge inside SimHub and shows its status. Init loads the saved settings, builds one
 * Bridge around them and starts it if enabled. On every SimHub tick, DataUpdate copies the
 * bridge's latest frame and status into plugin properties. The settings panel reads the same
 * status through the plugin's getters every 250 ms. Apply writes the panel's values into the
 * shared settings object and restarts the bridge so that the receive thread picks them up.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using BelbeRio.Core;
using SimHub.Plugins;

namespace WelriTo
{
  /// <summary>
  /// Stored under the key "WelriTo". Bridge is the same object the running Bridge reads, so values
  /// changed here reach the bridge. Fields that Run reads only at thread start (port, gimbal
  /// thresholds, smoothing) need a restart; sign, scale, TiltRoll and Upsample are read on every
  /// frame.
  /// </summary>
  public class BelbeRioSettings
  {
    public BridgeSettings Bridge = new BridgeSettings();
    public bool Enabled = true;
  }

  [PluginDescription("G-Rebels native telemetry bridge for SimHub motion")]
  [PluginAuthor("Alex Sample")]
  [PluginName("G-Rebels Telemetry")]
  public partial class WelriTo : IPlugin, IDataPlugin, IWPFSettingsV2
  {
    public BelbeRioSettings Settings;
    public PluginManager PluginManager { get; set; }

    // read from the assembly (fully qualified to avoid ambiguous-reference issues)
    public static string VersionText
    {
      get
      {
        System.Reflection.Assembly asm = typeof(WelriTo).Assembly;
        object[] attrs = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
        string v = attrs.Length > 0 ? ((System.Reflection.AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion : asm.GetName().Version.ToString();
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v.Substring(0, plus);
        if (v.Split('.').Length == 3 && v.EndsWith(".0")) v = v.Substring(0, v.Length - 2);
        return v;
      }
    }

    /// <summary>
    /// Stays null until Init runs. The status getters below guard against null, but DataUpdate and
    /// StopAll do not, so they rely on Init having run.
    /// </summary>
    Bridge _bridge;

    // status for the settings panel
    public bool BridgeConnected { get { return _bridge != null && _bridge.Connected; } }
    public double BridgeRateHz  { get { return _bridge != null ? _bridge.InputRateHz : 0; } }
    public int GimbalFrames     { get { return _bridge != null ? _bridge.GimbalFrames : 0; } }
    /// <summary>
    /// Reads Settings, which is null until Init has loaded it.
    /// </summary>
    public bool IsEnabled       { get { return Settings.Enabled; } }
    public string Vehicle       { get { return _bridge != null ? _bridge.Vehicle : ""; } }
    public TelemetryFrame LastFrame { get { return _bridge != null ? _bridge.Last : default(TelemetryFrame); } }
    public TelemetryLayout Layout   { get { return _bridge != null ? _bridge.Layout : TelemetryLayout.Unknown; } }
    public int RejectedPackets      { get { return _bridge != null ? _bridge.RejectedPackets : 0; } }

    // attach raw SRS channels 4..18 to SimHub properties (display / expression editor) ----
    const int FirstRawSlot = 4, LastRawSlot = 18;
    /// <summary>
    /// These slots lie inside the 4..18 float range, so DataUpdate publishes them both as floats
    /// and as ints.
    /// </summary>
    const int FirstIntSlot = 13, LastIntSlot = 16;  // firing / collision counters + timers

    public ImageSource PictureIcon
    {
      get
      {
        Geometry g = Geometry.Parse("M 8,24 L 24,4 L 40,24 L 24,20 Z M 24,20 L 40,24 L 24,44 L 8,24 Z");
        return new DrawingImage(new GeometryDrawing(Brushes.White, null, g));
      }
    }

    public string LeftMenuTitle { get { return "G-Rebels"; } }

    public void Init(PluginManager pluginManager)
    {
      // The settings must exist before the Bridge is built, because the bridge keeps a reference
      // to Settings.Bridge and does not take a copy.
      Settings = this.ReadCommonSettings("WelriTo", () => new BelbeRioSettings());
      _bridge = new Bridge(Settings.Bridge, msg => SimHub.Logging.Current.Info("WelriTo: " + msg));
      StartAll();
    }

    /// <summary>
    /// Does nothing while disabled. Bridge.Start also ignores a second start while the thread is
    /// running.
    /// </summary>
    public void StartAll() { if (!Settings.Enabled) return; _bridge.Start(); }
    public void StopAll() { _bridge.Stop(); }

    public void SetEnabled(bool enabled)
    {
      Settings.Enabled = enabled;
      // Saved at once, so the enabled state survives a restart even if End never runs.
      this.SaveCommonSettings("WelriTo", Settings);
      if (enabled) StartAll(); else StopAll();
      SimHub.Logging.Current.Info("WelriTo: " + (enabled ? "enabled" : "disabled"));
    }

    public void DataUpdate(PluginManager pluginManager, ref GameData data)
    {
      // Status values are written on every tick, whatever the layout, so these properties always
      // exist once data updates begin.
      pluginManager.SetPropertyValue("Bridge.Connected", GetType(), _bridge.Connected);
      pluginManager.SetPropertyValue("Bridge.InputRateHz", GetType(), _bridge.InputRateHz);
      pluginManager.SetPropertyValue("Bridge.GimbalFrames", GetType(), _bridge.GimbalFrames);
      pluginManager.SetPropertyValue("Bridge.Layout", GetType(), _bridge.Layout.ToString());

      // SRS 1.25 passthrough + KinesisSim-style parsed values
      float[] raw = _bridge.ExpandedRaw;
      // Raw and bits are read once into locals, so the null checks and the indexing below use the
      // same arrays even if the receive thread swaps or clears them mid-update. Outside the
      // Expanded layout both are null, and every property built from them reads 0.
      int[] bits = _bridge.ExpandedBits;
      TelemetryFrame f = _bridge.Last;
      pluginManager.SetPropertyValue("Weapons.PrimaryCount", GetType(), (int)f.PrimaryCount);
      pluginManager.SetPropertyValue("Weapons.PrimaryImpulse", GetType(), (double)f.PrimaryImpulse);
      pluginManager.SetPropertyValue("Weapons.SecondaryCount", GetType(), (int)f.SecondaryCount);
      pluginManager.SetPropertyValue("Weapons.SecondaryImpulse", GetType(), (double)f.SecondaryImpulse);
      pluginManager.SetPropertyValue("Impacts.HitCount", GetType(), (int)f.HitCount);
      pluginManager.SetPropertyValue("Impacts.HitStrength", GetType(), (double)f.HitStrength);
      pluginManager.SetPropertyValue("Impacts.HitImpulse", GetType(), (double)f.HitImpulse);
      pluginManager.SetPropertyValue("Impacts.CollisionCount", GetType(), (int)f.CollisionCount);
      pluginManager.SetPropertyValue("Impacts.CollisionStrength", GetType(), (double)f.CollisionStrength);
      pluginManager.SetPropertyValue("Impacts.CollisionImpulse", GetType(), (double)f.CollisionImpulse);
      // Slots 10 to 12 also appear again as Expanded.Float10 to Float12 in the loop below.
      pluginManager.SetPropertyValue("Input.Forward", GetType(), raw != null ? raw[10] : 0.0);
      pluginManager.SetPropertyValue("Input.Vertical", GetType(), raw != null ? raw[11] : 0.0);
      pluginManager.SetPropertyValue("Input.Lateral", GetType(), raw != null ? raw[12] : 0.0);
      // The slot index is zero-padded, so slot 4 is published as "Expanded.Float04".
      for (int i = FirstRawSlot; i <= LastRawSlot; i++)
        pluginManager.SetPropertyValue("Expanded.Float" + i.ToString("00"), GetType(), raw != null ? raw[i] : 0.0);
      for (int i = FirstIntSlot; i <= LastIntSlot; i++)
        pluginManager.SetPropertyValue("Expanded.Int" + i.ToString("00"), GetType(), bits != null ? bits[i] : 0);
    }

    public void End(PluginManager pluginManager)
    {
      StopAll();
      this.SaveCommonSettings("WelriTo", Settings);
    }

    public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
    { return new SettingsControl(this); }
  }

  // ===================== settings panel =====================
  public partial class SettingsControl : System.Windows.Controls.UserControl
  {
    readonly WelriTo _plugin;
    readonly System.Windows.Threading.DispatcherTimer _timer;

    public SettingsControl(WelriTo plugin)
    {
      // Load fills the controls from the live settings. The timer starts only on Loaded and stops
      // on Unloaded, so status polling runs only while the panel is shown.
      InitializeComponent();
      _plugin = plugin;
      TitleText.Text = "G-Rebels — Telemetry   v" + WelriTo.VersionText;
      Load();
      _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
      _timer.Tick += (s, e) => RefreshStatus();
      this.Loaded += (s, e) => { RefreshStatus(); _timer.Start(); };
      this.Unloaded += (s, e) => _timer.Stop();
      UpdateToggle();
    }

    void Load()
    {
      BridgeSettings cfg = _plugin.Settings.Bridge;
      ListenPort.Text = cfg.ListenPort.ToString();
      TiltRoll.IsChecked = cfg.TiltRoll;
      Upsample.IsChecked = cfg.Upsample;
      GimbalStart.Text = cfg.GimbalGuardStart.ToString("0");
    }

    void RefreshStatus()
    {
      // When disabled, the method returns early and only the status line changes; the layout,
      // vehicle and live values keep their last text.
      if (!_plugin.IsEnabled)
      {
        BridgeStatus.Text = "disabled — UDP port released";
        return;
      }
      bool connected = _plugin.BridgeConnected;
      BridgeStatus.Text = connected ? string.Format("receiving {0:0} Hz", _plugin.BridgeRateHz)
                                    : "waiting for the game";
      // FindResource throws if the key is missing, so "GreenOk" and "TxtSecond" must exist in the
      // control's resources.
      BridgeStatus.Foreground = (Brush)FindResource(connected ? "GreenOk" : "TxtSecond");
      VehicleText.Text = string.IsNullOrEmpty(_plugin.Vehicle) ? "–" : _plugin.Vehicle;
      switch (_plugin.Layout)
      {
        case TelemetryLayout.Srs: LayoutText.Text = "SimRacingStudio"; break;
        case TelemetryLayout.Expanded: LayoutText.Text = "Expanded"; break;
        default: LayoutText.Text = "–"; break;
      }
      GimbalCount.Text = _plugin.GimbalFrames.ToString();

      TelemetryFrame f = _plugin.LastFrame;
      // Each value is right-aligned in 7 characters with one decimal, which keeps the columns
      // steady as values change; for example, -3.25 shows as "   -3.3°".
      LivePitch.Text = string.Format("{0,7:0.0}°", f.PitchDegrees);
      LiveRoll.Text = string.Format("{0,7:0.0}°", f.RollDegrees);
      LiveYaw.Text = string.Format("{0,7:0.0}°", f.YawDegrees);
      LiveSurge.Text = string.Format("{0,7:0.00}", f.SurgeMs2);
      LiveSway.Text = string.Format("{0,7:0.00}", f.SwayMs2);
      LiveHeave.Text = string.Format("{0,7:0.00}", f.HeaveMs2);
    }

    void UpdateToggle()
    {
      bool enabled = _plugin.IsEnabled;
      BtnToggle.Content = enabled ? "⏹ Disable" : "▶ Enable";
      BtnToggle.Background = new SolidColorBrush(enabled ? Color.FromRgb(0x5c, 0xc8, 0x7a) : Color.FromRgb(0xe0, 0x50, 0x50));
      BtnToggle.Foreground = enabled ? new SolidColorBrush(Color.FromRgb(0x0f, 0x19, 0x23)) : Brushes.White;
    }

    void Toggle_Click(object sender, RoutedEventArgs e)
    {
      _plugin.SetEnabled(!_plugin.IsEnabled);
      UpdateToggle();
      RefreshStatus();
    }

    void Defaults_Click(object sender, RoutedEventArgs e)
    {
      // Only the controls are reset. The settings and the bridge stay unchanged until Apply is
      // pressed.
      BridgeSettings d = new BridgeSettings();
      ListenPort.Text = d.ListenPort.ToString();
      TiltRoll.IsChecked = d.TiltRoll;
      Upsample.IsChecked = d.Upsample;
      GimbalStart.Text = d.GimbalGuardStart.ToString("0");
      ApplyStatus.Text = "defaults loaded, not yet applied";
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
      BridgeSettings cfg = _plugin.Settings.Bridge;
      int port;
      // An invalid or out-of-range port is skipped silently, and the previous port stays in
      // effect.
      if (int.TryParse(ListenPort.Text, out port) && port > 0 && port < 65536)
        cfg.ListenPort = port;

      double g;
      if (double.TryParse(GimbalStart.Text, out g) && g > 0 && g <= 90)
      {
        cfg.GimbalGuardStart = g;
        // The full-guard angle is derived as the start plus 20, capped at 90. A start of 60 gives
        // 80, which matches the defaults; a start of 75 gives 90.
        cfg.GimbalGuardFull = Math.Min(90, g + 20);
      }

      cfg.TiltRoll = TiltRoll.IsChecked == true;
      cfg.Upsample = Upsample.IsChecked == true;

      // A restart is needed because Run reads the port and gimbal thresholds only when the thread
      // starts. StartAll does nothing while the plugin is disabled.
      _plugin.StopAll();
      _plugin.StartAll();
      RefreshStatus();
      ApplyStatus.Text = "✓ Saved";
    }
  }
}
