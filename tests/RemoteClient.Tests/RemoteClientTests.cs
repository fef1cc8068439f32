using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RemoteClient;
using Xunit;

public class RemoteClientTests
{
    [Fact]
    public void ScriptCommandsAreSentOneByOneAndEventsDoNotEndTheWait()
    {
        // Port 0 lets the OS pick free ports; the script's address command points the client at
        // the second listener.
        var first = new TcpListener(IPAddress.Loopback, 0);
        var second = new TcpListener(IPAddress.Loopback, 0);
        first.Start();
        second.Start();
        int port = ((IPEndPoint)first.LocalEndpoint).Port;
        int port2 = ((IPEndPoint)second.LocalEndpoint).Port;
        string script = Path.GetTempFileName();
        // A command ends only at an "eol" field, so "run," and "eol" on separate lines join into
        // one command and the open line splits into two. Comment and blank lines are skipped.
        File.WriteAllLines(script, new[] { "# comment", "", "arm,eol", "run,", "eol", @"open,C:\jobs\a\,b.sjf,eol,bogus,eol",
            "disconnect,eol", $"address,127.0.0.1,{port2},eol", "connect,eol", "run,eol" });

        // the program's own start: address and port from the command line, commands from the script
        var client = Task.Run(() => typeof(SynchronousSocketClient).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "127.0.0.1", port.ToString(), "-f", script } }));
        var received = new List<string>();
        bool sentDuringEvent = false;
        Socket server = null;
        void Reply(string text)
        {
            var buffer = new byte[1024];
            // Each Receive is taken as one whole command.
            received.Add(Encoding.UTF8.GetString(buffer, 0, server.Receive(buffer)));
            if (text.StartsWith("EVT,"))
            {
                server.Send(Encoding.UTF8.GetBytes(text));
                // After the event the client must stay silent for 0.5 s, because an event is not
                // the command's reply.
                sentDuringEvent |= server.Poll(500000, SelectMode.SelectRead);
                // The actual reply is an error, and the script must still go on to the next
                // command.
                text = "ARM_LASER_ERROR: run into timeout of 1000ms";
            }
            server.Send(Encoding.UTF8.GetBytes(text));
        }

        Socket Accept(TcpListener listener)
        {
            // Waits up to 10 s for the client to connect instead of blocking in AcceptSocket.
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
            Socket socket = listener.AcceptSocket();
            // A command that never arrives fails the test after 10 s instead of hanging it.
            socket.ReceiveTimeout = 10000;
            return socket;
        }

        server = Accept(first);
        foreach (string reply in new[] { "EVT,JobStartedEvent,Job1", "ACK", "ACK", "UNKNOWN_COMMAND_ERROR", "DISCONNECTED" })
            Reply(reply);
        // The address and connect lines switch to the second listener without sending anything.
        server = Accept(second);
        Reply("ACK");
        // After the last script command the client sends disconnect on its own.
        Reply("DISCONNECTED");
        Assert.True(client.Wait(10000));
        first.Stop();
        second.Stop();

        Assert.False(sentDuringEvent);
        Assert.Equal(new[] { "arm,eol", "run,eol", @"open,C:\jobs\a\,b.sjf,eol", "bogus,eol", "disconnect,eol", "run,eol", "disconnect,eol" }, received);
    }
}
