/*
 * The app's view of the extra simulator readings: speed limits in m/s, autopilot and bugs, wind,
 * temperature, true heading and ground track. A null member is a reading the app should not show.
 */
namespace PocketPanel.Bridge.Core;

public sealed record AppExtras(
    double? StallLandingMps,
    double? StallCleanMps,
    double? CruiseMps,
    double? MaxSpeedMps,
    bool AutopilotOn,
    double? HeadingBugDegrees,
    double? SelectedAltitudeMeters,
    double? WindFromTrueDegrees,
    double? WindMps,
    double? OutsideAirTempCelsius,
    double? HeadingTrueDegrees,
    double? GroundTrackDegrees);
