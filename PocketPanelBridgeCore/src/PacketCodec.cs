/*
 * Converts flight packets to and from UTF-8 JSON bytes through one shared options object, so both
 * directions use the same field rules. TryParse turns malformed or unsupported input into null
 * instead of passing errors on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PocketPanel.Bridge.Core;

/// <summary>
/// Paketit JSON-muodossa UDP-datagrammeina. Serialisoinnin on pysyttävä samassa
/// muodossa joka puolella.
/// </summary>
public static class PacketCodec
{
    // Null-kentät jätetään kirjoittamatta; tuntemattomat kentät sivuutetaan lukiessa.
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.Strict,
    };

    public static byte[] Serialize(FlightPacket packet)
    {
        return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(packet, Options));
    }

    /// <summary>Palauttaa <c>null</c>, jos tavut eivät ole tuettu paketti.</summary>
    public static FlightPacket? TryParse(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var packet = JsonSerializer.Deserialize<FlightPacket>(bytes, Options);
            // A literal JSON null, a different Type string or a Version above 1 is rejected; a
            // Version of 1 or lower passes.
            if (packet is null || packet.Type != Protocol.Type || packet.Version > Protocol.Version)
            {
                return null;
            }

            return packet;
        }
        catch (JsonException)
        {
            // Malformed JSON, or a value that does not fit its field type, surfaces as
            // JsonException and becomes null.
            return null;
        }
    }
}
