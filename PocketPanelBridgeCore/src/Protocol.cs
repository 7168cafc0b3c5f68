/*
 * Constants the bridge and panel must agree on: the two UDP-style ports, the packet type tags,
 * command names and the pressure-setting range. Changing any value on one side alone breaks
 * communication.
 */
namespace PocketPanel.Bridge.Core;

/// <summary>
/// Wire protocol constants shared by the Bridge and the Pocket Panel app.
/// </summary>
public static class Protocol
{
    /// <summary>Telemetry port.</summary>
    public const int Port = 47431;

    /// <summary>Panel -> Bridge command port.</summary>
    public const int CommandPort = 47432;

    /// <summary>Protocol version.</summary>
    public const int Version = 1;

    /// <summary>
    /// Type tag for telemetry packets; command packets use Commands.Type instead.
    /// </summary>
    public const string Type = "pocketpanel.flight";
}

/// <summary>Panel commands.</summary>
public static class Commands
{
    public const string Type = "pocketpanel.command";
    public const string SetQnh = "setQnh";
    public const string ToggleCdi = "toggleCdi";
    public const string FlyTo = "flyTo";
    public const string FlyToStop = "flyToStop";
    /// <summary>Panel connection check.</summary>
    public const string Hello = "hello";

    /// <summary>
    /// Pressure settings in hectopascals, inclusive bounds 900 to 1100.
    /// </summary>
    public const double MinQnhHpa = 900;
    public const double MaxQnhHpa = 1100;

    public const int MaxNameLength = 40;
}
