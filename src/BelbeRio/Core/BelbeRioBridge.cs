using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BelbeRio.Core
{
  /// <summary>SimHub bridge settings (UDP receive + forward).</summary>
  public class BridgeSettings
  {
    public int ListenPort = 33001;            // SimRacingStudio stats feed
    public string SimHubHost = "127.0.0.1";
    public int SimHubPort = ExternalSimSender.DefaultPort;
    /// <summary>
    /// Tilt roll replaces the raw roll that the game delivers.
    /// </summary>
    public bool TiltRoll = true;                      // replace corrupt raw roll with tilt-derived roll
    public double GimbalGuardStart = 60, GimbalGuardFull = 80;
    /// <summary>
    /// Zero is passed straight to AccelConditioner as the spike hold length.
    /// </summary>
    public int SpikeMaxHold = 0;
    public int SmoothingTaps = 3;
    public bool Upsample = true;
    public double StaleSeconds = 0.5;
    public double PrimaryImpulseSeconds = 0.08;
    public double SecondaryImpulseSeconds = 0.25;
    public double HitImpulseSeconds = 0.20;
    public double CollisionImpulseSeconds = 0.50;
    public double HitStrengthRef = 25.0;
    public double CollisionStrengthRef = 150.0;
    public double AccelScale = 1.0;                     // scale applied to the motion accels
    /// <summary>
    /// Pitch is negated by default to match the motion host's orientation; signs are multipliers,
    /// so use only ±1.
    /// </summary>
    public double PitchSign = -1, RollSign = 1, YawSign = 1;         // attitude orientation fixup
    public double SurgeSign = 1, SwaySign = 1, HeaveSign = 1;        // accel orientation fixup
  }

  /// <summary>
  /// SimHub-side G-Rebels bridge: receives the game's own telemetry over UDP, conditions it,
  /// and re-emits it to SimHub's ExternalSim port. The receive and forward halves live here
  /// together on one background thread.
  /// </summary>
  public class Bridge : IDisposable
  {
    readonly BridgeSettings _settings;
    readonly Action<string> _log;
    Thread _thread;
    volatile bool _running;
    UdpClient _receiver;

    public bool Connected { get; private set; }
    public double InputRateHz { get; private set; }
    public int GimbalFrames { get; private set; }
    public TelemetryFrame Last { get; private set; }
    public TelemetryLayout Layout { get; private set; }
    public float[] ExpandedRaw { get; private set; }       // raw channels (null on SRS layout)
    public int[] ExpandedBits { get; private set; }        // raw channel bits (null on SRS layout)
    public string Vehicle { get; private set; } = "";
    public int RejectedPackets { get; private set; }

    public event Action<TelemetryFrame, bool> FrameReady;

    public Bridge(BridgeSettings settings, Action<string> log)
    {
      _settings = settings;
      _log = log ?? delegate { };
    }

    /// <summary>Spin up the UDP receiver thread. No-op if already running.</summary>
    public void Start()
    {
      // _running is cleared by Stop or by a failed bind, so Start after either spawns a new
      // thread.
      if (_running) return;
      _running = true;
      _thread = new Thread(Run) { IsBackground = true, Name = "BelbeRioBridge" };
      _thread.Start();
    }

    /// <summary>Request shutdown and wait up to 1 s for the thread to exit.</summary>
    public void Stop()
    {
      _running = false;
      // Closing the socket unblocks a pending Receive with ObjectDisposedException, so the loop
      // exits without waiting for the timeout.
      try { if (_receiver != null) _receiver.Close(); }
      catch { }
      // After 1 s the thread is abandoned, not aborted; as a background thread it won't keep the
      // process alive.
      if (_thread != null) _thread.Join(1000);
      _thread = null;
      Connected = false;
    }

    void Run()
    {
      try { _receiver = new UdpClient(_settings.ListenPort); }
      catch (SocketException ex)
      {
        _log("Cannot listen on UDP " + _settings.ListenPort + " (" + ex.Message + "). Is SimRacingStudio or another tool using it?");
        _running = false;
        return;
      }
      Socket socket = _receiver.Client;      // kept here, as Close clears _receiver.Client

      ExternalSimSender sim = new ExternalSimSender(_settings.SimHubHost, _settings.SimHubPort);
      AccelConditioner accelFilter = new AccelConditioner(_settings.SmoothingTaps, _settings.SpikeMaxHold, 5, 2, 8);
      AttitudeSanitizer sanitizer = new AttitudeSanitizer(_settings.GimbalGuardStart, _settings.GimbalGuardFull, 90, 540);
      Stopwatch clock = Stopwatch.StartNew();

      IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
      bool sessionReset = true;
      bool primed = false;       // have we emitted a frame yet?
      bool announced = false;
      TelemetryLayout candidate = TelemetryLayout.Unknown;   // a differing format seen once, not yet adopted
      int candidateHits = 0;
      HashSet<int> badSizes = new HashSet<int>();
      int lastPrimaryShots = 0, lastSecondaryShots = 0;      // monotonic counters (Expanded slots 13/14)
      bool haveEvents = false;
      double primaryImpulse = 0, secondaryImpulse = 0;       // decaying shot impulses from the counters
      int lastHitTimerMs = 0, lastCollisionTimerMs = 0;      // Expanded firing/collision timers
      double hitImpulse = 0, collisionImpulse = 0;           // decaying 0..1 impacts
      TelemetryFrame prevEmitted = default(TelemetryFrame), heldFrame = default(TelemetryFrame);
      byte[] lastBytes = null;                               // previous datagram, for frozen-content detection
      bool holdPending = false;
      double holdUntil = 0;
      // The period starts at 1/33 s, which assumes a 33 Hz feed until real packets refine it.
      double lastArrival = -1, period = 1.0 / 33;
      double frozenSince = -1;                               // staleness / replay-resume detection
      int inputsSince = 0;
      double lastStamp = 0;

      _log("Listening on UDP " + _settings.ListenPort + " -> SimHub " + _settings.SimHubHost + ":" + _settings.SimHubPort);

      while (_running)
      {
        byte[] data = null;
        try
        {
          // A 100 ms timeout lets the loop re-check _running and detect a quiet port even with no
          // traffic; while a frame is held, the wait ends when the frame is due.
          socket.ReceiveTimeout = holdPending ? Math.Max(1, (int)Math.Ceiling((holdUntil - clock.Elapsed.TotalSeconds) * 1000)) : 100;
          data = _receiver.Receive(ref sender);
        }
        catch (SocketException) { }       // read timeout — loop and re-check _running
        catch (ObjectDisposedException) { break; }

        double now = clock.Elapsed.TotalSeconds;

        // Emit the held second half of an upsampled pair
        if (holdPending)
        {
          // The held half is sent when the next packet arrives or after half a period, whichever
          // comes first, so it never lands after the newer frame.
          if (data != null || now >= holdUntil)
          {
            sim.Send(heldFrame, sessionReset);
            holdPending = false;
          }
        }

        if (data != null)
        {
          SrsPacket pkt;
          if (!SrsPacket.TryParse(data, data.Length, out pkt))
          {
            RejectedPackets++;
            if (badSizes.Add(data.Length))
              _log("Ignoring a " + data.Length + "-byte datagram: not a known G-Rebels layout");
            continue;
          }

          // The layout switch needs 5 packets in a row to stop a stray odd-format datagram from
          // resetting the filters; any matching packet clears the count.
          if (pkt.Layout != Layout)
          {
            // the first layout is adopted at once; a change only after 5 consecutive packets of the new one
            if (pkt.Layout == candidate) candidateHits++; else { candidate = pkt.Layout; candidateHits = 1; }
            if (Layout == TelemetryLayout.Unknown || candidateHits >= 5)
            {
              Layout = candidate;
              candidateHits = 0;
              _log("Telemetry layout: " + (Layout == TelemetryLayout.Expanded ? "Expanded" : "SimRacingStudio"));
              accelFilter.Reset();
              sanitizer.Reset();
              primed = false;
              holdPending = false;
              haveEvents = false;
              primaryImpulse = secondaryImpulse = 0;
              hitImpulse = collisionImpulse = 0;
            }
          }
          else candidateHits = 0;

          // Packets of a candidate layout that hasn't been adopted yet are dropped, not mixed into
          // the current state.
          if (pkt.Layout != Layout) continue;   // alternating versions: ignore

          bool expanded = Layout == TelemetryLayout.Expanded;
          ExpandedRaw = expanded ? pkt.Raw : null;          // Expanded channels vanish with the game
          ExpandedBits = expanded ? pkt.RawBits : null;

          if (!announced)
          {
            _log("SRS v" + pkt.Version + ", " + data.Length + "-byte layout, vehicle=" + pkt.Vehicle);
            announced = true;
          }
          Vehicle = pkt.Vehicle;
          Connected = true;

          // packet rate, smoothed
          double dt = lastArrival < 0 ? period : Math.Min(0.2, now - lastArrival);
          // The smoothed period is an EMA with weight 0.1, and each sample is clamped to 5..100
          // ms; e.g. 30.3 ms with a 50 ms gap gives 32.3 ms.
          if (lastArrival >= 0) period = 0.9 * period + 0.1 * Math.Max(0.005, Math.Min(0.100, dt));
          lastArrival = now;

          // identical content for over 1 s → frozen; flag a session reset on the first changing frame
          frozenSince = (lastBytes != null && SameBytes(lastBytes, data)) ? (frozenSince < 0 ? now : frozenSince) : -1;
          lastBytes = data;
          bool stale = frozenSince >= 0 && now - frozenSince > 1.0;
          // A reset runs once, on the first fresh packet after a stale or quiet stretch, and then
          // the flag clears.
          if (sessionReset && !stale)
          {
            sim.NewSession();
            accelFilter.Reset();
            sanitizer.Reset();
            primed = false;
            haveEvents = false;
          }
          sessionReset = stale;

          double[] accels = new double[] { pkt.LateralAcc, pkt.VerticalAcc, pkt.LongitudinalAcc };
          accelFilter.Process(accels);

          double pitch = pkt.Pitch, yaw = pkt.Yaw, roll = pkt.Roll;
          sanitizer.Process(pitch, ref yaw, ref roll, dt);
          if (sanitizer.Guarded) GimbalFrames++;

          // decaying shot impulses: pulse at 1.0 on an event, ~80 ms (primary) / ~250 ms (secondary)
          double decayDt = Math.Min(dt, 0.1);
          primaryImpulse *= Math.Exp(-decayDt / _settings.PrimaryImpulseSeconds);
          secondaryImpulse *= Math.Exp(-decayDt / _settings.SecondaryImpulseSeconds);
          hitImpulse *= Math.Exp(-decayDt / _settings.HitImpulseSeconds);
          collisionImpulse *= Math.Exp(-decayDt / _settings.CollisionImpulseSeconds);

          // Extract expanded firing and collision data
          if (expanded)
          {
            int primaryShots = pkt.RawBits[13], secondaryShots = pkt.RawBits[14];
            int hitTimerMs = pkt.RawBits[15], collisionTimerMs = pkt.RawBits[16];
            float hitMs = pkt.Raw[17], collisionMs = pkt.Raw[18];

            // The first Expanded packet only records a baseline, so existing counter values don't
            // fire a pulse.
            if (haveEvents)
            {
              // Detect hit events
              if (hitTimerMs > lastHitTimerMs && hitTimerMs - lastHitTimerMs <= 20)
                hitImpulse = Math.Max(0.05, Math.Min(1.0, Math.Abs(hitMs) / _settings.HitStrengthRef));
              // Detect collision events
              if (collisionTimerMs > lastCollisionTimerMs && collisionTimerMs - lastCollisionTimerMs <= 20)
                collisionImpulse = Math.Max(0.05, Math.Min(1.0, Math.Abs(collisionMs) / _settings.CollisionStrengthRef));
              if (primaryShots > lastPrimaryShots && primaryShots - lastPrimaryShots <= 50) primaryImpulse = 1.0;
              if (secondaryShots > lastSecondaryShots && secondaryShots - lastSecondaryShots <= 50) secondaryImpulse = 1.0;
            }
            lastPrimaryShots = primaryShots; lastSecondaryShots = secondaryShots;
            lastHitTimerMs = hitTimerMs; lastCollisionTimerMs = collisionTimerMs;
            haveEvents = true;
          }
          // counters exist only in the Expanded layout
          int primaryCount = expanded ? pkt.RawBits[13] : 0;
          int secondaryCount = expanded ? pkt.RawBits[14] : 0;

          TelemetryFrame f = new TelemetryFrame
          {
            PrimaryCount = primaryCount,
            PrimaryImpulse = (float)primaryImpulse,
            SecondaryCount = secondaryCount,
            SecondaryImpulse = (float)secondaryImpulse,
            HitCount = expanded ? pkt.RawBits[15] : 0,
            HitStrength = expanded ? pkt.Raw[17] : 0,
            HitImpulse = (float)hitImpulse,
            CollisionCount = expanded ? pkt.RawBits[16] : 0,
            CollisionStrength = expanded ? pkt.Raw[18] : 0,
            CollisionImpulse = (float)collisionImpulse,
            TimeMs = (int)(now * 1000.0),
            PitchDegrees = _settings.PitchSign * pitch,
            YawDegrees = Mod360(_settings.YawSign * yaw),
            RollDegrees = _settings.RollSign * (_settings.TiltRoll ? Angles.TiltRoll(roll, pitch) : roll),
            SpeedKmh = Math.Abs(pkt.Speed),
            SwayMs2 = _settings.SwaySign * accels[0] * _settings.AccelScale,
            HeaveMs2 = _settings.HeaveSign * accels[1] * _settings.AccelScale,
            SurgeMs2 = _settings.SurgeSign * accels[2] * _settings.AccelScale,
          };

          Last = f;
          // Upsampling applies only below 50 Hz input and after one emitted frame; it sends the
          // midpoint now and the real frame half a period later.
          if (_settings.Upsample && period > 0.020 && primed)
          {
            sim.Send(TelemetryFrame.Lerp(prevEmitted, f, 0.5), sessionReset);
            heldFrame = f;
            holdUntil = now + period / 2.0;
            holdPending = true;
          }
          else sim.Send(f, sessionReset);
          prevEmitted = f;
          primed = true;

          inputsSince++;
          Action<TelemetryFrame, bool> cb = FrameReady; if (cb != null) cb(f, sessionReset);
        }
        else if (!sessionReset && lastArrival >= 0 && now - lastArrival > _settings.StaleSeconds)
        {
          // Quiet port: send neutral values, re-handshake next time
          sim.Send(default(TelemetryFrame), true);
          sessionReset = true;
          primed = false;
          holdPending = false;
          Connected = false;
          Action<TelemetryFrame, bool> cb = FrameReady; if (cb != null) cb(default(TelemetryFrame), true);
        }

        // rate report
        if (now - lastStamp >= 2.0)
        {
          // Max avoids dividing by zero; the rate averages over windows of about 2 s.
          InputRateHz = inputsSince / Math.Max(0.001, now - lastStamp);
          inputsSince = 0;
          lastStamp = now;
        }
      }

      sim.Dispose();
      try { _receiver.Close(); }
      catch { }
    }

    static bool SameBytes(byte[] a, byte[] b)
    {
      if (a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }

    static double Mod360(double x)
    {
      double m = x % 360.0;
      // Maps into [0, 360): -30 becomes 330.
      return m < 0 ? m + 360.0 : m;
    }

    public void Dispose() { Stop(); }
  }
}
