/*
 * Checks how a media payload is split into one header and any continuation packets, and how a
 * receiving MediaPacket puts them back together. Every part passes through GetBytes and FromBytes
 * first, so it is what would arrive off the wire, and parts are fed in any order. The tests also
 * pin down which inconsistent parts make the constructor or AddHeaderPacket throw, and which only
 * set PayloadLengthMismatched.
 */
using System;
using System.Linq;
using SimpleUdpMediaClient.Packets;
using Xunit;

namespace SimpleUdpMediaClient.Tests
{
    public class MediaPacketTests
    {
        private static readonly string Sender = Guid.NewGuid().ToString();

        private static readonly MediaInformation Opus = new MediaInformation(MediaFormat.Opus, TransferCompression.GZip);

        private static byte[] Payload(int length)
        {
            // Bytes step by 7 and wrap at 256, so a chunk placed at the wrong offset changes the
            // result.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        }

        private static T Receive<T>(INetworkPacket packet) where T : INetworkPacket, new()
        {
            T received = new T();
            received.FromBytes(packet.GetBytes());
            return received;
        }

        [Fact]
        public void SplitPacketsArrivingContinuationFirstComeBackWhole()
        {
            byte[] payload = Payload(2500);
            INetworkPacket[] packets = new MediaPacket(Opus, payload, Sender, 4000, 7).GetAllTransmissionPackets(1000);
            Assert.Equal(3, packets.Length);

            MediaPacket received = new MediaPacket(Receive<MediaContinuationPacket>(packets[2]));
            // The Add methods report whether every part is now present: false with two of three,
            // true once the header completes the set.
            Assert.False(received.AddContinuationPacket(Receive<MediaContinuationPacket>(packets[1])));
            Assert.True(received.AddHeaderPacket(Receive<MediaHeaderPacket>(packets[0])));

            Assert.Equal(payload, received.CompletePayloadData);
            Assert.False(received.PayloadLengthMismatched);
            Assert.Equal(Sender, received.SenderGuid);
            Assert.Equal(7, received.Sequence);
            Assert.Equal(MediaFormat.Opus, received.PacketMediaInformation.Format);
            Assert.Equal(TransferCompression.GZip, received.PacketMediaInformation.Compression);
            // The originating length comes back as given, though it differs from the 2500 payload
            // bytes.
            Assert.Equal(4000, received.OriginatingDataLength);
        }

        [Fact]
        public void PayloadThatFitsOnePacketIsCompleteFromItsHeader()
        {
            byte[] payload = Payload(500);
            INetworkPacket[] packets = new MediaPacket(Opus, payload, Sender, 500, 3).GetAllTransmissionPackets(1000);

            MediaPacket received = new MediaPacket(Receive<MediaHeaderPacket>(Assert.Single(packets)));
            Assert.True(received.HasAllContinuationPackets);
            Assert.Equal(payload, received.CompletePayloadData);
        }

        [Fact]
        public void LowMtuAndHeadersThatDoNotFitAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new MediaPacket(Opus, Payload(10), Sender).GetAllTransmissionPackets(99));

            byte[] guid = Guid.Parse(Sender).ToByteArray();
            // This header claims three packets yet already carries all ten bytes of its stated
            // total, and is refused.
            Assert.Throws<ArgumentException>(() => new MediaPacket(new MediaHeaderPacket(guid, 0, 0, 3, 10, 10, Payload(10), 1)));

            MediaPacket received = new MediaPacket(new MediaContinuationPacket(guid, 1, 2, Payload(10), 5));
            // Against the stored continuation of this sender with sequence 5, three headers are
            // each refused: one from another sender, one with sequence 6, and one stating a total
            // of 100 bytes instead of 20.
            Assert.Throws<ArgumentException>(() => received.AddHeaderPacket(new MediaHeaderPacket(Guid.NewGuid().ToByteArray(), 0, 0, 2, 20, 20, Payload(10), 5)));
            Assert.Throws<ArgumentException>(() => received.AddHeaderPacket(new MediaHeaderPacket(guid, 0, 0, 2, 20, 20, Payload(10), 6)));
            Assert.Throws<ArgumentException>(() => received.AddHeaderPacket(new MediaHeaderPacket(guid, 0, 0, 2, 100, 20, Payload(10), 5)));
        }

        [Fact]
        public void PartsThatDoNotAddUpToTheTotalAreMarkedMismatched()
        {
            byte[] guid = Guid.Parse(Sender).ToByteArray();
            MediaPacket received = new MediaPacket(new MediaHeaderPacket(guid, 0, 0, 2, 25, 25, Payload(10), 1));
            // 10 header bytes plus 5 continuation bytes make 15, not the stated 25. The set is
            // still complete by packet count, so the call returns true and only the flag marks the
            // shortfall.
            Assert.True(received.AddContinuationPacket(new MediaContinuationPacket(guid, 1, 2, Payload(5), 1)));
            Assert.True(received.PayloadLengthMismatched);
        }
    }
}
