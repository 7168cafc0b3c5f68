/*
 * Owns the command port. The constructor binds it at once, so a second bridge fails there with a
 * SocketException. A background thread receives datagrams and queues those that
 * CommandPacket.TryParse accepts; the engine loop takes them one by one without blocking.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PocketPanel.Bridge.Core;

public sealed class UdpCommandListener : IDisposable
{
    private readonly UdpClient _client;
    private readonly ConcurrentQueue<(CommandPacket command, IPEndPoint sender)> _received = new();
    private volatile bool _disposed;

    public UdpCommandListener(int port)
    {
        // Exclusive, so a second bridge cannot share the port (Mono would otherwise allow it).
        _client = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
        _client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        new Thread(Receive) { IsBackground = true, Name = "PocketPanel commands" }.Start();
    }

    public bool TryTake(out CommandPacket command, out IPEndPoint sender)
    {
        var taken = _received.TryDequeue(out var item);
        (command, sender) = item;
        return taken;
    }

    private void Receive()
    {
        while (!_disposed)
        {
            try
            {
                IPEndPoint? from = null;
                var datagram = _client.Receive(ref from);
                // Anything that is not a valid command is dropped here.
                if (CommandPacket.TryParse(datagram) is { } command) _received.Enqueue((command, from));
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _client.Close();
    }
}
