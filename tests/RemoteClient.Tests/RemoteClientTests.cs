/*
 * Runs the RemoteClient program in-process through its assembly entry point and plays the server
 * on loopback TcpListeners bound to port 0, so the OS picks free ports. Commands reach the client
 * either from a script passed with -f or, through StartTyped, from a Keyboard that replaces
 * console input. Each server Receive is taken as one whole command, which holds because the client
 * waits for a reply before sending the next one. The tests check which text goes out, that events
 * and late replies are not taken as answers, and that reconnecting closes the old socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RemoteClient;
using Xunit;

public class RemoteClientTests
{
    [Fact]
    public void ScriptCommandsAreSentOneByOneAndEventsDoNotEndTheWait()
    {
        var first = new TcpListener(IPAddress.Loopback, 0);
        var second = new TcpListener(IPAddress.Loopback, 0);
        first.Start();
        second.Start();
        int port = ((IPEndPoint)first.LocalEndpoint).Port;
        int port2 = ((IPEndPoint)second.LocalEndpoint).Port;
        string script = Path.GetTempFileName();
        // Comment and empty lines are skipped, and a command is sent once its text reaches eol, so
        // "run," and "eol" become one command and a line with two eols yields two. Address only
        // changes where connect goes next, and the client sends disconnect itself when the script
        // ends, as the expected list shows.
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
            received.Add(Encoding.UTF8.GetString(buffer, 0, server.Receive(buffer)));
            if (text.StartsWith("EVT,"))
            {
                server.Send(Encoding.UTF8.GetBytes(text));
                // A command that arrives within 0.5 s of the event would mean the client took the
                // event for the reply; the error text that follows is arm's real reply.
                sentDuringEvent |= server.Poll(500000, SelectMode.SelectRead);
                text = "ARM_LASER_ERROR: run into timeout of 1000ms";
            }
            server.Send(Encoding.UTF8.GetBytes(text));
        }

        Socket Accept(TcpListener listener)
        {
            // Polling for 10 s before AcceptSocket turns a client that never connects into a
            // failed assertion rather than a hang; ReceiveTimeout likewise makes a missing command
            // throw after 10 s.
            Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
            Socket socket = listener.AcceptSocket();
            socket.ReceiveTimeout = 10000;
            return socket;
        }

        server = Accept(first);
        // These answer arm, run, open, bogus and disconnect, in that order.
        foreach (string reply in new[] { "EVT,JobStartedEvent,Job1", "ACK", "ACK", "UNKNOWN_COMMAND_ERROR", "DISCONNECTED" })
            Reply(reply);
        server = Accept(second);
        Reply("ACK");
        Reply("DISCONNECTED");
        Assert.True(client.Wait(10000));
        first.Stop();
        second.Stop();

        Assert.False(sentDuringEvent);
        Assert.Equal(new[] { "arm,eol", "run,eol", @"open,C:\jobs\a\,b.sjf,eol", "bogus,eol", "disconnect,eol", "run,eol", "disconnect,eol" }, received);
    }

    // The user at the console: each ReadLine (the client's prompt) waits for the next line the test types.
    class Keyboard : TextReader
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public readonly SemaphoreSlim Asked = new SemaphoreSlim(0);
        /// <summary>
        /// Asked is released before the line is taken, so each count means the client has prompted
        /// and is now blocked waiting for input.
        /// </summary>
        public override string ReadLine() { Asked.Release(); return Lines.Take(); }
    }

    static string Receive(Socket socket)
    {
        var buffer = new byte[1024];
        return Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
    }

    static Socket Accept(TcpListener listener)
    {
        Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
        Socket socket = listener.AcceptSocket();
        socket.ReceiveTimeout = 10000;
        return socket;
    }

    static Keyboard StartTyped(TcpListener listener, out Task client)
    {
        var keyboard = new Keyboard();
        // Console.SetIn affects the whole process, so it is set before the client starts; without
        // -f the client reads its commands from the console.
        Console.SetIn(keyboard);
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        client = Task.Run(() => typeof(SynchronousSocketClient).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "127.0.0.1", port } }));
        return keyboard;
    }

    [Fact]
    public void AReplyAfterTheTimeoutDoesNotEndTheNextCommandsWait()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Keyboard keyboard = StartTyped(listener, out Task client);
        Socket server = Accept(listener);
        Assert.True(keyboard.Asked.Wait(10000));
        keyboard.Lines.Add("run,eol");
        Assert.Equal("run,eol", Receive(server));
        Assert.True(keyboard.Asked.Wait(40000)); // the client gave up waiting after 31 s
        server.Send(Encoding.UTF8.GetBytes("ACK"));
        // The pause lets the late ACK reach the client before arm is typed, so a client that kept
        // it would take it for arm's reply and prompt within the next second.
        Thread.Sleep(500);
        keyboard.Lines.Add("arm,eol");
        Assert.Equal("arm,eol", Receive(server));
        Assert.False(keyboard.Asked.Wait(1000)); // still waiting for the reply to arm
        server.Send(Encoding.UTF8.GetBytes("ACK"));
        Assert.True(keyboard.Asked.Wait(10000));
        keyboard.Lines.Add("exit");
        Assert.True(client.Wait(10000));
        listener.Stop();
    }

    [Fact]
    public void AReconnectAfterATimeoutClosesTheOldConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Keyboard keyboard = StartTyped(listener, out Task client);
        Socket old = Accept(listener);
        Assert.True(keyboard.Asked.Wait(10000));
        keyboard.Lines.Add("run,eol");
        Assert.Equal("run,eol", Receive(old));
        Assert.True(keyboard.Asked.Wait(40000)); // the client gave up waiting after 31 s
        keyboard.Lines.Add("connect,eol");
        Socket server = Accept(listener);
        // The remote interface serves one client at a time: the new connection is served once the old one ends.
        Assert.Equal(0, old.Receive(new byte[16]));
        Assert.True(keyboard.Asked.Wait(10000));
        keyboard.Lines.Add("arm,eol");
        Assert.Equal("arm,eol", Receive(server));
        server.Send(Encoding.UTF8.GetBytes("ACK"));
        Assert.True(keyboard.Asked.Wait(10000));
        keyboard.Lines.Add("exit");
        // Typing exit makes the client send disconnect first and wait for DISCONNECTED before the
        // program ends.
        Assert.Equal("disconnect,eol", Receive(server));
        server.Send(Encoding.UTF8.GetBytes("DISCONNECTED"));
        Assert.True(client.Wait(10000));
        listener.Stop();
    }
}
