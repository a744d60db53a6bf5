/*
 * Encodes and decodes one follow-on slice of a media payload that did not fit in the header
 * packet. The 33-octet header holds the packet id, the 16-byte source GUID, an 8-byte sequence, a
 * 4-byte total packet count and a 4-byte packet number, and the slice bytes follow it. MediaPacket
 * creates these when splitting a payload and stores received ones in its continuation array at
 * PacketNumber - 1, so numbering starts at 1 and the header packet takes the implied slot 0.
 * MediaPacket gives every slice it creates the sequence and total count of its header packet.
 */
using System;
using System.Text;

namespace SimpleUdpMediaClient.Packets
{
    public class MediaContinuationPacket : INetworkPacket
    {
        #region Packet definition constants
        /// <summary>
        /// 1 id + 16 GUID + 8 sequence + 4 total count + 4 packet number = 33. That is eight octets
        /// shorter than the media header, so at the same MTU a continuation carries eight more
        /// payload octets than the header packet.
        /// </summary>
        public const int HeaderLengthInOctets = 33;

        public const byte PacketId = 0x01;

        private const int packetIdHeaderIndex = 0;

        private const int sourceGuidHeaderIndex = 1;

        private const int sequenceHeaderIndex = 17;

        private const int totalPacketCountHeaderIndex = 25;

        private const int PacketNumberHeaderIndex = 29;

        #endregion

        #region Private members

        private byte[] sourceGuid;

        private long sequence;

        private int totalPackets;

        private int packetNumber; // 1-based system

        private byte[] payloadData;

        #endregion

        #region Public accessors

        public string SourceGuid
        {
            get
            {
                return (sourceGuid != null && sourceGuid.Length == 16) ? new Guid(sourceGuid).ToString() : "";
            }
        }

        public long Sequence
        {
            get
            {
                return this.sequence;
            }
            set
            {
                this.sequence = value;
            }
        }

        public int TotalPacketCount
        {
            get
            {
                return this.totalPackets;                
            }
        }

        public int PacketNumber
        {
            get
            {
                return this.packetNumber;
            }
        }

        public byte[] PayloadData
        {
            get
            {
                return payloadData;
            }
        }

        #endregion

        #region Constructors
        public MediaContinuationPacket()
        {

        }

        public MediaContinuationPacket(byte[] guid, int packetOrderNumber, int packetCount, byte[] payload, long sequenceNumber)
            : this (guid, packetOrderNumber, packetCount, payload)
        {
            this.sequence = sequenceNumber;
        }

        /// <summary>
        /// Stores values without checks. MediaPacket's continuation constructor and
        /// AddContinuationPacket reject a packet number below 1 or past the expected count when the
        /// packet is received.
        /// </summary>
        public MediaContinuationPacket(byte[] guid, int packetOrderNumber, int packetCount, byte[] payload)
        {
            this.sourceGuid = guid;
            this.totalPackets = packetCount;
            this.packetNumber = packetOrderNumber;
            this.payloadData = payload;
        }
        #endregion

        #region INetworkPacket methods
        public byte[] GetBytes(long sequenceNumber)
        {
            this.sequence = sequenceNumber;
            return GetBytes();
        }

        public void FromBytes(byte[] packetBytes)
        {
            // Packet max size is N octets and header has fixed size.
            if (packetBytes.Length < HeaderLengthInOctets) throw new ArgumentException("Data length insufficient for headers.");

            // Check bytes are compatible with this packet definition
            if (packetBytes[packetIdHeaderIndex] != PacketId) throw new ArgumentException("Incompatible packet type.");

            // Extract headers according to packet definition
            byte[] guid = new byte[16];
            Array.Copy(packetBytes, sourceGuidHeaderIndex, guid, 0, guid.Length);
            this.sourceGuid = guid;
            this.sequence = BitConverter.ToInt64(packetBytes, sequenceHeaderIndex);
            // Count and number are read as 4-octet signed integers at offsets 25 and 29, in host
            // byte order; no range check is made here.
            this.totalPackets = BitConverter.ToInt32(packetBytes, totalPacketCountHeaderIndex);
            this.packetNumber = BitConverter.ToInt32(packetBytes, PacketNumberHeaderIndex);

            // Extract payload if available
            if (packetBytes.Length > HeaderLengthInOctets)
            {
                // For example, a 1400-octet datagram yields 1400 - 33 = 1367 payload octets,
                // copied from offset 33.
                this.payloadData = new byte[packetBytes.Length - HeaderLengthInOctets];
                Array.Copy(packetBytes, HeaderLengthInOctets, this.payloadData, 0, this.payloadData.Length);
            }
        }

        public byte[] GetBytes()
        {
            int payloadLength = payloadData == null ? 0 : payloadData.Length;
            byte[] resultBytes = new byte[HeaderLengthInOctets + payloadLength];

            // Set packet id
            resultBytes[packetIdHeaderIndex] = PacketId;

            // Copy GUID
            Array.Copy(sourceGuid, 0, resultBytes, sourceGuidHeaderIndex, sourceGuid.Length);
            
            // Copy sequence
            byte[] sequenceBytes = BitConverter.GetBytes(sequence);
            Array.Copy(sequenceBytes, 0, resultBytes, sequenceHeaderIndex, sequenceBytes.Length);

            // Copy Total Packet Count
            byte[] packetCountBytes = BitConverter.GetBytes(totalPackets);
            // Offsets 25–28 hold the total count and 29–32 the packet number. Each int from
            // BitConverter is 4 octets, so the two fields end exactly at the header length.
            Array.Copy(packetCountBytes, 0, resultBytes, totalPacketCountHeaderIndex, packetCountBytes.Length);

            // Copy Packet Order
            byte[] packetOrdinalBytes = BitConverter.GetBytes(packetNumber);
            Array.Copy(packetOrdinalBytes, 0, resultBytes, PacketNumberHeaderIndex, packetOrdinalBytes.Length);

            // Skipped for a null or empty payload, which leaves a 33-octet header-only packet.
            if (payloadLength > 0)
                Array.Copy(payloadData, 0, resultBytes, HeaderLengthInOctets, payloadData.Length);

            return resultBytes;
        }
        #endregion
    }
}
