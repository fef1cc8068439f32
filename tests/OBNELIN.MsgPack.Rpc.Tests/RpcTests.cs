/*
 * Tests a MessagePack RPC layer. First, the codec's bytes must match standard MessagePack, and a
 * DataContract type must survive a round trip. Then a server and a client are connected over
 * loopback through WithConnection. A call must return its result, server failures must come back
 * as RpcRemoteException, events raised during a call must arrive before its response, and the
 * client must work again after Stop and Start. TestService is registered by type, and its Raise
 * method reaches the client through the server it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.MsgPack.Rpc.Serialization;
using Xunit;

namespace OBNELIN.MsgPack.Rpc.Tests
{
    /// <summary>
    /// Dark has the value 7 at position 1, so the round trip shows whether the enum keeps its
    /// value.
    /// </summary>
    public enum Shade { Light = 1, Dark = 7 }

    [DataContract]
    public class Sample
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public byte[] Blob { get; set; }
        [DataMember] public Shade Shade { get; set; }
        [DataMember] public DateTime When { get; set; }
        [DataMember] public List<double> Values { get; set; }
        [DataMember] public Dictionary<string, int[]> Table { get; set; }
        [DataMember] public Sample Child { get; set; }
        /// <summary>
        /// This property has no DataMember, so it is not packed, and the test expects null after
        /// the round trip.
        /// </summary>
        public string NotSent { get; set; }
    }

    [MsgPackRpcServiceContract(ExtendedAccess = true)]
    public class TestService
    {
        private readonly RpcServer _server;

        public TestService(RpcServer server)
        {
            _server = server;
        }

        [MsgPackRpcMethod]
        public Sample Rename(Sample sample, string name)
        {
            sample.Name = name;
            return sample;
        }

        [MsgPackRpcMethod]
        public void Fail(string message) => throw new InvalidOperationException(message);

        [MsgPackRpcMethod]
        public void Refuse(string message) => throw new RpcRemoteException(message);

        [MsgPackRpcMethod]
        public void Raise(int eventId) => _server.RaiseClientEvent(new RpcEventArgs(eventId));
    }

    public class RpcTests
    {
        [Fact]
        public void Codec_RoundTripsProjectTypesAsRealMessagePack()
        {
            var ms = new MemoryStream();
            using (Packer packer = Packer.Create(ms, PackerCompatibilityOptions.None))
            {
                packer.PackArrayHeader(6).Pack(1).Pack(-1).Pack(300).Pack("a").Pack(true).PackNull();
            }
            // In MessagePack, 0x96 is an array of 6, and 0x01 and 0xff are the fixints 1 and -1.
            // 0xcd 0x01 0x2c is 300 as uint16, 0xa1 0x61 is the one-character string "a", 0xc3 is
            // true and 0xc0 is nil.
            Assert.Equal(new byte[] { 0x96, 0x01, 0xff, 0xcd, 0x01, 0x2c, 0xa1, 0x61, 0xc3, 0xc0 }, ms.ToArray());

            var sample = new Sample
            {
                Name = "n",
                Blob = new byte[] { 0, 255 },
                Shade = Shade.Dark,
                When = new DateTime(2024, 2, 29, 12, 0, 0, DateTimeKind.Utc),
                Values = new List<double> { 0.5, -2 },
                Table = new Dictionary<string, int[]> { { "k", new[] { 1, 70000 } } },
                Child = new Sample { Name = "c" },
                NotSent = "x",
            };
            var context = new SerializationContext();
            ms = new MemoryStream();
            context.GetSerializer<Sample>().PackTo(Packer.Create(ms), sample);
            // Unpacks from a new stream over the packed bytes.
            Sample back = context.GetSerializer<Sample>().Unpack(new MemoryStream(ms.ToArray()));

            // The DateTime must come back with the same instant and with Kind Utc.
            Assert.Equal(("n", Shade.Dark, sample.When, DateTimeKind.Utc), (back.Name, back.Shade, back.When, back.When.Kind));
            Assert.Equal(sample.Blob, back.Blob);
            Assert.Equal(sample.Values, back.Values);
            Assert.Equal(new[] { 1, 70000 }, back.Table["k"]);
            Assert.Equal("c", back.Child.Name);
            // The child's unset list stays null, not empty.
            Assert.Null(back.Child.Values);
            Assert.Null(back.NotSent);
        }

        [Fact]
        public void Server_AnswersCall_ReturnsRemoteErrors_AndSendsEvents()
        {
            var events = new List<RpcClientEvent>();
            WithConnection(events, client =>
            {
                Sample renamed = client.Call<Sample>("Rename", new Sample { Name = "a", Shade = Shade.Light }, "b");
                Assert.Equal(("b", Shade.Light), (renamed.Name, renamed.Shade));
                // A null argument reaches the service as null, so the returned name is null.
                Assert.Null(client.Call<Sample>("Rename", new Sample { Name = "a" }, null).Name);

                var error = Assert.Throws<RpcRemoteException>(() => client.Call("Fail", "boom"));
                Assert.Equal("boom", Assert.IsType<InvalidOperationException>(error.InnerException).Message);
                // The server's stack trace of the failure is sent with it.
                Assert.Contains(nameof(TestService.Fail), error.StackTrace);
                // A remote exception thrown as is, without an inner exception.
                Assert.Equal("no", Assert.Throws<RpcRemoteException>(() => client.Call("Refuse", "no")).Message);
                // An unknown method name comes back as a remote error wrapping
                // MissingMethodException.
                error = Assert.Throws<RpcRemoteException>(() => client.Call("NoSuchMethod"));
                Assert.IsType<MissingMethodException>(error.InnerException);

                // Events raised during a call are sent before its response, call after call.
                for (int i = 0; i < 20; i++)
                {
                    client.Call("Raise", i);
                    // The notification callback runs on another thread, so the list is read under
                    // the same lock it is written with. The last event equals i only if the event
                    // came before the call's response.
                    lock (events) Assert.Equal(i, events.Last().EventID);
                }
                Assert.Null(events[0].Error);

                Assert.True(client.Connected);

                // A client stopped and started again keeps its new connection.
                for (int i = 0; i < 20; i++)
                {
                    // Each of the 20 restarts must leave the client able to make a call straight
                    // away.
                    client.Stop();
                    client.Start();
                    Assert.Equal("c", client.Call<Sample>("Rename", new Sample(), "c").Name);
                }
            });
        }

        private static void WithConnection(List<RpcClientEvent> events, Action<RpcClient> test)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Takes a free port from the OS and releases it for the server.
            var endPoint = new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();

            var server = new RpcServer(new RpcServerConfiguration { EndPoint = endPoint });
            var client = new RpcClient(new RpcClientConfiguration { EndPoint = endPoint, NotificationEvent = e => { lock (events) events.Add(e); } });
            try
            {
                server.AddRpcService(typeof(TestService), SerializationContext.Default);
                server.Start();
                // The server starts listening on its own thread.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        client.Start();
                        break;
                    }
                    catch (SocketException) when (attempt < 50)
                    {
                        Thread.Sleep(20);
                    }
                }
                test(client);
            }
            finally
            {
                // Both are disposed, client first, even if the test throws.
                client.Dispose();
                server.Dispose();
            }
        }
    }
}
