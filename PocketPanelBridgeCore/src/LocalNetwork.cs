/*
 * Describes one local IPv4 network by its adapter address and mask, and tests whether another
 * address falls inside it by comparing masked octets.
 */
using System.Net;

namespace PocketPanel.Bridge.Core;

/// <summary>
/// Paikallinen IPv4-verkko: sovittimen osoite, aliverkon peite ja sovittimen nimi.
/// </summary>
public sealed record LocalNetwork(IPAddress Address, IPAddress Mask, string AdapterName)
{
    /// <summary>Pitääkö tämä verkko sisällään <paramref name="other"/>?</summary>
    public bool Contains(IPAddress other)
    {
        var a = Address.GetAddressBytes();
        var m = Mask.GetAddressBytes();
        var o = other.GetAddressBytes();
        // IPv6 and any other address that is not four bytes long is never inside; Address and Mask
        // are indexed as four bytes.
        if (o.Length != 4)
        {
            return false;
        }

        for (var i = 0; i < 4; i++)
        {
            if ((a[i] & m[i]) != (o[i] & m[i]))
            {
                return false;
            }
        }

        return true;
    }

    public IPAddress Broadcast => UdpBroadcaster.Broadcast(Address, Mask);
}
