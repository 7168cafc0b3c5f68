/*
 * Two positional records hold one snapshot of aircraft state and one of navigation readings, with
 * no behavior beyond record value equality.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Speeds and altitude are metric while QNH is in hPa; the last three parameters are optional, and
/// a null height stays distinct from zero.
/// </summary>
public sealed record AppFlightData(
    string AircraftTitle,
    bool Paused,
    double IndicatedAirspeedMps,
    double GroundSpeedMps,
    double IndicatedAltitudeMeters,
    double QnhHpa,
    double PitchDegrees,
    double RollDegrees,
    double HeadingDegrees,
    double MagneticHeadingDegrees,
    double VerticalSpeedMps,
    double TurnRateDegreesPerSecond,
    double BallDegrees,
    double LoadFactor,
    double LatitudeDegrees = 0,
    double LongitudeDegrees = 0,
    double? HeightAboveGroundMeters = null);

/// <summary>
/// Flag-like members such as Nav1HasSignal are typed double, so consumers must test them
/// numerically, not as bool.
/// </summary>
public sealed record SimNav(
    double GpsDrivesNav1,
    double GpsActiveFlightPlan,
    double GpsDesiredTrackDegrees,
    double GpsCrossTrackNm,
    double Nav1ObsDegrees,
    double Nav1Cdi,
    double Nav1HasSignal,
    double Nav1ToFrom);
