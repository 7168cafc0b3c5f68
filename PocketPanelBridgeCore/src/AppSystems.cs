/*
 * Two immutable positional records with value equality; nullable members let a reading be absent
 * instead of zero.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Only MaxRpm has a default, so callers may omit it; every other argument must be given, even if
/// null.
/// </summary>
public sealed record AppSystems(
    string EngineType,
    double? Rpm,
    double? PropRpm,
    double? N1,
    double? Torque,
    double? Itt,
    double? Egt,
    double? OilTemp,
    double? OilPressure,
    double? Manifold,
    double? FuelFlowGph,
    double? FuelGallons,
    double? FuelPounds,
    double? Throttle,
    double? FlapsDegrees,
    double? FlapsPercent,
    string Gear,
    bool? GearRetractable,
    bool? StallWarning,
    double? Volts,
    double? Alpha,
    double? StallAlpha,
    double? MaxRpm = null
);

/// <summary>
/// CourseDegrees is the one required numeric reading; the other values are nullable and may be
/// absent.
/// </summary>
public sealed record AppNav(
    string Source,
    double CourseDegrees,
    double? Deviation,
    double? CrossTrackNm,
    bool? To
);
