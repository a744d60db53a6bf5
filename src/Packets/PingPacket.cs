/*
 * Builds and reads a header-only ping of 25 octets: the packet id, the 16-byte source GUID and an
 * 8-byte sequence. The GUID is given as a string and parsed once in the constructor.
 * GetBytes(long) writes a new sequence into the instance before serializing, and FromBytes refills
 * an existing instance from received bytes.
 */
using System;
using System.Text;

namespace SimpleUdpMediaClient.Packets
{
    public class PingPacket : INetworkPacket
    {
        #region Packet definition constants
        /// <summary>
        /// 1 id + 16 GUID + 8 sequence = 25; no payload follows.
        /// </summary>
        public const int HeaderLengthInOctets = 25;

        public const byte PacketId = 0x03;

        private const int packetIdHeaderIndex = 0;

        private const int sourceGuidHeaderIndex = 1;

        private const int sequenceHeaderIndex = 17;

        #endregion

        #region Private members

        private byte[] sourceGuid;

        private long sequence;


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


        #endregion

        #region Constructors
        public PingPacket()
        {

        }

        public PingPacket(string guid, long sequenceNumber)
            : this(guid)
        {
            this.sequence = sequenceNumber;
        }

        public PingPacket(string guid)
        {
            Guid srcGuid;
            // Rejects any string Guid.TryParse cannot read, so on this path the stored array is
            // the 16 bytes from ToByteArray.
            if (!Guid.TryParse(guid, out srcGuid)) throw new ArgumentException("Guid format error");
            this.sourceGuid = srcGuid.ToByteArray();
        }
        #endregion

        #region INetworkPacket methods
        public byte[] GetBytes(long sequenceNumber)
        {
            this.sequence = sequenceNumber;
            return GetBytes();
        }

        /// <summary>
        /// Octets past offset 24 are accepted and ignored, because a ping carries no payload.
        /// </summary>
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
        }

        public byte[] GetBytes()
        {
            // Fixed size: the output is always exactly 25 octets, whatever the instance holds.
            byte[] resultBytes = new byte[HeaderLengthInOctets];

            // Set packet id
            resultBytes[packetIdHeaderIndex] = PacketId;

            // Copy GUID
            Array.Copy(sourceGuid, 0, resultBytes, sourceGuidHeaderIndex, sourceGuid.Length);

            // Copy sequence
            byte[] sequenceBytes = BitConverter.GetBytes(sequence);
            Array.Copy(sequenceBytes, 0, resultBytes, sequenceHeaderIndex, sequenceBytes.Length);

            return resultBytes;
        }
        #endregion
    }
}
