/*
 * Keeps a SimConnect session open to the simulator's user aircraft and caches the latest data
 * blocks it receives, so the rest of the program can read them. A main loop calls Pump over and
 * over. With no session, Pump waits out the retry interval and then tries to open one. With a
 * session, it waits on the shared wait handle and lets ReceiveMessage dispatch the handlers.
 * OnOpen registers every data definition, maps the command events and starts the periodic
 * requests; OnData then routes each reply by request id into a cached record or the voltage array,
 * and OnEvent tracks pause. A quit message or a COM failure in Pump goes through Disconnect, which
 * clears every cache and schedules the next attempt. The command methods send mapped client events
 * only while connected.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using PocketPanel.Bridge.Core;
using static PocketPanel.Bridge.Core.Conversions;

namespace PocketPanel.Bridge;

/// <summary>
/// Talks to the running MSFS sim over SimConnect. It reads flight, engine, nav, autopilot and
/// electrical data, tracks pause, and sends altimeter (QNH) and autopilot events.
///
/// Lifetime: the data definitions are set up and requested when the connection opens. When the
/// sim quits, the client starts over. While the sim is not there, it retries every few seconds.
/// The sim's messages are signalled through a wait handle.
/// </summary>
public sealed class SimConnectClient : IDisposable
{
    /// <summary>
    /// Each member's value is the definition id given to SimConnect, and each member is paired with
    /// the Requests member of the same name.
    /// </summary>
    private enum Definitions
    {
        FlightData = 0, Extras, Nav, Engine, Airframe, Autopilot, Volt0, Volt1, Volt2,
        Volt3, Volt4, Volt5, Volt6, Volt7, Volt8, Volt9,
    }
    /// <summary>
    /// OnData finds voltage replies with a range check from Volt0 to Volt9. These ten values must
    /// stay consecutive, and every value in that range must appear in VoltageCandidates, or
    /// FindIndex returns -1 for it.
    /// </summary>
    private enum Requests
    {
        FlightData = 0, Extras, Nav, Engine, Airframe, Autopilot, Volt0, Volt1, Volt2,
        Volt3, Volt4, Volt5, Volt6, Volt7, Volt8, Volt9,
    }
    /// <summary>
    /// These ids are used both to map sim event names in OnOpen and to subscribe to the pause
    /// system event, which OnEvent recognises by Events.Pause.
    /// </summary>
    private enum Events { Pause = 0, KohlsmanSet, HeadingBugSet, AutopilotOn, HeadingHoldOn,
        ToggleGpsDrivesNav1, AltitudeHoldOn, AltitudeVarSet, VerticalSpeedVarSet, VerticalSpeedHoldOn,
        AutopilotOff }
    /// <summary>
    /// Passed as the group id together with GROUPID_IS_PRIORITY, so SimConnect reads it as a
    /// priority rather than as a notification group.
    /// </summary>
    private enum Priority : uint { Highest = 1 }

    /// <summary>
    /// Field order and types mirror the Add calls in AddDefinitions one for one. With Pack = 1 and
    /// a 256-char ANSI string, the layout matches the STRING256 title followed by fifteen FLOAT64
    /// values, so reordering either side shifts values into the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct FlightDataStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
        public double IndicatedAirspeed, GroundVelocity, IndicatedAltitude, KohlsmanHg;
        public double AttitudePitch, AttitudeBank, HeadingIndicator, HeadingMagnetic;
        public double VerticalSpeed, TurnRate, TurnBall, GForce;
        public double Latitude, Longitude, AltAboveGround;
    }

    /// <summary>
    /// Mirrors the eight AddNav entries in order; the bool and enum variables also arrive as
    /// doubles, because every entry is FLOAT64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct NavStruct
    {
        public double GpsDrivesNav1, GpsActiveFlightPlan, GpsDesiredTrack, GpsCrossTrack,
                      Nav1Obs, Nav1Cdi, Nav1HasNav, Nav1ToFrom;
    }

    /// <summary>
    /// Mirrors the fifteen AddEngine entries in order; ENGINE TYPE arrives as a double even though
    /// its unit is enum.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct EngineStruct
    {
        public double EngineType, EngineRpm, PropRpm, N1, Torque, Itt, Egt;
        public double OilTemp, OilPressure, Manifold;
        public double FuelFlow, FuelGallons, FuelPounds;
        public double Throttle, MaxRpm;
    }

    /// <summary>
    /// Mirrors the nine AddAirframe entries in order. Volts holds the unindexed main bus voltage,
    /// which the voltage properties also read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AirframeStruct
    {
        public double Flaps, FlapsHandle, GearHandle, GearExtended, GearRetractable,
                      StallWarning, Volts, Alpha, StallAlpha;
    }

    /// <summary>
    /// Mirrors the nineteen AddAutopilot entries in order. The last two fields are the
    /// vertical-speed and airspeed targets; the rest are bool states as doubles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AutopilotStruct
    {
        public double Master, FlightDirector, YawDamper, HeadingLock, Nav1Lock,
                      ApproachHold, BackcourseHold, WingLeveler, AltitudeLock, AltitudeArm,
                      VerticalHold, FlightLevelChange, GlideslopeHold, GlideslopeArm,
                      GlideslopeActive, GpsDrivesNav1, Nav1HasLocalizer, VerticalSpeed,
                      AirspeedHold;
    }

    /// <summary>
    /// Mirrors the thirteen AddExtras entries in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ExtrasStruct
    {
        public double Vs0, Vs1, Vc, BarberPole, AutopilotMaster, HeadingBug, AltitudeBug,
                      WindDirection, WindVelocity, Temperature, HeadingTrue,
                      GroundTrackMagnetic, AutopilotAvailable;
    }

    /// <summary>
    /// Layout for each single-variable voltage probe; one FLOAT64 per definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct OneValueStruct { public double Value; }

    /// <summary>
    /// Client name passed to the SimConnect constructor.
    /// </summary>
    private const string AppName = "PocketPanel Bridge";
    /// <summary>
    /// Used both after every connection attempt and after a disconnect, so attempts are at least
    /// this far apart.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    // Bus voltage is probed under several variable names, each with its own definition and
    // request, so every name the running sim answers gives its own reading.
    private static readonly (Definitions def, Requests req, string name)[] VoltageCandidates =
    [
        (Definitions.Volt0, Requests.Volt0, "ELECTRICAL MAIN BUS VOLTAGE:1"),
        (Definitions.Volt1, Requests.Volt1, "ELECTRICAL MAIN BUS VOLTAGE:2"),
        (Definitions.Volt2, Requests.Volt2, "ELECTRICAL MAIN BUS VOLTAGE:3"),
        (Definitions.Volt3, Requests.Volt3, "ELECTRICAL MAIN BUS VOLTAGE:4"),
        (Definitions.Volt4, Requests.Volt4, "BUS VOLTAGE:1"),
        (Definitions.Volt5, Requests.Volt5, "BUS VOLTAGE:2"),
        (Definitions.Volt6, Requests.Volt6, "ELECTRICAL GENALT BUS VOLTAGE:1"),
        (Definitions.Volt7, Requests.Volt7, "ELECTRICAL BATTERY BUS VOLTAGE"),
        (Definitions.Volt8, Requests.Volt8, "ELECTRICAL AVIONICS BUS VOLTAGE"),
        (Definitions.Volt9, Requests.Volt9, "ELECTRICAL BATTERY VOLTAGE"),
    ];

    /// <summary>
    /// Indexed in parallel with VoltageCandidates. The last slot is the battery voltage that
    /// VoltsFromBattery reads with ^1. Cleared on disconnect.
    /// </summary>
    private readonly double?[] _voltages = new double?[VoltageCandidates.Length];

    // One row per probed name. Null while no value has arrived for that name.
    public IReadOnlyList<(string name, double? volts)> VoltageReadings =>
        VoltageCandidates.Select((c, i) => (c.name, _voltages[i])).ToList();

    /// <summary>
    /// The highest plausible value (0 to under 400 V) among the probed readings and the
    /// airframe bus voltage. Null when there is none.
    /// </summary>
    public double? BestBusVolts
    {
        get
        {
            // Example: probes null, 28.1 and 450 plus airframe 27.9. Null fails the pattern, 450
            // fails the range, and Max returns 28.1. NaN also fails the pattern, so it is dropped.
            // With nothing left, DefaultIfEmpty gives NaN, and the check below turns it into null.
            double best = _voltages.Append(LatestAirframe?.BusVolts)
                                   .Where(v => v is >= 0 and < 400)
                                   .Select(v => v!.Value)
                                   .DefaultIfEmpty(double.NaN)
                                   .Max();
            return double.IsFinite(best) ? best : null;
        }
    }

    /// <summary>
    /// True when the battery reading is above 0.5 V and every other valid bus reading is
    /// below 0.5 V. False when there is no battery reading.
    /// </summary>
    // Probes that have no value are skipped.
    public bool VoltsFromBattery
    {
        get
        {
            // The battery slot is the last VoltageCandidates entry, ELECTRICAL BATTERY VOLTAGE, so
            // adding probes after it would change what this reads.
            double? battery = _voltages[^1];
            // The bus set is the first nine probes plus the airframe main bus. Nulls and
            // non-finite values are filtered out, so v!.Value below cannot see null.
            IEnumerable<double?> bus = _voltages[..^1].Append(LatestAirframe?.BusVolts)
                                                      .Where(v => v is { } x && double.IsFinite(x));
            // Example: battery 24.0, main bus 0.0, avionics null gives true; a main bus of 28
            // gives false. With no valid bus reading at all, All is true, so a battery above 0.5
            // alone gives true.
            return battery is > 0.5 && bus.All(v => v!.Value < 0.5);
        }
    }

    /// <summary>
    /// Each of these records is replaced whole by OnData and set to null by Disconnect. Except for
    /// LatestAirframe, they are requested with CHANGED, so a value can remain from the last change
    /// for a long time.
    /// </summary>
    public SimEngine? LatestEngine { get; private set; }
    public SimAirframe? LatestAirframe { get; private set; }
    public SimExtras? LatestExtras { get; private set; }
    public SimNav? LatestNav { get; private set; }
    public SimAutopilot? LatestAutopilot { get; private set; }

    /// <summary>
    /// Set true only in OnOpen, not when the SimConnect object is created, so commands are refused
    /// until the open message has been dispatched.
    /// </summary>
    public bool IsConnected { get; private set; }
    public string? LastError { get; private set; }  // set for the status line
    /// <summary>
    /// OnEvent can also replace it with a copy that carries a new pause state.
    /// </summary>
    public SimSnapshot? Latest { get; private set; }   // null while disconnected
    public DateTime LatestReceivedUtc { get; private set; }  // arrival time
    /// <summary>
    /// Counts only flight-data replies, not the other blocks.
    /// </summary>
    public long SnapshotsReceived { get; private set; }  // diagnostics

    /// <summary>
    /// Non-null means a session object exists, which can be before OnOpen has run; Send and SetQnh
    /// therefore also check IsConnected.
    /// </summary>
    private SimConnect? _sim;
    /// <summary>
    /// Given to the SimConnect constructor, which signals it when messages are pending. As an
    /// AutoResetEvent, each successful WaitOne consumes the signal.
    /// </summary>
    private readonly AutoResetEvent _messageSignal = new(false);
    /// <summary>
    /// MinValue lets the first Pump call try to connect at once.
    /// </summary>
    private DateTime _nextAttempt = DateTime.MinValue;
    /// <summary>
    /// Kept apart from Latest so that each snapshot built in OnData carries the last pause state
    /// reported by OnEvent.
    /// </summary>
    private bool _paused;

    /// <summary>
    /// Main-loop call: blocks up to <paramref name="timeout"/> waiting for sim messages
    /// and keeps the connection alive. Safe to call when the sim is not running.
    /// </summary>
    public void Pump(TimeSpan timeout)
    {
        if (_sim == null)
        {
            // Sleeping for the timeout keeps the caller's loop from spinning. With a 100 ms
            // timeout and a 5 s interval, about 50 calls pass between attempts.
            if (DateTime.UtcNow < _nextAttempt) { Thread.Sleep(timeout); return; }
            TryConnect();
            // A failed attempt returns at once; TryConnect has already set LastError and the next
            // attempt time.
            if (_sim == null) return;
        }

        // Handlers only run inside ReceiveMessage, so they run on the thread calling Pump. A
        // timeout just returns control to the caller.
        if (_messageSignal.WaitOne(timeout))
        {
            // A COM failure here tears the session down through Disconnect, which also schedules
            // the retry.
            try { _sim.ReceiveMessage(); }
            catch (COMException e) { Disconnect($"Connection lost: {e.Message}"); }
        }
    }

    private void TryConnect()
    {
        // Set before the attempt, so both success and failure space out the next try.
        _nextAttempt = DateTime.UtcNow + RetryInterval;
        try
        {
            // Window handle zero plus the wait handle means notification comes through the handle,
            // not window messages. A COMException here is treated as the simulator being absent.
            _sim = new SimConnect(AppName, IntPtr.Zero, 0, _messageSignal, 0);
            // The open message is only dispatched by a later ReceiveMessage call, so attaching
            // handlers after the constructor still catches it.
            _sim.OnRecvOpen += OnOpen;
            // The quit message ends the session through the same path as a lost connection.
            _sim.OnRecvQuit += (_, _) => Disconnect("The simulator closed.");
            _sim.OnRecvException += OnException;
            _sim.OnRecvSimobjectData += OnData;
            _sim.OnRecvEvent += OnEvent;
            LastError = null;
        }
        catch (COMException)
        {
            _sim = null;
            LastError = "MSFS is not running (or not ready yet). Trying again …";
        }
    }

    private void OnOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        // Definitions, event mappings and requests all follow from this handler, so a reconnect
        // registers everything again on the new session.
        IsConnected = true;
        // The flight-data definition must exist before it is requested below.
        AddDefinitions(sender);

        sender.SubscribeToSystemEvent(Events.Pause, "Pause");                       // 0 = resumed, 1 = paused
        // Each client event id is bound to a sim event name here; Send and SetQnh transmit these
        // ids.
        sender.MapClientEventToSimEvent(Events.KohlsmanSet, "KOHLSMAN_SET");
        sender.MapClientEventToSimEvent(Events.HeadingBugSet, "HEADING_BUG_SET");
        sender.MapClientEventToSimEvent(Events.AutopilotOn, "AUTOPILOT_ON");
        sender.MapClientEventToSimEvent(Events.HeadingHoldOn, "AP_HDG_HOLD_ON");
        sender.MapClientEventToSimEvent(Events.ToggleGpsDrivesNav1, "TOGGLE_GPS_DRIVES_NAV1");
        sender.MapClientEventToSimEvent(Events.AltitudeHoldOn, "AP_ALT_HOLD_ON");
        sender.MapClientEventToSimEvent(Events.AltitudeVarSet, "AP_ALT_VAR_SET_ENGLISH");
        sender.MapClientEventToSimEvent(Events.VerticalSpeedVarSet, "AP_VS_VAR_SET_ENGLISH");
        sender.MapClientEventToSimEvent(Events.VerticalSpeedHoldOn, "AP_VS_ON");
        sender.MapClientEventToSimEvent(Events.AutopilotOff, "AUTOPILOT_OFF");

        // Flight data uses DEFAULT, so it comes every sim frame whether changed or not; it drives
        // Latest, LatestReceivedUtc and SnapshotsReceived.
        sender.RequestDataOnSimObject(Requests.FlightData, Definitions.FlightData,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        // Each Add method registers its definition and struct just before the matching request.
        AddExtras(sender);
        // The remaining blocks come every sim frame, but only when a value has changed.
        sender.RequestDataOnSimObject(Requests.Extras, Definitions.Extras,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        AddNav(sender);
        sender.RequestDataOnSimObject(Requests.Nav, Definitions.Nav,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        AddEngine(sender);
        sender.RequestDataOnSimObject(Requests.Engine, Definitions.Engine,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        AddAirframe(sender);
        sender.RequestDataOnSimObject(Requests.Airframe, Definitions.Airframe,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        AddAutopilot(sender);
        sender.RequestDataOnSimObject(Requests.Autopilot, Definitions.Autopilot,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

        // Electrical probes, one variable at a time so a single name the sim does not
        // know about never invalidates the whole request.
        foreach (var (def, req, name) in VoltageCandidates)
        {
            // Each probe gets its own definition, so an unknown name fails only its own request.
            // The sim's exception reaches OnException and only sets LastError.
            sender.AddToDataDefinition(def, name, "volts", SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);
            sender.RegisterDataDefineStruct<OneValueStruct>(def);
            // Probes use the SECOND period with DEFAULT, so each known name is resent about once a
            // second even when unchanged.
            sender.RequestDataOnSimObject(req, def,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }
    }

    /// <summary>
    /// The entry order must match EngineStruct field for field.
    /// </summary>
    private static void AddEngine(SimConnect sim)
    {
        // Every entry is FLOAT64, matching the all-double struct.
        void A(string name, string unit)
            => sim.AddToDataDefinition(Definitions.Engine, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);

        A("ENGINE TYPE", "enum");
        A("GENERAL ENG RPM:1", "rpm");
        A("PROP RPM:1", "rpm");
        A("TURB ENG N1:1", "percent");
        A("TURB ENG MAX TORQUE PERCENT:1", "percent");
        A("TURB ENG ITT:1", "celsius");
        A("ENG EXHAUST GAS TEMPERATURE:1", "celsius");
        A("ENG OIL TEMPERATURE:1", "celsius");
        A("ENG OIL PRESSURE:1", "psi");
        A("RECIP ENG MANIFOLD PRESSURE:1", "inHg");
        A("ENG FUEL FLOW GPH:1", "gallons per hour");
        A("FUEL TOTAL QUANTITY", "gallons");
        A("FUEL TOTAL QUANTITY WEIGHT", "pounds");
        A("GENERAL ENG THROTTLE LEVER POSITION:1", "percent");
        A("MAX RATED ENGINE RPM", "rpm");
        // Registering the struct lets OnData cast dwData[0] to EngineStruct.
        sim.RegisterDataDefineStruct<EngineStruct>(Definitions.Engine);
    }

    /// <summary>
    /// The entry order must match AirframeStruct.
    /// </summary>
    private static void AddAirframe(SimConnect sim)
    {
        void A(string name, string unit)
            => sim.AddToDataDefinition(Definitions.Airframe, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);

        A("TRAILING EDGE FLAPS LEFT ANGLE", "degrees");
        A("FLAPS HANDLE PERCENT", "percent");
        A("GEAR HANDLE POSITION", "bool");
        // The unit "percent over 100" gives the extension as a fraction rather than a percentage.
        A("GEAR TOTAL PCT EXTENDED", "percent over 100");
        A("IS GEAR RETRACTABLE", "bool");
        A("STALL WARNING", "bool");
        // This unindexed bus voltage ends up in SimAirframe and is also counted by BestBusVolts
        // and VoltsFromBattery.
        A("ELECTRICAL MAIN BUS VOLTAGE", "volts");
        A("INCIDENCE ALPHA", "degrees");
        A("STALL ALPHA", "degrees");
        sim.RegisterDataDefineStruct<AirframeStruct>(Definitions.Airframe);
    }

    /// <summary>
    /// The entry order must match AutopilotStruct; GPS DRIVES NAV1 is also in the Nav block.
    /// </summary>
    private static void AddAutopilot(SimConnect sim)
    {
        void A(string name, string unit)
            => sim.AddToDataDefinition(Definitions.Autopilot, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);

        A("AUTOPILOT MASTER", "bool");
        A("AUTOPILOT FLIGHT DIRECTOR ACTIVE", "bool");
        A("AUTOPILOT YAW DAMPER", "bool");
        A("AUTOPILOT HEADING LOCK", "bool");
        A("AUTOPILOT NAV1 LOCK", "bool");
        A("AUTOPILOT APPROACH HOLD", "bool");
        A("AUTOPILOT BACKCOURSE HOLD", "bool");
        A("AUTOPILOT WING LEVELER", "bool");
        A("AUTOPILOT ALTITUDE LOCK", "bool");
        A("AUTOPILOT ALTITUDE ARM", "bool");
        A("AUTOPILOT VERTICAL HOLD", "bool");
        A("AUTOPILOT FLIGHT LEVEL CHANGE", "bool");
        A("AUTOPILOT GLIDESLOPE HOLD", "bool");
        A("AUTOPILOT GLIDESLOPE ARM", "bool");
        A("AUTOPILOT GLIDESLOPE ACTIVE", "bool");
        A("GPS DRIVES NAV1", "bool");
        A("NAV HAS LOCALIZER:1", "bool");
        A("AUTOPILOT VERTICAL HOLD VAR", "feet per minute");
        A("AUTOPILOT AIRSPEED HOLD VAR", "knots");
        sim.RegisterDataDefineStruct<AutopilotStruct>(Definitions.Autopilot);
    }

    /// <summary>
    /// The entry order must match NavStruct.
    /// </summary>
    private static void AddNav(SimConnect sim)
    {
        void A(string name, string unit)
            => sim.AddToDataDefinition(Definitions.Nav, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);

        A("GPS DRIVES NAV1", "bool");
        A("GPS IS ACTIVE FLIGHT PLAN", "bool");
        A("GPS WP DESIRED TRACK", "degrees");
        A("GPS WP CROSS TRK", "nautical miles");
        A("NAV OBS:1", "degrees");
        A("NAV CDI:1", "number");
        A("NAV HAS NAV:1", "bool");
        A("NAV TOFROM:1", "enum");
        sim.RegisterDataDefineStruct<NavStruct>(Definitions.Nav);
    }

    // Aircraft config and setup values. They are requested with CHANGED, so the sim sends
    // them only when they change.
    private static void AddExtras(SimConnect sim)
    {
        // The entry order must match ExtrasStruct.
        void A(string name, string unit)
            => sim.AddToDataDefinition(Definitions.Extras, name, unit, SIMCONNECT_DATATYPE.FLOAT64, 0,
                SimConnect.SIMCONNECT_UNUSED);

        A("DESIGN SPEED VS0", "knots");
        A("DESIGN SPEED VS1", "knots");
        A("DESIGN SPEED VC", "knots");
        A("AIRSPEED BARBER POLE", "knots");
        // AUTOPILOT MASTER is also in the Autopilot block, so both records carry it.
        A("AUTOPILOT MASTER", "bool");
        A("AUTOPILOT HEADING LOCK DIR", "degrees");
        A("AUTOPILOT ALTITUDE LOCK VAR", "feet");
        A("AMBIENT WIND DIRECTION", "degrees");
        A("AMBIENT WIND VELOCITY", "knots");
        A("AMBIENT TEMPERATURE", "celsius"); // outside air
        A("PLANE HEADING DEGREES TRUE", "degrees");
        A("GPS GROUND MAGNETIC TRACK", "degrees");
        A("AUTOPILOT AVAILABLE", "bool");
        sim.RegisterDataDefineStruct<ExtrasStruct>(Definitions.Extras);
    }

    /// <summary>
    /// Builds the one block that is requested every frame; the order must match FlightDataStruct.
    /// </summary>
    private static void AddDefinitions(SimConnect sim)
    {
        void Add(string name, string? unit, SIMCONNECT_DATATYPE type = SIMCONNECT_DATATYPE.FLOAT64)
            => sim.AddToDataDefinition(Definitions.FlightData, name, unit, type, 0, SimConnect.SIMCONNECT_UNUSED);

        // TITLE is the only non-FLOAT64 entry. It has no unit, and STRING256 matches the 256-char
        // ByValTStr field.
        Add("TITLE", null, SIMCONNECT_DATATYPE.STRING256);
        Add("AIRSPEED INDICATED", "knots");
        Add("GROUND VELOCITY", "knots");
        Add("INDICATED ALTITUDE", "feet");
        Add("KOHLSMAN SETTING HG", "inHg");
        Add("ATTITUDE INDICATOR PITCH DEGREES", "degrees");
        Add("ATTITUDE INDICATOR BANK DEGREES", "degrees");
        Add("HEADING INDICATOR", "degrees");
        Add("PLANE HEADING DEGREES MAGNETIC", "degrees");
        Add("VERTICAL SPEED", "feet per minute");
        Add("TURN INDICATOR RATE", "degrees per second");
        Add("TURN COORDINATOR BALL", "position 128");
        Add("G FORCE", "GForce");
        Add("PLANE LATITUDE", "degrees");
        Add("PLANE LONGITUDE", "degrees");
        Add("PLANE ALT ABOVE GROUND MINUS CG", "feet");
        sim.RegisterDataDefineStruct<FlightDataStruct>(Definitions.FlightData);
    }

    /// <summary>
    /// Dispatches on the request id only. A reply for any other id matches no branch and is
    /// ignored.
    /// </summary>
    private void OnData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        if (data.dwRequestID == (uint)Requests.Extras)
        {
            var e = (ExtrasStruct)data.dwData[0];
            LatestExtras = new SimExtras(e.Vs0, e.Vs1, e.Vc, e.BarberPole, e.AutopilotMaster,
                e.HeadingBug, e.AltitudeBug, e.WindDirection, e.WindVelocity, e.Temperature,
                e.HeadingTrue, e.GroundTrackMagnetic, e.AutopilotAvailable);
        }
        else if (data.dwRequestID is >= (uint)Requests.Volt0 and <= (uint)Requests.Volt9)
        {
            // Maps the request id to its probe slot; this relies on every Volt request in the
            // range appearing in VoltageCandidates.
            int i = Array.FindIndex(VoltageCandidates, c => (uint)c.req == data.dwRequestID);
            _voltages[i] = ((OneValueStruct)data.dwData[0]).Value;
        }
        else if (data.dwRequestID == (uint)Requests.Engine)
        {
            var e = (EngineStruct)data.dwData[0];
            LatestEngine = new SimEngine(e.EngineType, e.EngineRpm, e.PropRpm, e.N1, e.Torque, e.Itt, e.Egt,
                e.OilTemp, e.OilPressure, e.Manifold, e.FuelFlow, e.FuelGallons, e.FuelPounds,
                e.Throttle, e.MaxRpm);
        }
        else if (data.dwRequestID == (uint)Requests.Airframe)
        {
            var a = (AirframeStruct)data.dwData[0];
            LatestAirframe = new SimAirframe(a.Flaps, a.FlapsHandle, a.GearHandle, a.GearExtended,
                                             a.GearRetractable, a.StallWarning, a.Volts, a.Alpha, a.StallAlpha);
        }
        else if (data.dwRequestID == (uint)Requests.Autopilot)
        {
            var s = (AutopilotStruct)data.dwData[0];
            LatestAutopilot = new SimAutopilot(s.Master, s.FlightDirector, s.YawDamper,
                s.HeadingLock, s.Nav1Lock, s.ApproachHold, s.BackcourseHold, s.WingLeveler,
                s.AltitudeLock, s.AltitudeArm, s.VerticalHold, s.FlightLevelChange,
                s.GlideslopeHold, s.GlideslopeArm, s.GlideslopeActive, s.GpsDrivesNav1,
                s.Nav1HasLocalizer, s.VerticalSpeed, s.AirspeedHold);
        }
        else if (data.dwRequestID == (uint)Requests.Nav)
        {
            var n = (NavStruct)data.dwData[0];
            LatestNav = new SimNav(n.GpsDrivesNav1, n.GpsActiveFlightPlan, n.GpsDesiredTrack,
                                   n.GpsCrossTrack, n.Nav1Obs, n.Nav1Cdi, n.Nav1HasNav, n.Nav1ToFrom);
        }
        else if (data.dwRequestID == (uint)Requests.FlightData)
        {
            var d = (FlightDataStruct)data.dwData[0];
            // The snapshot takes its pause state from _paused, not from the flight data.
            Latest = new SimSnapshot(
                AircraftTitle: d.Title ?? "",
                Paused: _paused,
                IndicatedAirspeedKnots: d.IndicatedAirspeed,
                GroundSpeedKnots: d.GroundVelocity,
                IndicatedAltitudeFeet: d.IndicatedAltitude,
                KohlsmanInHg: d.KohlsmanHg,
                AttitudePitchDegrees: d.AttitudePitch,
                AttitudeBankDegrees: d.AttitudeBank,
                HeadingIndicatorDegrees: d.HeadingIndicator,
                HeadingMagneticDegrees: d.HeadingMagnetic,
                VerticalSpeedFeetPerMinute: d.VerticalSpeed,
                TurnRateDegreesPerSecond: d.TurnRate,
                TurnBallPosition: d.TurnBall,
                GForce: d.GForce,
                LatitudeDegrees: d.Latitude,
                LongitudeDegrees: d.Longitude,
                AltitudeAboveGroundFeet: d.AltAboveGround);
            // The local arrival time, set only for flight data.
            LatestReceivedUtc = DateTime.UtcNow;
            SnapshotsReceived++;
        }
    }

    private void OnEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        if (data.uEventID == (uint)Events.Pause)
        {
            // Any nonzero value counts as paused.
            _paused = data.dwData != 0;
            // The record is copied with the new flag, so readers see the pause change before the
            // next frame arrives; with no snapshot yet, only _paused is updated.
            if (Latest != null) Latest = Latest with { Paused = _paused };
        }
    }

    /// <summary>
    /// Sets the altimeter (Kohlsman) setting from a value in hPa. It first sends the plain
    /// event, then the same event addressed to altimeters 1 and 2. Returns false if the sim
    /// is not connected or a send fails.
    /// </summary>
    public bool SetQnh(double hpa)
    {
        // IsConnected also covers the gap between constructing the session and the open message.
        if (_sim == null || !IsConnected) return false;

        // The hPa-to-event-value conversion is done by Conversions.
        uint value = HpaToKohlsmanEventValue(hpa);
        try
        {
            // The plain send carries no device index.
            _sim.TransmitClientEvent(
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                Events.KohlsmanSet,
                value,
                Priority.Highest,
                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            // Once more for altimeter 1 and altimeter 2.
            foreach (var device in new uint[] { 1, 2 })
                _sim.TransmitClientEvent_EX1(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    Events.KohlsmanSet,
                    Priority.Highest,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY,
                    value, device, 0, 0, 0);
            // True only if all three sends completed without a COM exception; the first failure
            // skips the rest.
            return true;
        }
        catch (COMException e) { LastError = $"Could not set QNH: {e.Message}"; return false; }
    }

    // Autopilot / nav setters: each sends a single client event. Like SetQnh, they return
    // false if the sim is not connected or the send fails.

    private bool Send(Events e, uint value = 0)
    {
        if (_sim == null || !IsConnected) return false;
        try
        {
            // A COM failure here only sets LastError; it does not disconnect, because dropping the
            // session is left to Pump.
            _sim.TransmitClientEvent(
                SimConnect.SIMCONNECT_OBJECT_ID_USER, e, value,
                Priority.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            return true;
        }
        catch (COMException ex) { LastError = $"Could not send {e}: {ex.Message}"; return false; }
    }

    /// <summary>Sets the heading bug (knob) to <paramref name="degrees"/>, normalised to 0–360.</summary>
    public bool SetHeadingBug(double degrees)
        => Send(Events.HeadingBugSet, (uint)Math.Round(Normalize360(degrees)));

    /// <summary>
    /// Heading hold: engages the autopilot (if the master is not already on) and then the
    /// heading-hold mode, so the aircraft flies the heading-bug heading.
    /// </summary>
    public bool EngageHeadingHold(bool autopilotAlreadyOn)
    {
        // Short-circuit: when the caller says the autopilot is already on, AutopilotOn is not sent
        // and a is true. Heading hold is sent even if AutopilotOn failed; the result is false if
        // either send failed.
        bool a = autopilotAlreadyOn || Send(Events.AutopilotOn);
        return Send(Events.HeadingHoldOn) && a;
    }

    /// <summary>Disengages the autopilot master.</summary>
    public bool AutopilotOff() => Send(Events.AutopilotOff);

    /// <summary>Toggles the CDI source between GPS and NAV1.</summary>
    public bool ToggleCdiSource() => Send(Events.ToggleGpsDrivesNav1);

    /// <summary>Altitude hold: targets <paramref name="feet"/> then engages altitude hold.</summary>
    public bool HoldAltitude(double feet)
    {
        // Negative targets are clamped to 0 before the uint cast; for example, -50 becomes 0 and
        // 1234.6 becomes 1235. Hold is sent even if setting the target failed.
        bool v = Send(Events.AltitudeVarSet, (uint)Math.Max(0, Math.Round(feet)));
        return Send(Events.AltitudeHoldOn) && v;
    }

    /// <summary>Vertical-speed capture: targets <paramref name="feet"/>, then engages V/S at
    /// <paramref name="feetPerMinute"/> fpm (signed: negative descends).</summary>
    public bool ClimbOrDescend(double feet, double feetPerMinute)
    {
        bool a = Send(Events.AltitudeVarSet, (uint)Math.Max(0, Math.Round(feet)));
        // Casting through int keeps the signed value's bit pattern: -500 becomes 4294966796, while
        // a direct cast of a negative double to uint is not defined to do that.
        bool v = Send(Events.VerticalSpeedVarSet, (uint)(int)Math.Round(feetPerMinute));
        // All three sends are made in order before the results are combined, so a failure never
        // stops the later events.
        return Send(Events.VerticalSpeedHoldOn) && a && v;
    }

    /// <summary>
    /// Only records the error; the session stays open. dwIndex tells which parameter of the failing
    /// call was rejected.
    /// </summary>
    private void OnException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        => LastError = $"SimConnect exception: {(SIMCONNECT_EXCEPTION)data.dwException} (parameter {data.dwIndex})";

    /// <summary>
    /// Reached from the quit handler inside ReceiveMessage and from Pump's catch. It clears every
    /// cache so stale readings never outlive the session.
    /// </summary>
    private void Disconnect(string reason)
    {
        IsConnected = false;
        LastError = reason + " Waiting for MSFS …";
        Latest = null;
        LatestExtras = null;
        LatestNav = null;
        LatestAutopilot = null;
        LatestEngine = null;
        LatestAirframe = null;
        // Without this, old probe values would keep feeding BestBusVolts and VoltsFromBattery
        // after a reconnect.
        Array.Clear(_voltages);
        // Errors while releasing the session are swallowed, so the reset always completes.
        try { _sim?.Dispose(); } catch { }
        _sim = null;
        // Same spacing as a failed attempt, so the retry waits a full interval.
        _nextAttempt = DateTime.UtcNow + RetryInterval;
    }

    /// <summary>
    /// Releases the session before the wait handle it was given. Cached readings and IsConnected
    /// are left as they were.
    /// </summary>
    public void Dispose()
    {
        try { _sim?.Dispose(); } catch { }
        _sim = null;
        _messageSignal.Dispose();
    }
}
