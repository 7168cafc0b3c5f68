/*
 * Turns raw simulator readings into the app's records. It converts units (knots to m/s, feet to
 * meters, inHg to hPa), flips signs through the Sim*Sign constants and folds angles into range.
 * Readings that are non-finite or implausible become null. The ToApp overloads do not call one
 * another. Each takes its sim record, and the systems overload takes two, plus any context it
 * needs, such as ground speed, selected altitude or heading, and returns a new app record. The
 * autopilot and nav overloads return null when there is nothing to show. Normalize360 and
 * NormalizeSigned are the shared angle helpers.
 */
using System;
using System.Collections.Generic;

namespace PocketPanel.Bridge.Core;

public static class Conversions
{
    public const double MetersPerSecondPerKnot = 0.5144444444444445;
    public const double MetersPerFoot = 0.3048;
    /// <summary>
    /// For example, 29.92 inHg times this factor is about 1013.2 hPa.
    /// </summary>
    public const double HpaPerInHg = 33.8638866667;
    /// <summary>
    /// The ball's full-scale deflection in degrees: a raw position of ±127 maps to ±11.5.
    /// </summary>
    public const double AppBallFullDegrees = 11.5;

    public const double SimPitchSign = -1.0;      // SIM pitch-up is negative
    public const double SimBankSign = -1.0;       // SIM left bank is negative
    public const double SimTurnRateSign = 1.0;    // SIM right turn is positive/clockwise
    public const double SimBallSign = 1.0;        // SIM ball right is positive; center 0
    public const bool GpsDesiredTrackIsTrue = true;
    public const double NavCdiSign = 1.0;         // same sign family as the ball
    public const double GpsCrossTrackSign = 1.0;
    /// <summary>
    /// A cross-track error of this many nautical miles pins the GPS needle at full scale.
    /// </summary>
    public const double GpsFullScaleNm = 2.0;

    public static AppFlightData ToApp(SimSnapshot s)
    {
        string title = s.AircraftTitle.Trim();
        double airspeed = s.IndicatedAirspeedKnots * MetersPerSecondPerKnot;
        double ground = s.GroundSpeedKnots * MetersPerSecondPerKnot;
        double altitude = s.IndicatedAltitudeFeet * MetersPerFoot;
        double pressure = s.KohlsmanInHg * HpaPerInHg;
        // Multiplying by the sign constant makes nose-up positive for the app: a sim pitch of -5
        // becomes 5.
        double pitch = SimPitchSign * s.AttitudePitchDegrees;
        double bank = SimBankSign * s.AttitudeBankDegrees;
        double heading = Normalize360(s.HeadingIndicatorDegrees);
        double magneticHeading = Normalize360(s.HeadingMagneticDegrees);
        // Feet per minute becomes meters per second: 500 fpm * 0.3048 / 60 = 2.54 m/s.
        double vertical = s.VerticalSpeedFeetPerMinute * MetersPerFoot / 60.0;
        double turnRate = SimTurnRateSign * s.TurnRateDegreesPerSecond;
        // The raw position is scaled to ±1 and clamped before conversion to degrees. For example,
        // 64 gives 0.504 * 11.5 ≈ 5.8 degrees, and anything past ±127 pins at ±11.5.
        double ball = SimBallSign * Math.Clamp(s.TurnBallPosition / 127.0, -1.0, 1.0) * AppBallFullDegrees;
        // Height above ground in meters, floored at 0; null when the sim value is NaN or infinite.
        double? heightAboveGround = double.IsFinite(s.AltitudeAboveGroundFeet)
            ? Math.Max(0, s.AltitudeAboveGroundFeet * MetersPerFoot)
            : null;
        return new AppFlightData(title, s.Paused, airspeed, ground, altitude, pressure, pitch, bank, heading, magneticHeading, vertical, turnRate, ball, s.GForce, s.LatitudeDegrees, s.LongitudeDegrees, heightAboveGround);
    }

    // SIM knots -> app meters per second; null when the sim reports no bug/limit (NaN).
    public static AppExtras ToApp(SimExtras e, double groundSpeedKnots)
    {
        // Only finite speeds strictly between 5 and 1000 kt pass, so zero or unset limits become
        // null. For example, 48 kt gives 24.69 m/s.
        double? Speed(double knots) => double.IsFinite(knots) && knots > 5 && knots < 1000
            ? knots * MetersPerSecondPerKnot : null;
        double? vs0 = Speed(e.DesignVs0Knots);
        double? vs1 = Speed(e.DesignVs1Knots);
        double? barber = Speed(e.BarberPoleKnots);
        // A barber-pole speed at or below Vs1 is dropped, because a limit not above the stall
        // speed is not meaningful to show.
        if (barber is { } bp && vs1 is { } v1 && bp <= v1) barber = null;
        double? vc = Speed(e.DesignVcKnots);
        // Ground track is withheld below 5 kt ground speed. Wind speed rejects negatives, and
        // outside air temperature passes only strictly between -100 and 70 °C.
        return new AppExtras(
            StallLandingMps: vs0,
            StallCleanMps: vs1,
            CruiseMps: vc,
            MaxSpeedMps: barber,
            AutopilotOn: e.AutopilotMaster > 0.5,
            HeadingBugDegrees: double.IsFinite(e.HeadingBugDegrees)
                ? Normalize360(e.HeadingBugDegrees) : null,
            SelectedAltitudeMeters: double.IsFinite(e.AltitudeBugFeet)
                ? e.AltitudeBugFeet * MetersPerFoot : null,
            WindFromTrueDegrees: double.IsFinite(e.WindDirectionDegrees)
                ? Normalize360(e.WindDirectionDegrees) : null,
            WindMps: double.IsFinite(e.WindKnots) && e.WindKnots >= 0
                ? e.WindKnots * MetersPerSecondPerKnot : null,
            OutsideAirTempCelsius: double.IsFinite(e.OutsideAirTempCelsius)
                && e.OutsideAirTempCelsius > -100 && e.OutsideAirTempCelsius < 70
                    ? e.OutsideAirTempCelsius : null,
            HeadingTrueDegrees: double.IsFinite(e.HeadingTrueDegrees)
                ? Normalize360(e.HeadingTrueDegrees) : null,
            GroundTrackDegrees: groundSpeedKnots >= 5 && double.IsFinite(e.GroundTrackMagneticDegrees)
                ? Normalize360(e.GroundTrackMagneticDegrees) : null);
    }

    // Full autopilot/FD summary. Unless ALT is active, ALTS is armed when altitude
    // arm is set, when FLC/VS is active with altitude lock set, or when the selected
    // altitude is more than 50 ft away and FLC is active or VS climbs/descends
    // toward it.
    public static AppAutopilot? ToApp(SimAutopilot a,
                                      double? selectedAltitudeFeet = null,
                                      double? altitudeFeet = null)
    {
        // Sim flags arrive as doubles: anything above 0.5 counts as on, and NaN counts as off.
        bool On(double v) => double.IsFinite(v) && v > 0.5;
        bool master = On(a.Master);
        bool fd = On(a.FlightDirector);
        if (!master && !fd) return null;  // not flying the autopilot: hide the readout

        bool approach = On(a.ApproachHold);
        bool backcourse = On(a.BackcourseHold);
        bool gpsMode = On(a.GpsDrivesNav1);
        // Source precedence is backcourse, then GPS, then localizer, with VOR as the fallback.
        string nav = backcourse ? "BC"
            : gpsMode ? "GPS"
            : On(a.Nav1HasLocalizer) ? "LOC" : "VOR";
        // Approach or backcourse hold also counts as nav hold, even without Nav1Lock.
        bool navHold = On(a.Nav1Lock) || approach || backcourse;
        string lat, mode;
        string? latArm = null;
        // Lateral priority: nav hold with heading lock, then nav alone, then heading, then wing
        // leveler, then roll.
        if (navHold && On(a.HeadingLock))
        {
            lat = "HDG"; latArm = nav;   // heading active, nav/course pre-selected
        }
        else if (navHold)
        {
            lat = nav;
        }
        else if (On(a.HeadingLock)) lat = "HDG";
        else if (On(a.WingLeveler)) lat = "LVL";
        else lat = "ROL";

        string approachName = gpsMode ? "GP" : "GS";   // glidepath vs localizer GS hardware
        // The vertical mode counts as captured when the glideslope is active, or when hold is set
        // while arm is clear.
        bool verticalCapturing = On(a.GlideslopeActive)
            || (On(a.GlideslopeHold) && !On(a.GlideslopeArm));
        string vertical;
        // This flag is used only for ALTS arming, not for choosing the vertical mode.
        bool verticalAlive = On(a.FlightLevelChange) || On(a.VerticalHold);
        // Vertical priority is glideslope/glidepath capture, then FLC, VS, ALT, and PIT last.
        if (verticalCapturing) vertical = approachName;
        else if (On(a.FlightLevelChange)) vertical = "FLC";
        else if (On(a.VerticalHold)) vertical = "VS";
        else if (On(a.AltitudeLock)) vertical = "ALT";
        else vertical = "PIT";

        var arms = new List<string>();
        // The error is the selected altitude minus the current one. It stays NaN if either is
        // missing, and then Abs(error) > 50 is false, so movingToward is false.
        double error = selectedAltitudeFeet is { } sel && altitudeFeet is { } alt
            && double.IsFinite(sel) && double.IsFinite(alt) ? sel - alt : double.NaN;
        // For example, with 5000 selected at 3000 ft the error is 2000. VS at +700 gives a
        // positive product, so the mode is climbing toward the target. VS at -500 is moving away,
        // and FLC always qualifies.
        bool movingToward = Math.Abs(error) > 50
            && (vertical == "FLC" || (vertical == "VS"
                && double.IsFinite(a.VerticalSpeedFpm)
                && a.VerticalSpeedFpm * error > 0));
        if (vertical != "ALT" && (On(a.AltitudeArm) || (verticalAlive && On(a.AltitudeLock)) || movingToward))
            arms.Add("ALTS");
        // The glideslope or glidepath shows as armed only until it is captured; after that it is
        // the active vertical mode.
        if (!verticalCapturing && (On(a.GlideslopeArm) || On(a.GlideslopeHold))) arms.Add(approachName);

        // The VS target is rounded to the nearest 50 fpm, so 740 becomes 750. Math.Round rounds
        // halves to even, so 725 becomes 700. The FLC airspeed is rounded to a whole knot and only
        // shown when positive.
        return new AppAutopilot(
            Ap: master,
            Fd: fd,
            Yd: On(a.YawDamper),
            Lateral: lat,
            LateralArmed: latArm,
            Vertical: vertical,
            VerticalArmed: arms.Count > 0 ? string.Join(" ", arms) : null,
            VerticalSpeedFpm: vertical == "VS" && double.IsFinite(a.VerticalSpeedFpm)
                ? Math.Round(a.VerticalSpeedFpm / 50) * 50 : null,
            AirspeedKnots: vertical == "FLC" && double.IsFinite(a.AirspeedHoldKnots)
                && a.AirspeedHoldKnots > 0 ? Math.Round(a.AirspeedHoldKnots) : null);
    }

    public static AppNav? ToApp(SimNav n, double headingMagnetic, double? headingTrue)
    {
        // GPS selected as the navigation source.
        if (n.GpsDrivesNav1 > 0.5)
        {
            if (!double.IsFinite(n.GpsDesiredTrackDegrees)) return null;
            // Variation is the signed magnetic-minus-true heading difference, added to the desired
            // track. With magnetic 95 and true 100, variation is -5, so a track of 100 becomes 95.
            // With no true heading, no shift is applied.
            double variation = headingTrue is { } ht ? NormalizeSigned(headingMagnetic - ht) : 0;
            double bug = Normalize360(n.GpsDesiredTrackDegrees + variation);
            if (n.GpsActiveFlightPlan < 0.5)
                // No active flight plan: the bug is shown but no needles
                return new AppNav("GPS", bug, null, null, null);
            double? cross = double.IsFinite(n.GpsCrossTrackNm) ? n.GpsCrossTrackNm : null;
            // The cross-track value is negated, divided by the 2 nm full scale and clamped: 0.5 nm
            // gives -0.25, and 3 nm gives -1. The CrossTrackNm field carries the unsigned cross-track in
            // nm.
            double? cdi = cross is { } ct ? Math.Clamp(-1.0 * ct / GpsFullScaleNm, -1.0, 1.0) : null;
            return new AppNav("GPS", bug, cdi, cross is { } a ? Math.Abs(a) : null, null);
        }

        if (!double.IsFinite(n.Nav1ObsDegrees)) return null;
        // A non-finite to/from value becomes 0, which fails the validity check below.
        int toFrom = double.IsFinite(n.Nav1ToFrom) ? (int)Math.Round(n.Nav1ToFrom) : 0;
        // Valid needs a signal and a to/from of 1 or 2. To is true for 1 and false for 2.
        // Both the needle and the flag are null when the reading is invalid.
        bool valid = n.Nav1HasSignal > 0.5 && toFrom is 1 or 2;
        return new AppNav(
            Source: "NAV1",
            CourseDegrees: Normalize360(n.Nav1ObsDegrees),
            Deviation: valid ? Math.Clamp(NavCdiSign * n.Nav1Cdi / 127.0, -1.0, 1.0) : null,
            CrossTrackNm: null,
            To: valid ? toFrom == 1 : null);
    }

    // Engine and airframe readouts. Non-finite or out-of-range values map to null;
    // engine parameters are only reported for the engine types they apply to.
    public static AppSystems ToApp(SimEngine? e, SimAirframe? a)
    {
        // Bounds are inclusive, and accepted values are rounded to two decimals.
        double? Ok(double v, double min, double max) => double.IsFinite(v) && v >= min && v <= max
            ? Math.Round(v, 2) : null;

        string? type = null;
        double? rpm = null, prop = null, n1 = null, torque = null, itt = null,
            egt = null, oilTemp = null, oilPressure = null, manifold = null,
            fuelFlow = null, fuelGal = null, fuelLb = null, throttle = null, rpmMax = null;
        if (e is not null)
        {
            int t = (int)Math.Round(e.EngineType);
            // Codes other than 0, 1, 3 and 5 all map to "none", which suppresses every
            // type-specific reading below.
            type = t switch { 0 => "piston", 1 => "jet", 3 => "turboshaft", 5 => "turboprop", _ => "none" };
            bool isPiston = type == "piston";
            bool isTurbine = type is "jet" or "turboprop" or "turboshaft";
            rpm = isPiston ? Ok(e.EngineRpm, 0, 10_000) : null;
            rpmMax = isPiston ? Ok(e.MaxRatedRpm, 500, 10_000) : null;
            prop = type is "piston" or "turboprop" ? Ok(e.PropRpm, 0, 10_000) : null;
            n1 = isTurbine ? Ok(e.N1Percent, 0, 130) : null;
            torque = type is "turboprop" or "turboshaft" ? Ok(e.TorquePercent, 0, 200) : null;
            itt = isTurbine ? Ok(e.IttCelsius, -60, 1500) : null;
            egt = isPiston || type == "jet" ? Ok(e.EgtCelsius, -60, 1500) : null;
            oilTemp = type != "none" ? Ok(e.OilTempCelsius, -60, 250) : null;
            oilPressure = type != "none" ? Ok(e.OilPressurePsi, 0, 300) : null;
            manifold = isPiston ? Ok(e.ManifoldInHg, 0, 60) : null;
            fuelFlow = type != "none" ? Ok(e.FuelFlowGph, 0, 5000) : null;
            // Fuel totals and throttle are reported for every engine type, including "none".
            fuelGal = Ok(e.FuelTotalGallons, 0, 100_000);
            fuelLb = Ok(e.FuelTotalPounds, 0, 1_000_000);
            throttle = Ok(e.ThrottlePercent, -100, 100);
        }
        double? flaps = null, flapsHandle = null, busVolts = null,
            alpha = null, alphaCrit = null;
        string? gearType = null;
        bool? gearRetractable = null, stallActive = null;
        if (a is not null)
        {
            flaps = Ok(a.FlapsDegrees, -10, 90);
            flapsHandle = Ok(a.FlapsHandlePercent, 0, 100);
            gearRetractable = a.GearRetractable > 0.5;
            // Retractable gear is classed by extension fraction: at least 0.99 is down, at most
            // 0.01 is up, and anything between is transit. Non-retractable gear is "fixed".
            gearType = a.GearRetractable > 0.5 ? (a.GearExtended >= 0.99 ? "down" :
                a.GearExtended <= 0.01 ? "up" : "transit") : "fixed";
            stallActive = a.StallWarning > 0.5;
            busVolts = Ok(a.BusVolts, 0, 400);
            alpha = Ok(a.AlphaDegrees, -90, 90);
            alphaCrit = Ok(a.StallAlphaDegrees, 1, 60);
        }
        // A null engine or airframe leaves all of its fields null in the result.
        return new AppSystems(type, rpm, prop, n1, torque, itt, egt, oilTemp,
            oilPressure, manifold, fuelFlow, fuelGal, fuelLb, throttle, flaps, flapsHandle,
            gearType, gearRetractable, stallActive, busVolts, alpha, alphaCrit, rpmMax);
    }

    public static double NormalizeSigned(double degrees)
    {
        double normalized = Normalize360(degrees);
        // The result lies in (-180, 180]: 270 becomes -90, and 180 stays 180.
        return normalized > 180 ? normalized - 360 : normalized;
    }

    public static double Normalize360(double degrees)
    {
        // The double % keeps the dividend's sign, so -30 % 360 is -30. Adding 360 gives 330, and
        // the second modulo keeps 330. The second modulo also folds 400 back to 40. NaN or
        // infinity yields NaN.
        return (degrees % 360 + 360) % 360;
    }

    // KOHLSMAN_SET value = hPa * 16.
    public static uint HpaToKohlsmanEventValue(double hpa) => (uint)Math.Round(hpa * 16.0);
}
