/*
 * Two positional records hold one moment of simulator readings as doubles, with value equality and
 * init-only properties.
 */
namespace PocketPanel.Bridge.Core;
/// <summary>
/// MaxRatedRpm alone is optional and defaults to NaN; record equality uses double.Equals, so two
/// NaN values still compare equal.
/// </summary>
public sealed record SimEngine(double EngineType, double EngineRpm, double PropRpm, double N1Percent, double TorquePercent, double IttCelsius, double EgtCelsius, double OilTempCelsius, double OilPressurePsi, double ManifoldInHg, double FuelFlowGph, double FuelTotalGallons, double FuelTotalPounds, double ThrottlePercent, double MaxRatedRpm = double.NaN);
/// <summary>
/// Flag-like fields such as GearExtended and StallWarning are doubles, not bools.
/// </summary>
public sealed record SimAirframe(double FlapsDegrees, double FlapsHandlePercent, double GearHandleDown, double GearExtended, double GearRetractable, double StallWarning, double BusVolts, double AlphaDegrees, double StallAlphaDegrees);
