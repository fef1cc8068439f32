/*
 * Drives a RemoteServer over loopback TCP. Its callbacks feed blocking collections, so the test
 * thread can wait on them with timeouts. Text sent before an EOL item, in any case, builds up
 * across reads and is handed on only when the EOL arrives. Any text after it starts the next
 * message. After a client disconnects, the server waits for another client. StartStopListening
 * toggles the server: it returns false when it starts listening and true when it stops.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OBNELIN.Marker.RemoteInterfacePlugin;
using Xunit;

public class RemoteServerTests
{
    [Fact]
    public void MessagesAreHandedOnAtEolAndTheServerWaitsForTheNextClient()
    {
        // Binds to port 0 so the OS picks a free port, then stops, so that the server can bind to
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var messages = new BlockingCollection<string>();
        var notes = new BlockingCollection<string>();
        Socket connected = null;
        var server = new RemoteServer
        {
            RaiseNotificationDelegate = n => notes.Add(n.Item1),
            HandleMessageDelegate = messages.Add,
            ConnectedDelegated = s => connected = s,
            StopDelegate = _ => { }
        };

        // The first call starts listening and returns false; the same call at the end stops the
        // server.
        Assert.False(server.StartStopListening(IPAddress.Loopback, port));
        WaitFor(notes, "Waiting for a connection");
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            Send(stream, "open,C:\\jobs\\a.sjf,");
            // The pause gives the server time to read the first chunk. Nothing has been delivered
            // yet, because no EOL has come.
            Thread.Sleep(200);
            Assert.Equal(0, messages.Count);
            Send(stream, "EOL");
            Assert.True(messages.TryTake(out string first, 5000));
            // The delivered message joins both chunks and keeps the EOL.
            Assert.Equal("open,C:\\jobs\\a.sjf,EOL", first);
            // A lowercase eol ends a message just as well.
            Send(stream, "run,eol");
            Assert.True(messages.TryTake(out string second, 5000));
            Assert.Equal("run,eol", second);
            Assert.NotNull(connected);
        }
        // Waiting for the close notice makes sure the server is waiting again before the second
        // client connects.
        WaitFor(notes, "Client connection closed");

        using (var again = new TcpClient())
        {
            again.Connect(IPAddress.Loopback, port);
            Send(again.GetStream(), "abort,eol");
            Assert.True(messages.TryTake(out string third, 5000));
            Assert.Equal("abort,eol", third);
        }

        Assert.True(server.StartStopListening(IPAddress.Loopback, port));
        Assert.False(server.IsListening);
    }

    [Fact]
    public void EachMessageEndsAtItsOwnEolItem()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var messages = new BlockingCollection<string>();
        var notes = new BlockingCollection<string>();
        var server = new RemoteServer
        {
            RaiseNotificationDelegate = n => notes.Add(n.Item1),
            HandleMessageDelegate = messages.Add,
            ConnectedDelegated = _ => { },
            StopDelegate = _ => { }
        };

        Assert.False(server.StartStopListening(IPAddress.Loopback, port));
        WaitFor(notes, "Waiting for a connection");
        using (var client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            // One write carries a whole message and the start of the next one. The first message
            // ends at its own eol. The leftover, including the \r\n, begins the second message.
            Send(stream, "run,eol\r\nopen,C:\\geology\\a.sjf,");
            Assert.True(messages.TryTake(out string first, 5000));
            Assert.Equal("run,eol", first);
            Send(stream, "eol");
            Assert.True(messages.TryTake(out string second, 5000));
            Assert.Equal("\r\nopen,C:\\geology\\a.sjf,eol", second);
        }

        Assert.True(server.StartStopListening(IPAddress.Loopback, port));
    }

    private static void Send(NetworkStream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// Takes notices until one starts with the given prefix, and drops any others. Each take waits
    /// up to 5 seconds, and a take that gets nothing throws a TimeoutException.
    /// </summary>
    private static void WaitFor(BlockingCollection<string> notes, string start)
    {
        while (notes.TryTake(out string note, 5000))
        {
            if (note.StartsWith(start, StringComparison.Ordinal))
                return;
        }
        throw new TimeoutException(start);
    }
}
