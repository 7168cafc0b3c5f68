/*
 * Loopback socket tests for the command listener and the broadcaster, plus the broadcast-address
 * math. The listener tests use fixed neighbouring ports, while the send test lets the OS pick the
 * phone's port. Arrival is awaited by polling or a receive timeout rather than by a single fixed
 * delay.
 */
using System.Net;
using System.Net.Sockets;
using PocketPanel.Bridge.Core;

namespace PocketPanel.Bridge.Core.Tests;

public class UdpTests
{
    private const int CommandPort = 47532;

    /// <summary>
    /// Polls up to 100 times at 20 ms intervals, about two seconds in all, and returns null if
    /// nothing arrived.
    /// </summary>
    private static T? Wait<T>(Func<(bool, T)> poll) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            var (ok, value) = poll();
            if (ok) return value;
            Thread.Sleep(20);
        }
        return null;
    }

    [Fact]
    public void ListenerHandsOnParsedCommandsAndDropsGarbage()
    {
        using var listener = new UdpCommandListener(CommandPort);
        using var phone = new UdpClient();
        // A three-byte datagram is sent first, and only the hello should come out of the listener.
        phone.Send([1, 2, 3], 3, new IPEndPoint(IPAddress.Loopback, CommandPort));
        var hello = CommandPacket.Hello(7, DateTimeOffset.UtcNow, "Pixel");
        phone.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, CommandPort));

        var taken = Wait(() => listener.TryTake(out var c, out var s) ? (true, Tuple.Create(c, s)) : (false, null!));
        Assert.NotNull(taken);
        Assert.Equal("hello", taken.Item1.Command);
        Assert.Equal("Pixel", taken.Item1.DisplayName);
        Assert.Equal(IPAddress.Loopback, taken.Item2.Address);
        // Gives any other datagram time to arrive, so an empty queue shows the garbage was dropped
        // rather than late.
        Thread.Sleep(100);
        Assert.False(listener.TryTake(out _, out _));
    }

    [Fact]
    public void SecondListenerOnTheSamePortThrows()
    {
        using var first = new UdpCommandListener(CommandPort + 1);
        // Binding a second listener to a port that is already held fails with a socket error.
        Assert.ThrowsAny<SocketException>(() => new UdpCommandListener(CommandPort + 1));
    }

    [Fact]
    public void SendReachesAPhoneOnLoopback()
    {
        // Port 0 lets the OS choose a free port, which the next line reads back.
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)phone.Client.LocalEndPoint!).Port;
        using var broadcaster = new UdpBroadcaster(port);
        // Keeps Receive from blocking forever if nothing arrives.
        phone.Client.ReceiveTimeout = 2000;

        broadcaster.Send([42], [IPAddress.Loopback], discovery: false);

        IPEndPoint? from = null;
        Assert.Equal([42], phone.Receive(ref from));
        Assert.Equal(1, broadcaster.PacketsSent);
        Assert.Null(broadcaster.LastError);
    }

    [Fact]
    public void BroadcastSetsTheHostBits()
    {
        Assert.Equal(IPAddress.Parse("192.168.1.255"), UdpBroadcaster.Broadcast(IPAddress.Parse("192.168.1.20"), IPAddress.Parse("255.255.255.0")));
        var network = new LocalNetwork(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0"), "eth0");
        Assert.Equal(IPAddress.Parse("10.1.255.255"), network.Broadcast);
        Assert.True(network.Contains(IPAddress.Parse("10.1.200.9")));
        Assert.False(network.Contains(IPAddress.Parse("10.2.0.1")));
    }
}
