/*
 * Exercises UdpMediaClientSocket over real loopback UDP, either through the RelayServer or against
 * bare UdpClient sockets that play the server's part. ConnectedPair starts a server on a free port
 * and connects a sender and a receiver. The receiver's media and control packets are collected in
 * blocking collections, so each test can wait for arrivals with a timeout. The tests cover routed
 * delivery and its end, a failing first Connect, the ping exchange, dropped datagrams from other
 * endpoints, faulting on unanswered pings, and reconnecting. Sends that may meet a busy queue go
 * through Accepted, while sends that must be refused are asserted directly.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SimpleUdpMediaClient.Packets;
using Xunit;

namespace SimpleUdpMediaClient.Tests
{
    public class UdpMediaClientSocketTests
    {
        /// <summary>
        /// Upper bound for every wait on an expected arrival; absences are checked with shorter
        /// one-second waits.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static byte[] Payload(int length, byte seed)
        {
            // The seed shifts every byte, so payloads of equal length made from different seeds
            // differ.
            return Enumerable.Range(0, length).Select(i => (byte)(i + seed)).ToArray();
        }

        private static int FreePort()
        {
            // Binds port 0 so the system picks a free loopback port, reads that port and releases
            // it on dispose, so the client can bind it.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// BlockingQueue.Offer never waits, so a send that meets another thread inside the queue is refused: try again, a few times.
        /// </summary>
        private static bool Accepted(Func<bool> send)
        {
            // Twenty tries 50 ms apart give a refused send about a second to get through.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (send()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        private static MediaPacket NextMedia(BlockingCollection<MediaPacket> received)
        {
            MediaPacket m;
            Assert.True(received.TryTake(out m, Wait), "no media arrived");
            return m;
        }

        /// <summary>
        /// A relay server on a port of its own, with a sender A and a receiver B connected to it and known to it.
        /// </summary>
        private sealed class ConnectedPair : IDisposable
        {
            public readonly string A = Guid.NewGuid().ToString(), B = Guid.NewGuid().ToString();
            /// <summary>
            /// Port 0 makes Start pick a free port and store it in Port, which the clients are
            /// given below.
            /// </summary>
            public readonly RelayServer.RelayServer Server = new RelayServer.RelayServer(0);
            public readonly BlockingCollection<MediaPacket> Media = new BlockingCollection<MediaPacket>();
            public readonly BlockingCollection<ControlPacket> Controls = new BlockingCollection<ControlPacket>();
            public readonly UdpMediaClientSocket Sender, Receiver;

            public ConnectedPair()
            {
                this.Server.Start();
                this.Sender = new UdpMediaClientSocket("127.0.0.1", this.Server.Port, this.A);
                this.Receiver = new UdpMediaClientSocket("127.0.0.1", this.Server.Port, this.B);
                // Handlers are attached before Connect so nothing the receiver raises early is
                // lost.
                this.Receiver.MediaPacketReceivedEvent += (s, m) => this.Media.Add(m);
                this.Receiver.ControlPacketReceivedEvent += (s, c) => this.Controls.Add(c);
                this.Sender.Connect();
                this.Receiver.Connect();
                Thread.Sleep(1000); // the first pings let the server learn both endpoints
            }

            public void Dispose()
            {
                this.Sender.Disconnect();
                this.Receiver.Disconnect();
                this.Server.Stop();
            }
        }

        [Fact]
        public void RoutedMediaAndControlPacketsReachThePeerThroughTheServer()
        {
            using (ConnectedPair pair = new ConnectedPair())
            {
                // The enable request reaches B as a control packet, which confirms the route
                // before any media is sent.
                Assert.True(Accepted(() => pair.Sender.SendRoutingRequest(pair.A, pair.B, true)));
                ControlPacket control;
                Assert.True(pair.Controls.TryTake(out control, Wait), "the first control packet was not raised");
                Assert.Equal(ControlPacket.CommandType.RequestEnableRouting, control.Command);
                Assert.Equal(pair.A, control.SourceGuid);
                Assert.Equal(pair.B, control.TargetGuid);

                byte[] large = Payload(3000, 1), small = Payload(200, 2);
                Assert.True(Accepted(() => pair.Sender.SendMedia(new MediaInformation(MediaFormat.Wav, TransferCompression.None), large, 3000)));
                Assert.True(Accepted(() => pair.Sender.SendMedia(new MediaInformation(MediaFormat.Jpg, TransferCompression.None), small, 200)));
                // The asserts expect the 3000-byte Wav media to arrive first, whole, whatever
                // number of packets it needs.
                MediaPacket first = NextMedia(pair.Media), second = NextMedia(pair.Media);
                Assert.Equal(large, first.CompletePayloadData);
                Assert.Equal(MediaFormat.Wav, first.PacketMediaInformation.Format);
                Assert.Equal(pair.A, first.SenderGuid);
                Assert.Equal(small, second.CompletePayloadData);
                Assert.Equal(MediaFormat.Jpg, second.PacketMediaInformation.Format);
                Assert.True(second.Sequence > first.Sequence);

                Assert.True(Accepted(() => pair.Sender.SendRoutingRequest(pair.A, pair.B, false)));
                Assert.True(pair.Controls.TryTake(out control, Wait));
                Assert.Equal(ControlPacket.CommandType.RequestDisableRouting, control.Command);
                Assert.True(Accepted(() => pair.Sender.SendMedia(new MediaInformation(MediaFormat.Jpg, TransferCompression.None), small, 200)));
                MediaPacket unrouted;
                // With the route removed, media accepted for sending must not reach B within a
                // second.
                Assert.False(pair.Media.TryTake(out unrouted, 1000));
                Assert.False(pair.Sender.IsFaulted || pair.Receiver.IsFaulted);
            }
        }

        [Fact]
        public void BusyLocalPortFailsConnectThenServerPingsAreAnsweredAndPacketsFromOtherEndpointsDropped()
        {
            string guid = Guid.NewGuid().ToString(), serverGuid = Guid.NewGuid().ToString();
            int clientPort = FreePort();
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Without a timeout, a client that never pings would leave Receive blocked; with
                // it, Receive throws after five seconds.
                server.Client.ReceiveTimeout = 5000;
                // The extra port argument fixes the client's local port, so the test knows where
                // to send and can occupy that port beforehand.
                UdpMediaClientSocket client = new UdpMediaClientSocket("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port, clientPort, guid, 1024);
                BlockingCollection<MediaPacket> media = new BlockingCollection<MediaPacket>();
                BlockingCollection<ControlPacket> controls = new BlockingCollection<ControlPacket>();
                client.MediaPacketReceivedEvent += (s, m) => media.Add(m);
                client.ControlPacketReceivedEvent += (s, c) => controls.Add(c);
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Loopback, clientPort), remote = null;
                try
                {
                    using (UdpClient occupant = new UdpClient(AddressFamily.InterNetwork))
                    {
                        // Mono lets sockets share a port unless one of them refuses address reuse
                        occupant.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                        occupant.Client.Bind(new IPEndPoint(IPAddress.Loopback, clientPort));
                        // Connect fails with the socket error while the port is held, and the
                        // client stays disabled.
                        Assert.Throws<SocketException>(() => client.Connect());
                        Assert.False(client.IsEnabled);
                    }
                    // The same object connects once the port is free again.
                    client.Connect();
                    PingPacket ping = new PingPacket();
                    // Reads up to ten datagrams and answers each ping from the client with a ping
                    // from serverGuid carrying the same sequence. The loop stops once a datagram
                    // decodes with serverGuid as its source, which means the client sent a server
                    // ping back.
                    for (int i = 0; i < 10 && ping.SourceGuid != serverGuid; i++)
                    {
                        // each ping of the client's gets a server ping, as an answer lost to a busy send queue is not sent again
                        ping.FromBytes(server.Receive(ref remote));
                        // Anything not sent under the client's GUID gets no answer; an echoed
                        // server ping also ends the loop here.
                        if (ping.SourceGuid != guid) continue;
                        byte[] request = new PingPacket(serverGuid, ping.Sequence).GetBytes();
                        server.Send(request, request.Length, clientEndPoint);
                    }
                    Assert.Equal(serverGuid, ping.SourceGuid);

                    byte[] header = new MediaHeaderPacket(Guid.NewGuid().ToByteArray(), 0, 0, 1, 100, 100, Payload(100, 3), 1).GetBytes();
                    byte[] control = new ControlPacket(serverGuid, guid, ControlPacket.CommandType.RequestEnableRouting, 1).GetBytes();
                    // The stranger sends the very bytes the server sends below, so only the
                    // sending endpoint decides whether the client accepts them.
                    stranger.Send(header, header.Length, clientEndPoint);
                    stranger.Send(control, control.Length, clientEndPoint);
                    MediaPacket m;
                    ControlPacket c;
                    Assert.False(media.TryTake(out m, 1000));
                    // The control packet had the same second to arrive as the media, so an empty
                    // collection means it was dropped.
                    Assert.Empty(controls);
                    // From the server's endpoint the header is accepted, though its sender GUID is
                    // random and it is the only packet of its media.
                    server.Send(header, header.Length, clientEndPoint);
                    Assert.Equal(Payload(100, 3), NextMedia(media).CompletePayloadData);
                    server.Send(control, control.Length, clientEndPoint);
                    Assert.True(controls.TryTake(out c, Wait), "the server's control packet was not raised");
                }
                finally
                {
                    client.Disconnect();
                }
            }
        }

        [Fact]
        public void UnansweredPingsFaultAndDisableTheClient()
        {
            // Nothing listens on the free port used as the server port, so the client's pings go
            // unanswered.
            UdpMediaClientSocket client = new UdpMediaClientSocket(1, "127.0.0.1", FreePort(), Guid.NewGuid().ToString());
            ManualResetEvent failed = new ManualResetEvent(false);
            client.ConnectionFailedEvent += s => failed.Set();
            try
            {
                client.Connect();
                Assert.True(failed.WaitOne(10000), "ConnectionFailedEvent was not raised");
                Assert.True(client.IsFaulted);
                Assert.False(client.IsEnabled);
                // Refusals are asserted directly, without Accepted, because a faulted client must
                // refuse on every try.
                Assert.False(client.SendMedia(new MediaInformation(MediaFormat.Wav, TransferCompression.None), Payload(10, 0), 10));
                Assert.False(client.SendRoutingRequest(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), true));
            }
            finally
            {
                client.Disconnect();
            }
        }

        [Fact]
        public void DisconnectedClientRefusesSendsAndReconnectsOnTheSameObject()
        {
            MediaInformation info = new MediaInformation(MediaFormat.Wav, TransferCompression.None);
            using (ConnectedPair pair = new ConnectedPair())
            {
                Assert.True(Accepted(() => pair.Sender.SendRoutingRequest(pair.A, pair.B, true)));
                Assert.True(Accepted(() => pair.Sender.SendMedia(info, Payload(1500, 4), 1500)));
                // The route stays in the server across the sender's reconnect, so no new routing
                // request is made later.
                long firstSequence = NextMedia(pair.Media).Sequence;

                pair.Sender.Disconnect();
                Assert.False(pair.Sender.IsEnabled);
                // While disconnected, sends return false at once.
                Assert.False(pair.Sender.SendMedia(info, Payload(1500, 5), 1500));
                Assert.False(pair.Sender.SendRoutingRequest(pair.A, pair.B, true));

                pair.Sender.Connect();
                Assert.True(pair.Sender.IsEnabled);
                Assert.True(Accepted(() => pair.Sender.SendMedia(info, Payload(1500, 6), 1500)));
                MediaPacket again = NextMedia(pair.Media);
                Assert.Equal(Payload(1500, 6), again.CompletePayloadData);
                // The refused send used up no sequence number and reconnecting kept the counter,
                // so the next media is exactly one above the last.
                Assert.Equal(firstSequence + 1, again.Sequence);
            }
        }
    }
}
