namespace PocketPanel.Bridge.Core;

/// <summary>
/// One telemetry reading from the simulator.
/// </summary>
public sealed record SimSnapshot(
    string AircraftTitle,
    bool Paused,
    double IndicatedAirspeedKnots,
    double GroundSpeedKnots,
    double IndicatedAltitudeFeet,
    double KohlsmanInHg,
    double AttitudePitchDegrees,
    double AttitudeBankDegrees,
    double HeadingIndicatorDegrees,
    double HeadingMagneticDegrees,
    double VerticalSpeedFeetPerMinute,
    double TurnRateDegreesPerSecond,
    double TurnBallPosition,
    double GForce,
    double LatitudeDegrees = 0.0,
    double LongitudeDegrees = 0.0,
    // Height above terrain (feet); NaN when no reading was supplied.
    double AltitudeAboveGroundFeet = double.NaN);
