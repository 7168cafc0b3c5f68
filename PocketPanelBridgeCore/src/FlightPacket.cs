/*
 * Turns one simulator reading into an immutable, JSON-serializable telemetry record with short
 * property keys. Create maps the flight data, extras and navigation inputs onto the record,
 * rounding each number through Round so that null, NaN or infinite readings become null.
 * WithAutopilot and WithSystems then copy further state onto a new record with a `with`
 * expression. Both test the airspeed that Create stored, so they must run after Create, and they
 * return the same instance unchanged when that airspeed is null. Fields that none of these methods
 * set stay at their null defaults.
 */
using System.Text.Json.Serialization;

namespace PocketPanel.Bridge.Core;

/// <summary>
/// Each positional parameter becomes an init-only property, written to JSON under the short key in
/// its JsonPropertyName attribute. Every parameter from LatitudeDegrees onward defaults to null.
/// That lets Create pass only the values it derives, and the remaining properties stay null unless
/// a merge method copies values into a new instance.
/// </summary>
public sealed record FlightPacket(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("seq")] long Sequence,
    [property: JsonPropertyName("t")] long TimestampUnixMs,
    [property: JsonPropertyName("bridge")] string BridgeName,
    [property: JsonPropertyName("sim")] string Sim,
    [property: JsonPropertyName("connected")] bool SimConnected,
    [property: JsonPropertyName("paused")] bool Paused,
    [property: JsonPropertyName("aircraft")] string? Aircraft,
    [property: JsonPropertyName("ias")] double? IndicatedAirspeedMps,
    [property: JsonPropertyName("gs")] double? GroundSpeedMps,
    [property: JsonPropertyName("alt")] double? IndicatedAltitudeMeters,
    [property: JsonPropertyName("qnh")] double? QnhHpa,
    [property: JsonPropertyName("pitch")] double? PitchDegrees,
    [property: JsonPropertyName("roll")] double? RollDegrees,
    [property: JsonPropertyName("hdg")] double? HeadingDegrees,
    [property: JsonPropertyName("hdgMag")] double? MagneticHeadingDegrees,
    [property: JsonPropertyName("vs")] double? VerticalSpeedMps,
    [property: JsonPropertyName("turn")] double? TurnRateDegreesPerSecond,
    [property: JsonPropertyName("ball")] double? BallDegrees,
    [property: JsonPropertyName("g")] double? LoadFactor,
    [property: JsonPropertyName("lat")] double? LatitudeDegrees = null,
    [property: JsonPropertyName("lon")] double? LongitudeDegrees = null,
    [property: JsonPropertyName("vs0")] double? StallLandingMps = null,
    [property: JsonPropertyName("vs1")] double? StallCleanMps = null,
    [property: JsonPropertyName("vc")] double? CruiseMps = null,
    [property: JsonPropertyName("vmax")] double? MaxSpeedMps = null,
    [property: JsonPropertyName("ap")] bool? AutopilotOn = null,
    [property: JsonPropertyName("hdgBug")] double? HeadingBugDegrees = null,
    [property: JsonPropertyName("altSel")] double? SelectedAltitudeMeters = null,
    [property: JsonPropertyName("windDir")] double? WindFromTrueDegrees = null,
    [property: JsonPropertyName("wind")] double? WindMps = null,
    [property: JsonPropertyName("oat")] double? OutsideAirTempCelsius = null,
    [property: JsonPropertyName("hdgTrue")] double? HeadingTrueDegrees = null,
    [property: JsonPropertyName("trk")] double? GroundTrackDegrees = null,
    [property: JsonPropertyName("crsSrc")] string? CourseSource = null,
    [property: JsonPropertyName("crs")] double? CourseDegrees = null,
    [property: JsonPropertyName("cdi")] double? CourseDeviation = null,
    [property: JsonPropertyName("xtk")] double? CrossTrackNm = null,
    [property: JsonPropertyName("toFrom")] string? ToFrom = null,
    [property: JsonPropertyName("flyTo")] string? FlyToIdent = null,
    [property: JsonPropertyName("flyToNm")] double? FlyToDistanceNm = null,
    [property: JsonPropertyName("flyToEnd")] string? FlyToEnd = null,
    [property: JsonPropertyName("flyToEndIdent")] string? FlyToEndIdent = null,
    [property: JsonPropertyName("flyToMode")] string? FlyToMode = null,
    [property: JsonPropertyName("flyToAltM")] double? FlyToAltitudeMeters = null,
    [property: JsonPropertyName("apAvail")] bool? AutopilotAvailable = null,
    [property: JsonPropertyName("engType")] string? EngineType = null,
    [property: JsonPropertyName("rpm")] double? Rpm = null,
    [property: JsonPropertyName("propRpm")] double? PropRpm = null,
    [property: JsonPropertyName("n1")] double? N1 = null,
    [property: JsonPropertyName("trq")] double? Torque = null,
    [property: JsonPropertyName("itt")] double? Itt = null,
    [property: JsonPropertyName("egt")] double? Egt = null,
    [property: JsonPropertyName("oilT")] double? OilTemp = null,
    [property: JsonPropertyName("oilP")] double? OilPressure = null,
    [property: JsonPropertyName("map")] double? Manifold = null,
    [property: JsonPropertyName("ff")] double? FuelFlowGph = null,
    [property: JsonPropertyName("fuelGal")] double? FuelGallons = null,
    [property: JsonPropertyName("fuelLb")] double? FuelPounds = null,
    [property: JsonPropertyName("thr")] double? Throttle = null,
    [property: JsonPropertyName("flaps")] double? FlapsDegrees = null,
    [property: JsonPropertyName("flapsPct")] double? FlapsPercent = null,
    [property: JsonPropertyName("gear")] string? Gear = null,
    [property: JsonPropertyName("stall")] bool? StallWarning = null,
    [property: JsonPropertyName("volts")] double? Volts = null,
    [property: JsonPropertyName("voltsSrc")] string? VoltsSource = null,
    [property: JsonPropertyName("alpha")] double? Alpha = null,
    [property: JsonPropertyName("stallAlpha")] double? StallAlpha = null,
    [property: JsonPropertyName("agl")] double? HeightAboveGroundMeters = null,
    [property: JsonPropertyName("maxRpm")] double? MaxRpm = null,
    [property: JsonPropertyName("fd")] bool? FlightDirector = null,
    [property: JsonPropertyName("yd")] bool? YawDamper = null,
    [property: JsonPropertyName("apLat")] string? ApLateral = null,
    [property: JsonPropertyName("apLatArm")] string? ApLateralArmed = null,
    [property: JsonPropertyName("apVert")] string? ApVertical = null,
    [property: JsonPropertyName("apVertArm")] string? ApVerticalArmed = null,
    [property: JsonPropertyName("apVs")] double? ApVerticalSpeedFpm = null,
    [property: JsonPropertyName("apIas")] double? ApAirspeedKnots = null)
{
    /// <summary>Merges in autopilot mode state; no-op when this one carries no airspeed.</summary>
    public FlightPacket WithAutopilot(AppAutopilot? a) =>
        a is null || IndicatedAirspeedMps is null
            ? this
            : this with
            {
                FlightDirector = a.Fd, YawDamper = a.Yd,
                ApLateral = a.Lateral, ApLateralArmed = a.LateralArmed,
                ApVertical = a.Vertical, ApVerticalArmed = a.VerticalArmed,
                ApVerticalSpeedFpm = a.VerticalSpeedFpm, ApAirspeedKnots = a.AirspeedKnots,
            };

    /// <summary>Merges in engine/fuel/control/trim/flap/electrical systems state; same guard as <see cref="WithAutopilot"/>.</summary>
    public FlightPacket WithSystems(AppSystems? s) =>
        s is null || IndicatedAirspeedMps is null
            ? this
            : this with
            {
                EngineType = s.EngineType, Rpm = s.Rpm, PropRpm = s.PropRpm, N1 = s.N1, Torque = s.Torque,
                Itt = s.Itt, Egt = s.Egt, OilTemp = s.OilTemp, OilPressure = s.OilPressure, Manifold = s.Manifold,
                FuelFlowGph = s.FuelFlowGph, FuelGallons = s.FuelGallons, FuelPounds = s.FuelPounds,
                Throttle = s.Throttle, FlapsDegrees = s.FlapsDegrees, FlapsPercent = s.FlapsPercent,
                Gear = s.Gear, StallWarning = s.StallWarning, Volts = s.Volts,
                Alpha = s.Alpha, StallAlpha = s.StallAlpha, MaxRpm = s.MaxRpm,
            };

    // Builds the base packet. The sequence comes straight from the caller, and the timestamp is
    // the supplied now converted to Unix milliseconds, so the clock is never read here and the
    // same inputs give the same packet. Version, Type and Sim are fixed values. Autopilot modes
    // and engine systems are not filled here; chain WithAutopilot and WithSystems on the result.
    // When data is null, the packet still reports the bridge name and connection state, with
    // Paused false and every reading null. That null airspeed also makes both merge methods return
    // the packet unchanged.
    public static FlightPacket Create(
        long sequence,
        DateTimeOffset now,
        string bridgeName,
        bool simConnected,
        AppFlightData? data,
        AppExtras? extras = null,
        AppNav? nav = null)
    {
        // Extras are discarded whenever data is null. Every reference-speed, wind, temperature,
        // heading-bug and track field below reads through e, so none of them appears without base
        // flight data, even when the caller supplied extras.
        var e = data is null ? null : extras;
        // Navigation input gets the same treatment as extras: with no flight data, all course,
        // deviation, cross-track and to/from fields come out null.
        var n = data is null ? null : nav;
        // Precision is chosen per field. Most values keep 2 decimals. Vertical speed, turn rate,
        // load factor and course deviation keep 3, and latitude and longitude keep 5. Most extras
        // keep 1, and wind direction is rounded to a whole degree. AutopilotOn, CourseSource and
        // Aircraft pass through unrounded. Paused compares against true, so a missing reading
        // counts as not paused. ToFrom maps a three-state flag: null gives null, true gives "TO"
        // and false gives "FROM".
        return new FlightPacket(
            Version: Protocol.Version,
            Type: Protocol.Type,
            Sequence: sequence,
            TimestampUnixMs: now.ToUnixTimeMilliseconds(),
            BridgeName: bridgeName,
            Sim: "MSFS",
            SimConnected: simConnected,
            Paused: data?.Paused == true,
            Aircraft: data?.AircraftTitle,
            IndicatedAirspeedMps: Round(data?.IndicatedAirspeedMps, 2),
            GroundSpeedMps: Round(data?.GroundSpeedMps, 2),
            IndicatedAltitudeMeters: Round(data?.IndicatedAltitudeMeters, 2),
            QnhHpa: Round(data?.QnhHpa, 2),
            PitchDegrees: Round(data?.PitchDegrees, 2),
            RollDegrees: Round(data?.RollDegrees, 2),
            HeadingDegrees: Round(data?.HeadingDegrees, 2),
            MagneticHeadingDegrees: Round(data?.MagneticHeadingDegrees, 2),
            VerticalSpeedMps: Round(data?.VerticalSpeedMps, 3),
            TurnRateDegreesPerSecond: Round(data?.TurnRateDegreesPerSecond, 3),
            BallDegrees: Round(data?.BallDegrees, 2),
            LoadFactor: Round(data?.LoadFactor, 3),
            LatitudeDegrees: Round(data?.LatitudeDegrees, 5),
            LongitudeDegrees: Round(data?.LongitudeDegrees, 5),
            StallLandingMps: Round(e?.StallLandingMps, 2),
            StallCleanMps: Round(e?.StallCleanMps, 2),
            CruiseMps: Round(e?.CruiseMps, 2),
            MaxSpeedMps: Round(e?.MaxSpeedMps, 2),
            AutopilotOn: e?.AutopilotOn,
            HeadingBugDegrees: Round(e?.HeadingBugDegrees, 1),
            SelectedAltitudeMeters: Round(e?.SelectedAltitudeMeters, 1),
            WindFromTrueDegrees: Round(e?.WindFromTrueDegrees, 0),
            WindMps: Round(e?.WindMps, 1),
            OutsideAirTempCelsius: Round(e?.OutsideAirTempCelsius, 1),
            HeadingTrueDegrees: Round(e?.HeadingTrueDegrees, 1),
            GroundTrackDegrees: Round(e?.GroundTrackDegrees, 1),
            CourseSource: n?.Source,
            CourseDegrees: Round(n?.CourseDegrees, 1),
            CourseDeviation: Round(n?.Deviation, 3),
            CrossTrackNm: Round(n?.CrossTrackNm, 2),
            ToFrom: n?.To == null ? null : n.To == true ? "TO" : "FROM",
            HeightAboveGroundMeters: Round(data?.HeightAboveGroundMeters, 1));
    }

    // Returns null both for a missing value and for NaN or either infinity, so an invalid reading
    // is serialized as an empty field rather than as a number. Math.Round is called without a
    // midpoint mode, so it uses its default of rounding halves to the even neighbour. For example,
    // with 0 decimals, as used for wind direction, 270.5 becomes 270 and 271.5 becomes 272. The
    // result is still a double, so a rounded value with decimals may not be exactly representable
    // in binary.
    private static double? Round(double? value, int decimals) =>
        value is { } number && double.IsFinite(number)
            ? Math.Round(number, decimals)
            : null;
}
