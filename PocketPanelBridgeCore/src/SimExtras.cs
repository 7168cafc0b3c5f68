namespace PocketPanel.Bridge.Core;

/// <summary>
/// Extra variables served alongside the core telemetry reading.
/// </summary>
public sealed record SimExtras(
    double DesignVs0Knots,
    double DesignVs1Knots,
    double DesignVcKnots,
    double BarberPoleKnots,
    double AutopilotMaster,
    double HeadingBugDegrees,
    double AltitudeBugFeet,
    double WindDirectionDegrees,
    double WindKnots,
    double OutsideAirTempCelsius,
    double HeadingTrueDegrees,
    double GroundTrackMagneticDegrees,
    double AutopilotAvailable = 1.0);
