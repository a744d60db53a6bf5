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
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static byte[] Payload(int length, byte seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i + seed)).ToArray();
        }

        private static int FreePort()
        {
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        private static MediaPacket NextMedia(BlockingCollection<MediaPacket> received)
        {
            MediaPacket m;
            Assert.True(received.TryTake(out m, Wait), "no media arrived");
            return m;
        }

        [Fact]
        public void RoutedMediaAndControlPacketsReachThePeerThroughTheServer()
        {
            RelayServer.RelayServer server = new RelayServer.RelayServer(0);
            server.Start();
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
            UdpMediaClientSocket sender = new UdpMediaClientSocket("127.0.0.1", server.Port, a);
            UdpMediaClientSocket receiver = new UdpMediaClientSocket("127.0.0.1", server.Port, b);
            BlockingCollection<MediaPacket> media = new BlockingCollection<MediaPacket>();
            BlockingCollection<ControlPacket> controls = new BlockingCollection<ControlPacket>();
            receiver.MediaPacketReceivedEvent += (s, m) => media.Add(m);
            receiver.ControlPacketReceivedEvent += (s, c) => controls.Add(c);
            try
            {
                sender.Connect();
                receiver.Connect();
                Thread.Sleep(1000); // the first pings let the server learn both endpoints

                Assert.True(sender.SendRoutingRequest(a, b, true));
                ControlPacket control;
                Assert.True(controls.TryTake(out control, Wait), "the first control packet was not raised");
                Assert.Equal(ControlPacket.CommandType.RequestEnableRouting, control.Command);
                Assert.Equal(a, control.SourceGuid);
                Assert.Equal(b, control.TargetGuid);

                byte[] large = Payload(3000, 1), small = Payload(200, 2);
                Assert.True(sender.SendMedia(new MediaInformation(MediaFormat.Wav, TransferCompression.None), large, 3000));
                Assert.True(sender.SendMedia(new MediaInformation(MediaFormat.Jpg, TransferCompression.None), small, 200));
                MediaPacket first = NextMedia(media), second = NextMedia(media);
                Assert.Equal(large, first.CompletePayloadData);
                Assert.Equal(MediaFormat.Wav, first.PacketMediaInformation.Format);
                Assert.Equal(a, first.SenderGuid);
                Assert.Equal(small, second.CompletePayloadData);
                Assert.Equal(MediaFormat.Jpg, second.PacketMediaInformation.Format);
                Assert.True(second.Sequence > first.Sequence);

                Assert.True(sender.SendRoutingRequest(a, b, false));
                Assert.True(controls.TryTake(out control, Wait));
                Assert.Equal(ControlPacket.CommandType.RequestDisableRouting, control.Command);
                Assert.True(sender.SendMedia(new MediaInformation(MediaFormat.Jpg, TransferCompression.None), small, 200));
                MediaPacket unrouted;
                Assert.False(media.TryTake(out unrouted, 1000));
                Assert.False(sender.IsFaulted || receiver.IsFaulted);
            }
            finally
            {
                sender.Disconnect();
                receiver.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public void ServerPingsAreAnsweredAndMediaFromOtherEndpointsDropped()
        {
            string guid = Guid.NewGuid().ToString(), serverGuid = Guid.NewGuid().ToString();
            int clientPort = FreePort();
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                server.Client.ReceiveTimeout = 5000;
                UdpMediaClientSocket client = new UdpMediaClientSocket("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port, clientPort, guid, 1024);
                BlockingCollection<MediaPacket> media = new BlockingCollection<MediaPacket>();
                client.MediaPacketReceivedEvent += (s, m) => media.Add(m);
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Loopback, clientPort), remote = null;
                try
                {
                    client.Connect();
                    PingPacket ping = new PingPacket();
                    ping.FromBytes(server.Receive(ref remote));
                    Assert.Equal(guid, ping.SourceGuid);

                    byte[] request = new PingPacket(serverGuid, ping.Sequence).GetBytes();
                    server.Send(request, request.Length, clientEndPoint);
                    do
                    {
                        ping.FromBytes(server.Receive(ref remote));
                    }
                    while (ping.SourceGuid != serverGuid);
                    Assert.Equal(1, ping.Sequence);

                    byte[] header = new MediaHeaderPacket(Guid.NewGuid().ToByteArray(), 0, 0, 1, 100, 100, Payload(100, 3), 1).GetBytes();
                    stranger.Send(header, header.Length, clientEndPoint);
                    MediaPacket m;
                    Assert.False(media.TryTake(out m, 1000));
                    server.Send(header, header.Length, clientEndPoint);
                    Assert.Equal(Payload(100, 3), NextMedia(media).CompletePayloadData);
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
            UdpMediaClientSocket client = new UdpMediaClientSocket(1, "127.0.0.1", FreePort(), Guid.NewGuid().ToString());
            ManualResetEvent failed = new ManualResetEvent(false);
            client.ConnectionFailedEvent += s => failed.Set();
            try
            {
                client.Connect();
                Assert.True(failed.WaitOne(10000), "ConnectionFailedEvent was not raised");
                Assert.True(client.IsFaulted);
                Assert.False(client.IsEnabled);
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
            RelayServer.RelayServer server = new RelayServer.RelayServer(0);
            server.Start();
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
            UdpMediaClientSocket sender = new UdpMediaClientSocket("127.0.0.1", server.Port, a);
            UdpMediaClientSocket receiver = new UdpMediaClientSocket("127.0.0.1", server.Port, b);
            BlockingCollection<MediaPacket> media = new BlockingCollection<MediaPacket>();
            receiver.MediaPacketReceivedEvent += (s, m) => media.Add(m);
            MediaInformation info = new MediaInformation(MediaFormat.Wav, TransferCompression.None);
            try
            {
                sender.Connect();
                receiver.Connect();
                Thread.Sleep(1000);
                Assert.True(sender.SendRoutingRequest(a, b, true));
                Assert.True(sender.SendMedia(info, Payload(1500, 4), 1500));
                long firstSequence = NextMedia(media).Sequence;

                sender.Disconnect();
                Assert.False(sender.IsEnabled);
                Assert.False(sender.SendMedia(info, Payload(1500, 5), 1500));
                Assert.False(sender.SendRoutingRequest(a, b, true));

                sender.Connect();
                Assert.True(sender.IsEnabled);
                Assert.True(sender.SendMedia(info, Payload(1500, 6), 1500));
                MediaPacket again = NextMedia(media);
                Assert.Equal(Payload(1500, 6), again.CompletePayloadData);
                Assert.Equal(firstSequence + 1, again.Sequence);
            }
            finally
            {
                sender.Disconnect();
                receiver.Disconnect();
                server.Stop();
            }
        }
    }
}
