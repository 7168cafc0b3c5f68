/*
 * Sends each telemetry datagram to the active phones on the telemetry port and, for discovery, to
 * the broadcast address of every local IPv4 network. A failed send is kept in LastError and never
 * thrown, so the engine loop goes on. LocalNetworks is the one place that lists this PC's networks.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PocketPanel.Bridge.Core;

public sealed class UdpBroadcaster : IDisposable
{
    private readonly UdpClient _client = new() { EnableBroadcast = true };
    private readonly int _port;

    public UdpBroadcaster(int port) => _port = port;

    public long PacketsSent { get; private set; }

    /// <summary>Where the last packet went.</summary>
    public IReadOnlyList<IPEndPoint> Targets { get; private set; } = [];

    public string? LastError { get; private set; }

    public void Send(byte[] datagram, IReadOnlyList<IPAddress> phones, bool discovery)
    {
        var addresses = discovery ? phones.Concat(LocalNetworks().Select(n => n.Broadcast)) : phones;
        var targets = addresses.Distinct().Select(a => new IPEndPoint(a, _port)).ToList();
        string? error = null;
        foreach (var target in targets)
        {
            try { _client.Send(datagram, datagram.Length, target); }
            catch (SocketException e) { error = $"{target}: {e.Message}"; }
        }
        Targets = targets;
        LastError = error;
        PacketsSent++;
    }

    /// <summary>The IPv4 networks of the adapters that are up, loopback left out.</summary>
    public static IReadOnlyList<LocalNetwork> LocalNetworks()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask != null)
                    .Select(u => new LocalNetwork(u.Address, u.IPv4Mask, n.Name)))
                .ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    /// <summary>The network's broadcast address: the address with every host bit set.</summary>
    public static IPAddress Broadcast(IPAddress address, IPAddress mask)
    {
        var bytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++) bytes[i] |= (byte)~maskBytes[i];
        return new IPAddress(bytes);
    }

    public void Dispose() => _client.Close();
}
