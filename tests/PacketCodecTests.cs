/*
 * Round-trips each of the four packet types through GetBytes and FromBytes and compares every
 * field. It then checks that FromBytes refuses data one byte too short, or data whose first octet
 * belongs to another type.
 */
using System;
using System.Linq;
using SimpleUdpMediaClient.Packets;
using Xunit;

namespace SimpleUdpMediaClient.Tests
{
    public class PacketCodecTests
    {
        private static readonly Guid Source = Guid.NewGuid(), Target = Guid.NewGuid();

        /// <summary>
        /// The sequence given to GetBytes is the one written: every packet below is built with
        /// sequence 1 and must come back with the number passed here.
        /// </summary>
        private static T Transmit<T>(INetworkPacket packet, long sequence) where T : INetworkPacket, new()
        {
            T received = new T();
            received.FromBytes(packet.GetBytes(sequence));
            return received;
        }

        [Fact]
        public void PingPacketComesBackFieldForField()
        {
            PingPacket p = Transmit<PingPacket>(new PingPacket(Source.ToString(), 1), 9);
            Assert.Equal(Source.ToString(), p.SourceGuid);
            Assert.Equal(9, p.Sequence);
        }

        [Fact]
        public void ControlPacketComesBackFieldForField()
        {
            ControlPacket sent = new ControlPacket(Source.ToString(), Target.ToString(), ControlPacket.CommandType.Statistics, new byte[] { 4, 5, 6 }, 1);
            ControlPacket c = Transmit<ControlPacket>(sent, 12);
            Assert.Equal(Source.ToString(), c.SourceGuid);
            Assert.Equal(Target.ToString(), c.TargetGuid);
            Assert.Equal(12, c.Sequence);
            Assert.Equal(ControlPacket.CommandType.Statistics, c.Command);
            Assert.Equal(new byte[] { 4, 5, 6 }, c.PayloadData);
        }

        [Fact]
        public void MediaHeaderPacketComesBackFieldForField()
        {
            MediaHeaderPacket sent = new MediaHeaderPacket(Source.ToByteArray(), (short)MediaFormat.Opus, (short)TransferCompression.GZip, 3, 2000, 5000, new byte[] { 1, 2 }, 1);
            MediaHeaderPacket h = Transmit<MediaHeaderPacket>(sent, 300);
            // The GUID goes in as the 16 bytes of Guid.ToByteArray and comes back in the same
            // string form that ping and control packets use.
            Assert.Equal(Source.ToString(), h.SourceGuid);
            Assert.Equal(300, h.Sequence);
            Assert.Equal((short)MediaFormat.Opus, h.MediaFormat);
            Assert.Equal((short)TransferCompression.GZip, h.MediaTransferCompression);
            Assert.Equal(3, h.TotalPacketCount);
            Assert.Equal(2000, h.TotalPayloadDataLength);
            Assert.Equal(5000, h.OriginatingDataLength);
            Assert.Equal(new byte[] { 1, 2 }, h.PayloadData);
        }

        [Fact]
        public void MediaContinuationPacketComesBackFieldForField()
        {
            MediaContinuationPacket c = Transmit<MediaContinuationPacket>(new MediaContinuationPacket(Source.ToByteArray(), 2, 4, new byte[] { 7, 8 }, 1), 44);
            Assert.Equal(Source.ToString(), c.SourceGuid);
            Assert.Equal(44, c.Sequence);
            Assert.Equal(2, c.PacketNumber);
            Assert.Equal(4, c.TotalPacketCount);
            Assert.Equal(new byte[] { 7, 8 }, c.PayloadData);
        }

        [Fact]
        public void FromBytesRefusesDataShorterThanTheHeaderOrWithAnotherPacketsId()
        {
            // The media packets get a null payload, so each packet's bytes are just its header and
            // dropping the last byte leaves it short.
            INetworkPacket[] packets =
            {
                new PingPacket(Source.ToString(), 1),
                new ControlPacket(Source.ToString(), Target.ToString(), ControlPacket.CommandType.RequestEnableRouting, 1),
                new MediaHeaderPacket(Source.ToByteArray(), 0, 0, 1, 0, 0, null, 1),
                new MediaContinuationPacket(Source.ToByteArray(), 1, 2, null, 1)
            };
            foreach (INetworkPacket packet in packets)
            {
                byte[] bytes = packet.GetBytes();
                // Take copies the bytes before the first octet is changed below, so this case
                // still carries the right id.
                Assert.Throws<ArgumentException>(() => packet.FromBytes(bytes.Take(bytes.Length - 1).ToArray()));
                // Adding one modulo 4 turns each id into that of another type: 0 to 1, 1 to 2, 2
                // to 3 and 3 back to 0.
                bytes[0] = (byte)((bytes[0] + 1) % 4);
                Assert.Throws<ArgumentException>(() => packet.FromBytes(bytes));
            }
        }
    }
}
