/*
 * Serializes and parses a control packet: a fixed 42-octet header holding a packet id byte, the
 * 16-byte source GUID, an 8-byte sequence, the 16-byte target GUID and one command byte, followed
 * by an optional payload. Instances are built either from GUID strings, which are parsed and
 * stored as byte arrays, or from raw arrays, and are then turned into bytes by GetBytes. FromBytes
 * does the reverse, overwriting the fields of an existing instance. GetBytes(long) writes the new
 * sequence into the instance before serializing, so the stored sequence changes as a side effect.
 */
using System;
using System.Text;

namespace SimpleUdpMediaClient.Packets
{
    public class ControlPacket : INetworkPacket
    {
        #region Packet definition constants

        public const byte PacketId = 0x02;

        /// <summary>
        /// Sum of the fixed fields: 1 id + 16 source GUID + 8 sequence + 16 target GUID + 1 command
        /// = 42; anything past this offset is payload.
        /// </summary>
        public const int HeaderLengthInOctets = 42;

        private const int packetIdHeaderIndex = 0;

        private const int sourceGuidHeaderIndex = 1;

        private const int sequenceHeaderIndex = 17;

        private const int targetGuidHeaderIndex = 25;

        private const int commandHeaderIndex = 41;

        #endregion

        #region Private members

        private byte[] sourceGuid;

        private byte[] targetGuid;


        private long sequence;

        private byte command;

        private byte[] payloadData;
        #endregion

        #region Public accessors

        public string SourceGuid
        {
            get
            {
                // Returns an empty string when no 16-byte GUID is held, as on an instance made
                // with the parameterless constructor before FromBytes runs; otherwise returns the
                // Guid's default hyphenated text.
                return (sourceGuid != null && sourceGuid.Length == 16) ? new Guid(sourceGuid).ToString() : "";
            }
        }

        public string TargetGuid
        {
            get
            {
                return (targetGuid != null && targetGuid.Length == 16) ? new Guid(targetGuid).ToString() : "";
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

        public CommandType Command
        {
            get
            {
                // The stored byte is cast without validation, so a received command byte outside
                // 0–2 yields an undefined CommandType value rather than an exception.
                return (CommandType)command;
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
        /// <summary>
        /// Leaves every field unset. FromBytes or another constructor must set both GUID arrays
        /// before GetBytes is called, because GetBytes copies from them.
        /// </summary>
        public ControlPacket()
        {

        }

        public ControlPacket(string sourceGuid, string targetGuid, CommandType command, byte[] payload, long sequenceNumber)
            : this(sourceGuid, targetGuid, command, payload)
        {
            this.sequence = sequenceNumber;
        }

        public ControlPacket(string sourceGuid, string targetGuid, CommandType command, long sequenceNumber)
            : this(sourceGuid, targetGuid, command)
        {
            this.sequence = sequenceNumber;
        }

        public ControlPacket(string sourceGuid, string targetGuid, CommandType command, byte[] payload)
            : this(sourceGuid, targetGuid, command)
        {
            this.payloadData = payload;
        }

        /// <summary>
        /// Parses both strings with Guid.TryParse and throws ArgumentException naming the side that
        /// failed. The source is checked first, so when both strings are malformed only the source
        /// error is reported.
        /// </summary>
        public ControlPacket(string sourceGuid, string targetGuid, CommandType command)
        {
            Guid srcGuid;
            bool success = Guid.TryParse(sourceGuid, out srcGuid);
            if (!success) throw new ArgumentException("Guid format error on source");
            this.sourceGuid = srcGuid.ToByteArray();
            Guid tgtGuid;
            success = Guid.TryParse(targetGuid, out tgtGuid);
            if (!success) throw new ArgumentException("Guid format error on target");
            this.targetGuid = tgtGuid.ToByteArray();
            this.command = (byte)command;
        }

        /// <summary>
        /// Stores the caller's arrays by reference, so later changes to them show up in GetBytes
        /// output. The sequence stays 0 unless it is set through Sequence or GetBytes(long).
        /// </summary>
        public ControlPacket(byte[] sourceGuid, byte[] targetGuid, CommandType command, byte[] payload)
        {
            if (!(sourceGuid != null && targetGuid != null && payload != null)) throw new ArgumentException("Guid or payload cannot be null");
            this.sourceGuid = sourceGuid;
            this.targetGuid = targetGuid;
            this.command = (byte)command;
            this.payloadData = payload;
        }
        #endregion

        #region INetworkPacket methods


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
            // BitConverter reads the 8 sequence octets in the host's byte order, which matches how
            // GetBytes writes them.
            sequence = BitConverter.ToInt64(packetBytes, sequenceHeaderIndex);
            byte[] targetId = new byte[16];
            Array.Copy(packetBytes, targetGuidHeaderIndex, targetId, 0, targetId.Length);
            this.targetGuid = targetId;
            this.command = packetBytes[commandHeaderIndex];


            // Extract payload if available
            if (packetBytes.Length > HeaderLengthInOctets)
            {
                // For a 52-octet input the payload is 52 - 42 = 10 octets, copied from offset 42.
                // An input of exactly 42 octets leaves payloadData as it was, which is null on a
                // fresh instance.
                this.payloadData = new byte[packetBytes.Length - HeaderLengthInOctets];
                Array.Copy(packetBytes, HeaderLengthInOctets, this.payloadData, 0, this.payloadData.Length);
            }
        }

        public byte[] GetBytes(long sequenceNumber)
        {
            this.sequence = sequenceNumber;
            return GetBytes();
        }

        public byte[] GetBytes()
        {
            // A null payload serializes as a bare header, so the result is at least 42 octets
            // long.
            int payloadLength = payloadData == null ? 0 : payloadData.Length;
            byte[] resultBytes = new byte[HeaderLengthInOctets + payloadLength];

            // Set packet id
            resultBytes[packetIdHeaderIndex] = PacketId;

            // Copy GUID
            Array.Copy(sourceGuid, 0, resultBytes, sourceGuidHeaderIndex, sourceGuid.Length);

            // Copy sequence
            byte[] sequenceBytes = BitConverter.GetBytes(sequence);
            // The sequence occupies offsets 17–24. With sequence 1 on a little-endian host, offset
            // 17 holds 0x01 and offsets 18–24 hold zero.
            Array.Copy(sequenceBytes, 0, resultBytes, sequenceHeaderIndex, sequenceBytes.Length);

            // Copy target GUID
            Array.Copy(targetGuid, 0, resultBytes, targetGuidHeaderIndex, targetGuid.Length);

            // Copy Command
            resultBytes[commandHeaderIndex] = command;

            // Copy data if there is any
            if (payloadLength > 0)
                Array.Copy(payloadData, 0, resultBytes, HeaderLengthInOctets, payloadData.Length);

            return resultBytes;
        }
        #endregion

        #region Command enumeration
        /// <summary>
        /// Backed by byte so that every value fits in the single command octet at offset 41.
        /// </summary>
        public enum CommandType : byte
        {
            RequestEnableRouting = 0,
            RequestDisableRouting = 1,
            Statistics = 2
        }
        #endregion
    }
}
