/*
 * Encodes and decodes the first packet of a media transfer, whose 41-octet header describes the
 * whole transfer. The header holds the source GUID, the sequence, the media format and transfer
 * compression as 16-bit codes, the total packet count, the full payload length across all packets
 * and an originating length, and the first payload slice follows it. MediaPacket builds one of
 * these when splitting a payload. On receipt, MediaPacket uses the header's count and total length
 * to size the arrays that continuation packets fill. FromBytes overwrites the fields of an
 * existing instance, and GetBytes(long) stores the new sequence before serializing.
 */
using System;
using System.Text;

namespace SimpleUdpMediaClient.Packets
{
    public class MediaHeaderPacket : INetworkPacket
    {
        #region Packet definition constants
        /// <summary>
        /// 1 id + 16 GUID + 8 sequence + 2 media type + 2 compression + 4 packet count + 4 total
        /// length + 4 originating length = 41.
        /// </summary>
        public const int HeaderLengthInOctets = 41;

        public const byte PacketId = 0x00;

        private const int packetIdHeaderIndex = 0;

        private const int sourceGuidHeaderIndex = 1;
        
        private const int sequenceHeaderIndex = 17;

        private const int mediaTypeHeaderIndex = 25;

        private const int mediaTransferCompressionHeaderIndex = 27;

        private const int totalPacketCountHeaderIndex = 29;

        private const int dataLengthHeaderIndex = 33;

        private const int originatingLengthHeaderIndex = 37;
        #endregion

        #region Private members

        private byte[] sourceGuid;

        private long sequence;

        private int totalPackets;

        /// <summary>
        /// Length of the whole reassembled payload, not of this packet's own PayloadData, which
        /// holds only the first slice.
        /// </summary>
        private int totalPayloadLength;

        /// <summary>
        /// Carried through unchanged; MediaPacket copies it into its own OriginatingDataLength.
        /// </summary>
        private int originatingLength;

        /// <summary>
        /// Raw 16-bit code. MediaPacket casts it to MediaFormat, and casts mediaTransferCompression
        /// to TransferCompression, without checking that the value is defined.
        /// </summary>
        private short mediaFormat;

        private short mediaTransferCompression;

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

        public int TotalPayloadDataLength
        {
            get
            {
                return this.totalPayloadLength;
            }
        }

        public int OriginatingDataLength
        {
            get
            {
                return this.originatingLength;
            }
        }

        public short MediaFormat
        {
            get
            {
                return this.mediaFormat;
            }
        }

        public short MediaTransferCompression
        {
            get
            {
                return this.mediaTransferCompression;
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
        public MediaHeaderPacket()
        {

        }

        public MediaHeaderPacket(byte[] guid, short mediaTypeIdentifier, short mediaTransferCompressioIdentifier, int packetCount, int totalPayloadDataLength, int originatingDataLength, byte[] payload, long sequenceNumber)
            : this (guid, mediaTypeIdentifier, mediaTransferCompressioIdentifier, packetCount, totalPayloadDataLength, originatingDataLength, payload)
        {
            this.sequence = sequenceNumber;
        }

        /// <summary>
        /// Stores the arguments as given. MediaPacket checks the count and lengths for consistency
        /// when the packet is received, not here. With an MTU of 1400, MediaPacket passes a first
        /// slice of 1400 - 41 = 1359 octets, so the serialized packet is exactly 1400 octets.
        /// </summary>
        public MediaHeaderPacket(byte[] guid, short mediaTypeIdentifier, short mediaTransferCompressioIdentifier, int packetCount, int totalPayloadDataLength, int originatingDataLength, byte[] payload)
        {
            this.sourceGuid = guid;
            this.mediaFormat = mediaTypeIdentifier;
            this.mediaTransferCompression = mediaTransferCompressioIdentifier;
            this.totalPackets = packetCount;
            this.totalPayloadLength = totalPayloadDataLength;
            this.originatingLength = originatingDataLength;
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
            // The two 16-bit codes occupy offsets 25–26 and 27–28 and are read in host byte order.
            this.mediaFormat = BitConverter.ToInt16(packetBytes, mediaTypeHeaderIndex);
            this.mediaTransferCompression = BitConverter.ToInt16(packetBytes, mediaTransferCompressionHeaderIndex);
            this.totalPackets = BitConverter.ToInt32(packetBytes, totalPacketCountHeaderIndex);
            // Both lengths are read as signed 32-bit values, so damaged bytes can produce negative
            // numbers. MediaPacket's consistency check rejects a total that is below the header's
            // own payload length.
            this.totalPayloadLength = BitConverter.ToInt32(packetBytes, dataLengthHeaderIndex);
            this.originatingLength = BitConverter.ToInt32(packetBytes, originatingLengthHeaderIndex);

            // Extract payload if available
            if (packetBytes.Length > HeaderLengthInOctets)
            {
                // For example, a 1400-octet datagram yields 1400 - 41 = 1359 payload octets,
                // copied from offset 41.
                this.payloadData = new byte[packetBytes.Length - HeaderLengthInOctets];
                Array.Copy(packetBytes, HeaderLengthInOctets, this.payloadData, 0, this.payloadData.Length);
            }
        }

        public byte[] GetBytes()
        {
            // A null payload produces a header-only packet of 41 octets.
            int payloadLength = payloadData == null ? 0 : payloadData.Length;
            byte[] resultBytes = new byte[HeaderLengthInOctets + payloadLength];

            // Set packet id
            resultBytes[packetIdHeaderIndex] = PacketId;

            // Copy GUID
            Array.Copy(sourceGuid, 0, resultBytes, sourceGuidHeaderIndex, sourceGuid.Length);
            
            // Copy sequence
            byte[] sequenceBytes = BitConverter.GetBytes(sequence);
            Array.Copy(sequenceBytes, 0, resultBytes, sequenceHeaderIndex, sequenceBytes.Length);

            // Copy media type
            byte[] mediaTypeBytes = BitConverter.GetBytes(mediaFormat);
            // Each short becomes 2 octets from BitConverter and fills exactly the gap up to the
            // next field index.
            Array.Copy(mediaTypeBytes, 0, resultBytes, mediaTypeHeaderIndex, mediaTypeBytes.Length);

            // Copy media transfer compression
            byte[] mediaTransferCompressionTypeBytes = BitConverter.GetBytes(mediaTransferCompression);
            Array.Copy(mediaTransferCompressionTypeBytes, 0, resultBytes, mediaTransferCompressionHeaderIndex, mediaTransferCompressionTypeBytes.Length);


            // Copy Total Packet Count
            byte[] packetCountBytes = BitConverter.GetBytes(totalPackets);
            Array.Copy(packetCountBytes, 0, resultBytes, totalPacketCountHeaderIndex, packetCountBytes.Length);

            // Copy bytes count
            byte[] byteCountBytes = BitConverter.GetBytes(totalPayloadLength);
            Array.Copy(byteCountBytes, 0, resultBytes, dataLengthHeaderIndex, byteCountBytes.Length);

            // Copy original media length
            byte[] originatingLengthBytes = BitConverter.GetBytes(originatingLength);
            // The originating length fills offsets 37–40, the last four header octets, so the
            // payload copy that follows starts right after it at offset 41.
            Array.Copy(originatingLengthBytes, 0, resultBytes, originatingLengthHeaderIndex, originatingLengthBytes.Length);

            if (payloadLength > 0)
                Array.Copy(payloadData, 0, resultBytes, HeaderLengthInOctets, payloadData.Length);

            return resultBytes;
        }
        #endregion
    }
}
