/*
 * Builds and checks version-1 command packets as UTF-8 JSON. The static builders fill a
 * CommandPacket with version 1, the fixed type string, a sequence number and a Unix-millisecond
 * timestamp, then serialize it with the shared Options. TryParse reads such bytes back and returns
 * null for malformed JSON, a wrong type or version, an unknown command or out-of-range values.
 * CleanIdent, DisplayName and TargetAltitudeFeet then sanitize the ident, name and altitude
 * fields, which TryParse leaves unchecked.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PocketPanel.Bridge.Core;

/// <summary>Wrapper protocol version 1: {"v":1,"type":"pocketpanel.command","cmd":"setQnh","qnh":1013.25,"seq":42,"t":...}</summary>
public sealed record CommandPacket(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("cmd")] string Command,
    [property: JsonPropertyName("seq")] long Sequence,
    [property: JsonPropertyName("t")] long TimestampUnixMs,
    [property: JsonPropertyName("qnh")] double? QnhHpa,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("lat")] double? Latitude = null,
    [property: JsonPropertyName("lon")] double? Longitude = null,
    [property: JsonPropertyName("ident")] string? Ident = null,
    [property: JsonPropertyName("engage")] bool? Engage = null,
    [property: JsonPropertyName("altM")] double? AltitudeMeters = null)
{
    /// <summary>
    /// Strict number handling makes the reader throw a JsonException for numbers sent as JSON
    /// strings, such as "qnh":"1013", and TryParse turns that into null; null optional fields are
    /// still written out as JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.Strict
    };

    /// <summary>
    /// Keeps only letters and digits, takes the first eight and upper-cases them, so "k-sfo 28"
    /// becomes "KSFO28"; a null ident, or one with nothing left after filtering, yields "WPT".
    /// </summary>
    public string CleanIdent => new string(
        (Ident ?? "")
        .Where(char.IsLetterOrDigit)
        .Take(8)
        .ToArray())
        is { Length: > 0 } value
        ? value.ToUpperInvariant()
        : "WPT";

    /// <summary>
    /// Drops control characters before trimming, then caps the result at 40 characters; a null or
    /// blank name falls back to "Phone".
    /// </summary>
    public string DisplayName => new string((Name ?? "").Where(ch => !char.IsControl(ch)).ToArray())
        .Trim() is { Length: > 0 } value
        ? value[..Math.Min(value.Length, Commands.MaxNameLength)]
        : "Phone";

    public static CommandPacket? TryParse(ReadOnlySpan<byte> bytes)
    {
        CommandPacket? packet;
        try
        {
            packet = JsonSerializer.Deserialize<CommandPacket>(bytes, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        // Only the exact type string and version 1 pass, and both comparisons are case-sensitive.
        if (packet == null || packet.Type != Commands.Type || packet.Version != Protocol.Version) return null;
        // Each command is checked only for the fields it needs: setQnh needs a finite pressure
        // from 900 to 1100 hPa, and flyTo needs finite coordinates within ±90 and ±180. Any
        // command not listed yields null.
        return packet.Command switch
        {
            Commands.SetQnh when packet.QnhHpa is { } qnh && double.IsFinite(qnh) && qnh is >= Commands.MinQnhHpa and <= Commands.MaxQnhHpa => packet,
            Commands.Hello => packet,
            Commands.FlyTo when packet.Latitude is { } lat && packet.Longitude is { } lon
                         && double.IsFinite(lat) && double.IsFinite(lon)
                         && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180 => packet,
            Commands.FlyToStop or Commands.ToggleCdi => packet,
            _ => null
        };
    }

    /// <summary>
    /// Carries only the command name, which suits commands with no fields such as flyToStop and
    /// toggleCdi; the name itself is not checked here.
    /// </summary>
    public static byte[] Simple(string command, long sequence, DateTimeOffset now) => JsonSerializer.SerializeToUtf8Bytes(
        new CommandPacket(Protocol.Version, Commands.Type, command, sequence, now.ToUnixTimeMilliseconds(), null),
        Options);

    /// <summary>
    /// Ident and altitude are sent as given; CleanIdent and TargetAltitudeFeet clean them on a
    /// parsed packet.
    /// </summary>
    public static byte[] FlyTo(long sequence, DateTimeOffset now, double lat, double lon, string ident,
                               bool engage = true, double? altitudeMeters = null)
        => JsonSerializer.SerializeToUtf8Bytes(
            new CommandPacket(Protocol.Version, Commands.Type, Commands.FlyTo, sequence, now.ToUnixTimeMilliseconds(), null,
                              Latitude: lat, Longitude: lon, Ident: ident, Engage: engage,
                              AltitudeMeters: altitudeMeters),
            Options);

    /// <summary>
    /// Accepts 0 to 18300 m and converts at 0.3048 m per foot, so 3048 m gives 10000 ft; a missing,
    /// non-finite or out-of-range value gives null.
    /// </summary>
    public double? TargetAltitudeFeet =>
        AltitudeMeters is { } m && double.IsFinite(m) && m is >= 0 and <= 18300
            ? m / Conversions.MetersPerFoot
            : null;

    public static byte[] Hello(long sequence, DateTimeOffset now, string name)
        => JsonSerializer.SerializeToUtf8Bytes(
            new CommandPacket(Protocol.Version, Commands.Type, Commands.Hello, sequence,
                              now.ToUnixTimeMilliseconds(), null, name),
            Options);

    /// <summary>
    /// No range check is done here, so a pressure outside 900 to 1100 hPa would be rejected by
    /// TryParse.
    /// </summary>
    public static byte[] SetQnh(long sequence, DateTimeOffset now, double qnhHpa) => JsonSerializer.SerializeToUtf8Bytes(
        new CommandPacket(Protocol.Version, Commands.Type, Commands.SetQnh, sequence, now.ToUnixTimeMilliseconds(), qnhHpa),
        Options);
}
