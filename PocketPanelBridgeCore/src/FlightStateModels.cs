/*
 * Two immutable records carry autopilot state, one all doubles and one with flags, mode strings
 * and nullable speeds; no conversion between them happens here.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Switch and lock states are doubles here too, so any mapping to on/off must choose how to read
/// each number.
/// </summary>
public sealed record SimAutopilot(
    double Master,
    double FlightDirector,
    double YawDamper,
    double HeadingLock,
    double Nav1Lock,
    double ApproachHold,
    double BackcourseHold,
    double WingLeveler,
    double AltitudeLock,
    double AltitudeArm,
    double VerticalHold,
    double FlightLevelChange,
    double GlideslopeHold,
    double GlideslopeArm,
    double GlideslopeActive,
    double GpsDrivesNav1,
    double Nav1HasLocalizer,
    double VerticalSpeedFpm,
    double AirspeedHoldKnots);

/// <summary>
/// Both speed targets are nullable, so either can be sent as null rather than a number.
/// </summary>
public sealed record AppAutopilot(
    bool Ap,
    bool Fd,
    bool Yd,
    string Lateral,
    string LateralArmed,
    string Vertical,
    string VerticalArmed,
    double? VerticalSpeedFpm,
    double? AirspeedKnots);
