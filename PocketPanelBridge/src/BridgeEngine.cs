/*
 * Runs one background loop that pumps the simulator connection and drains phone commands on each
 * pass. The loop also advances fly-to guidance at most once a second and, on each data tick,
 * builds one flight packet from the latest simulator samples and sends it to the known phones.
 * Start launches the loop thread; Stop clears the flag and waits for it. Dispose stops the loop
 * before releasing the sockets and the simulator client. LastCommand and PacketsPerSecond are read
 * from outside the loop, so SendStats guards its queue with a lock.
 */
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge;

public sealed class BridgeEngine : IDisposable
{
    /// <summary>
    /// About 33.3 ms between packets while live data exists; without data the loop falls back to
    /// the one-second heartbeat.
    /// </summary>
    private static readonly TimeSpan DataInterval = TimeSpan.FromSeconds(1.0 / 30.0);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DiscoveryBroadcastInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A sample older than this counts as stale unless the sim reports pause, so a frozen feed
    /// turns into heartbeat packets with no flight data.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);

    private readonly UdpCommandListener _commands;
    private readonly QnhCommandFilter _qnhFilter = new();
    private readonly FlyToController _flyTo = new();
    private readonly CommandDeduplicator _once = new();
    private readonly SendStats _stats = new();
    private readonly string _bridgeName = Environment.MachineName;
    /// <summary>
    /// Incremented before each packet, so the first packet carries 1.
    /// </summary>
    private long _sequence;
    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// Throttles UpdateFlyTo to one call per second; MinValue makes the next loop pass run it at
    /// once.
    /// </summary>
    private DateTime _nextFlyToUpdate = DateTime.MinValue;
    /// <summary>
    /// Remembers the previous connection state so that a disconnect is acted on only once, on the
    /// connected-to-disconnected edge.
    /// </summary>
    private bool _wasConnected;

    public event Action? SimClosed;

    public SimConnectClient Sim { get; } = new();

    public UdpBroadcaster Udp { get; }

    public PhoneRegistry Phones { get; } = new();

    public FlyToController FlyTo => _flyTo;

    public string? LastCommand { get; private set; }

    public double PacketsPerSecond => _stats.PerSecond(DateTime.UtcNow);

    public BridgeEngine()
    {
        // Commands arrive on one port and packets leave on the other.
        _commands = new UdpCommandListener(Protocol.CommandPort);
        Udp = new UdpBroadcaster(Protocol.Port);
    }

    public void Start()
    {
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "PocketPanel bridge" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // The thread is a background thread, so a loop that does not finish within 2 s does not
        // keep the process alive.
        _thread?.Join(TimeSpan.FromSeconds(2));
    }

    public void Run()
    {
        // Set here as well, so Run also loops when called directly instead of through Start. The
        // loop thread leaves it to Start, so a Stop that comes before the thread gets here holds.
        if (Thread.CurrentThread != _thread) _running = true;
        var nextData = DateTime.MinValue;
        var nextDiscovery = DateTime.MinValue;
        while (_running)
        {
            Sim.Pump(TimeSpan.FromMilliseconds(5));
            var now = DateTime.UtcNow;
            HandleCommands(now);

            // Detect MSFS closing and stop any active fly-to.
            if (Sim.IsConnected)
            {
                _wasConnected = true;
            }
            else if (_wasConnected)
            {
                _wasConnected = false;
                // Guidance is stopped and SimClosed raised once per lost connection, not on every
                // pass while disconnected.
                _flyTo.Stop(FlyToEnd.Stopped, now);
                SimClosed?.Invoke();
            }

            if (_flyTo.Active && now >= _nextFlyToUpdate)
            {
                _nextFlyToUpdate = now + TimeSpan.FromSeconds(1);
                UpdateFlyTo(now);
            }

            if (now >= nextData)
            {
                var sim = Sim.Latest;
                // Live means there is a sample, the link is up, and the sample is either under 2 s
                // old or the sim is paused; otherwise every data section below stays null.
                var live = sim != null && Sim.IsConnected && (sim.Paused || now - Sim.LatestReceivedUtc < MaxAge);
                AppFlightData? app = live ? Conversions.ToApp(sim!) : null;
                var extras = live ? Sim.LatestExtras : null;
                AppExtras? extrasApp = extras != null ? Conversions.ToApp(extras, sim!.GroundSpeedKnots) : null;
                var nav = live ? Sim.LatestNav : null;
                AppNav? navApp = nav != null ? Conversions.ToApp(nav, sim!.HeadingMagneticDegrees, Sim.LatestExtras?.HeadingTrueDegrees) : null;
                var engine = live ? Sim.LatestEngine : null;
                var airframe = live ? Sim.LatestAirframe : null;
                AppSystems? systems = engine != null || airframe != null
                    ? Conversions.ToApp(engine, airframe) with { Volts = Sim.BestBusVolts is double v ? Math.Round(v, 1) : null }
                    : null;
                var packet = FlightPacket.Create(++_sequence, DateTimeOffset.UtcNow, _bridgeName, Sim.IsConnected, app, extrasApp, navApp)
                    .WithSystems(systems);
                var autopilot = live ? Sim.LatestAutopilot : null;
                var appAutopilot = autopilot is null
                    ? null
                    : Conversions.ToApp(autopilot, Sim.LatestExtras?.AltitudeBugFeet, sim!.IndicatedAltitudeFeet);
                packet = packet.WithAutopilot(appAutopilot);
                if (packet.Volts.HasValue && Sim.VoltsFromBattery) packet = packet with { VoltsSource = "bat" };
                if (app != null)
                {
                    // An ended fly-to is reported to phones for 15 s after it ends, then the end
                    // fields go back to null.
                    var fresh = _flyTo.LastEnd is not null && now - _flyTo.LastEndUtc < TimeSpan.FromSeconds(15);
                    packet = packet with
                    {
                        FlyToIdent = _flyTo.Ident,
                        FlyToDistanceNm = _flyTo.Active && _flyTo.DistanceNm is { } distance ? Math.Round(distance, 1) : null,
                        FlyToEnd = fresh ? _flyTo.LastEnd switch
                        {
                            FlyToEnd.Arrived => "arrived",
                            FlyToEnd.PilotTookOver => "pilot",
                            _ => "stopped",
                        } : null,
                        FlyToEndIdent = fresh ? _flyTo.LastEndIdent : null,
                        FlyToMode = !_flyTo.Active ? null : _flyTo.Engage ? "ap" : "guide",
                        FlyToAltitudeMeters = _flyTo.Active && _flyTo.Engage && _flyTo.TargetAltitudeFeet is { } targetAlt
                            ? Math.Round(targetAlt * Conversions.MetersPerFoot, 1) : null,
                        AutopilotAvailable = Sim.LatestExtras is { } latestExtras ? latestExtras.AutopilotAvailable > 0.5 : null,
                    };
                }

                var endpoints = Phones.Active(now).Select(p => p.Address).ToList();
                // A discovery send happens when no phone is registered, and otherwise at most once
                // per second.
                var sendDiscovery = endpoints.Count == 0 || now >= nextDiscovery;
                if (sendDiscovery) nextDiscovery = now + DiscoveryBroadcastInterval;
                Udp.Send(PacketCodec.Serialize(packet), endpoints, sendDiscovery);
                _stats.Count(now);

                var interval = app != null ? DataInterval : HeartbeatInterval;
                // Advancing from the previous deadline keeps a steady cadence; if the loop fell
                // more than one interval behind, it restarts from now instead of bursting. Example
                // at 33.3 ms: a deadline of 100 ms hit at 105 ms gives 133.3 ms, but hit at 200 ms
                // gives 233.3 ms.
                nextData = nextData == DateTime.MinValue || now - nextData > interval ? now + interval : nextData + interval;
            }

        }
    }

    private const double ClimbFpm = 500; // climb/descend rate toward the picked altitude

    /// <summary>
    /// Processes every queued command before the packet step. Cases whose guard fields are missing
    /// match no branch and are dropped.
    /// </summary>
    private void HandleCommands(DateTime now)
    {
        while (_commands.TryTake(out var command, out var sender))
        {
            switch (command.Command)
            {
                case Commands.Hello:
                    Phones.Seen(sender.Address, command.DisplayName, now);
                    break;
                case Commands.SetQnh when command.QnhHpa is { } hpa:
                    // The sim's Kohlsman setting is converted from inHg to hPa for the filter, for
                    // example 29.92 inHg becomes about 1013.2 hPa; when the filter declines,
                    // nothing is sent and LastCommand is left as it was.
                    if (!_qnhFilter.ShouldSend(hpa, Sim.Latest is { } s ? s.KohlsmanInHg * Conversions.HpaPerInHg : null, now))
                        break;
                    var ok = Sim.SetQnh(hpa);
                    LastCommand = $"{DateTime.Now:HH:mm:ss}  QNH {hpa:F0} hPa ({hpa / Conversions.HpaPerInHg:F2} inHg) ← {sender.Address}  {(ok ? "→ MSFS" : "(MSFS not connected)")}";
                    break;
                case Commands.FlyTo when command.Latitude is { } lat && command.Longitude is { } lon:
                {
                    var ident = command.CleanIdent;
                    var engage = command.Engage ?? true;
                    var desiredAlt = command.TargetAltitudeFeet;
                    // A repeat of the running fly-to (same ident, mode, altitude and position
                    // within 1e-6 degrees) is ignored, so resent commands do not restart guidance
                    // or re-engage the autopilot.
                    if (_flyTo.Ident == ident && _flyTo.Engage == engage &&
                        _flyTo.TargetAltitudeFeet == desiredAlt &&
                        Math.Abs(_flyTo.Latitude - lat) < 1e-6 && Math.Abs(_flyTo.Longitude - lon) < 1e-6)
                        break;
                    // With no extras sample yet, the aircraft is assumed to have an autopilot.
                    var hasAp = (Sim.LatestExtras?.AutopilotAvailable ?? 1) > 0.5;
                    _flyTo.Start(ident, lat, lon, engage && hasAp, hasAp, desiredAlt);
                    // Start the guidance right away instead of waiting for the next 1 s tick.
                    _nextFlyToUpdate = DateTime.MinValue;
                    UpdateFlyTo(now);
                    string mode;
                    if (!hasAp) mode = "no autopilot in this aircraft – guidance only";
                    else if (!_flyTo.Engage)
                    {
                        // Pilot flies: switch the autopilot off (if it is on).
                        var apOn = Sim.LatestExtras is { } extras && extras.AutopilotMaster > 0.5;
                        if (apOn) Sim.AutopilotOff();
                        mode = apOn
                            ? "autopilot OFF, heading bug only – pilot flies"
                            : "heading bug only – pilot flies";
                    }
                    else
                    {
                        // Hold the current altitude; if the user wants another one, climb/descend first and let
                        // UpdateFlyTo capture ALT at the target.
                        Sim.EngageHeadingHold(Sim.LatestExtras is { } extras && extras.AutopilotMaster > 0.5);
                        var current = Sim.Latest?.IndicatedAltitudeFeet ?? 0;
                        // Differences of 150 ft or less are held directly. For example, at 3020 ft
                        // a target of 3100 ft goes straight to ALT, while a target of 5000 ft
                        // climbs at +500 fpm.
                        if (desiredAlt is { } want && Math.Abs(want - current) > 150)
                        {
                            Sim.ClimbOrDescend(want, want > current ? ClimbFpm : -ClimbFpm);
                            mode = $"autopilot HDG + {(want > current ? "climb" : "descend")} to {want:F0} ft";
                        }
                        else
                        {
                            // Without a target, the current altitude is rounded to the nearest 100
                            // ft, for example 3060 ft becomes 3100 ft.
                            Sim.HoldAltitude(desiredAlt ?? Math.Round(current / 100) * 100);
                            // Marks the altitude as held, so UpdateFlyTo does not issue its own
                            // capture.
                            _flyTo.AltitudeCaptured = true;
                            mode = $"autopilot HDG + ALT {desiredAlt ?? Math.Round(current / 100) * 100:F0} ft";
                        }
                    }
                    LastCommand = $"{DateTime.Now:HH:mm:ss}  fly to {ident} ← {sender.Address}  → {mode}";
                    break;
                }
                case Commands.FlyToStop:
                    // A stop with no active fly-to is ignored, leaving LastCommand unchanged.
                    if (!_flyTo.Active) break;
                    LastCommand = $"{DateTime.Now:HH:mm:ss}  stop fly to {_flyTo.Ident} ← {sender.Address}";
                    _flyTo.Stop(FlyToEnd.Stopped, now);
                    break;
                case Commands.ToggleCdi:
                    // A toggle is not idempotent, because a resent packet would flip the source
                    // back, so each sender and sequence pair is acted on only the first time.
                    if (_once.FirstTime(sender.Address.ToString(), command.Sequence, now))
                    {
                        var toggled = Sim.ToggleCdiSource();
                        LastCommand = $"{DateTime.Now:HH:mm:ss}  course needle GPS ↔ NAV1 ← {sender.Address}  {(toggled ? "→ MSFS" : "(MSFS not connected)")}";
                    }
                    break;
            }
        }
    }

    // Runs one guidance step and pushes the resulting heading bug to MSFS instantly.
    private void UpdateFlyTo(DateTime now)
    {
        var sim = Sim.Latest;
        var extras = Sim.LatestExtras;
        // Without a connected sample there is no position to steer from, so the step is skipped
        // entirely.
        if (sim is null || !Sim.IsConnected) return;
        // Ground track is passed only at 5 kt or more; below that it is null.
        var track = extras is not null && sim.GroundSpeedKnots >= 5 ? extras.GroundTrackMagneticDegrees : (double?)null;
        if (_flyTo.Update(sim.LatitudeDegrees, sim.LongitudeDegrees,
                sim.HeadingMagneticDegrees, extras?.HeadingTrueDegrees, track, extras?.HeadingBugDegrees, now) is { } heading)
        {
            Sim.SetHeadingBug(heading);
        }

        // In "ap" mode: climb/descend to the picked altitude, then hold it with ALT once it is reached.
        if (_flyTo.Active && _flyTo.Engage && !_flyTo.AltitudeCaptured && _flyTo.TargetAltitudeFeet is { } targetAlt)
        {
            // Capture happens within 100 ft of the target. Setting AltitudeCaptured makes this
            // block run once per fly-to.
            if (Math.Abs(sim.IndicatedAltitudeFeet - targetAlt) < 100)
            {
                Sim.HoldAltitude(targetAlt);
                _flyTo.AltitudeCaptured = true;
                LastCommand = $"{DateTime.Now:HH:mm:ss}  fly to {_flyTo.Ident}: reached {targetAlt:F0} ft → ALT hold";
            }
        }

        // When guidance ends on its own (arrival or the pilot turning the heading bug),
        // announce it in the "last command" line.
        if (!_flyTo.Active && _flyTo.LastEnd is { } end && now - _flyTo.LastEndUtc < TimeSpan.FromSeconds(1))
        {
            LastCommand = $"{DateTime.Now:HH:mm:ss}  fly to {_flyTo.LastEndIdent}: " +
                (end == FlyToEnd.Arrived ? "arrived (within 2 nm)" : "pilot turned the heading bug – stopped");
        }
    }

    public void Dispose()
    {
        // The loop is stopped first so that it no longer uses the sockets or the simulator client
        // while they are disposed.
        Stop();
        _commands.Dispose();
        Udp.Dispose();
        Sim.Dispose();
    }

    /// <summary>
    /// Counts packets sent within a sliding two-second window.
    /// </summary>
    private sealed class SendStats
    {
        private readonly Queue<DateTime> _times = new();
        private readonly object _lock = new();

        public void Count(DateTime now)
        {
            lock (_lock)
            {
                _times.Enqueue(now);
                Trim(now);
            }
        }

        public double PerSecond(DateTime now)
        {
            lock (_lock)
            {
                Trim(now);
                // The window is 2 s, so halving the count gives packets per second; for example,
                // 60 sends in the window give 30.
                return _times.Count / 2.0;
            }
        }

        private void Trim(DateTime now)
        {
            // Entries older than 2 s are dropped from the front, which works because times are
            // enqueued in order.
            while (_times.Count > 0 && now - _times.Peek() > TimeSpan.FromSeconds(2))
            {
                _times.Dequeue();
            }
        }
    }
}
