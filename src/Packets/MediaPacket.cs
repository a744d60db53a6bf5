using System;
using System.Linq;

namespace SimpleUdpMediaClient.Packets
{
    /// <summary>
    /// Class that represents an application level media packet, composed by a media packet header as well
    /// as 0 - N continuation packets.
    /// Normal usage of this class is with all media and continuation packets present on sender side, or header packet plus N continuation packets on
    /// receiver side.
    /// </summary>
    public class MediaPacket
    {
        #region Private members

        private MediaInformation mediaInformation;

        private DateTime initializationTime;

        private byte[] completePayloadData;

        private Guid userGuid;

        private int originatingDataLength;

        /// <summary>
        /// Indicates if this instance was constructed from subpackets (or needs to blow up later into subpackets).
        /// </summary>
        private bool constructedFromSubpackets = false;

        /// <summary>
        /// Holds optional header packet when this instance is constructed from subpackets.
        /// </summary>
        private MediaHeaderPacket headerPacket = null;
        
        private int totalPacketCount;

        /// <summary>
        /// Holds optional packets when this instance is constructed from subpackets.
        /// </summary>
        private MediaContinuationPacket[] continuationPackets;

        /// <summary>
        /// True by default because an instance built for sending has nothing to wait for;
        /// AddContinuationPacket then returns true at once.
        /// </summary>
        private bool hasAllContinuationPackets = true;

        private bool payloadLengthMismatched = false;

        private long sequence;

        #endregion

        #region Public accessors

        public int OriginatingDataLength
        {
            get
            {
                return originatingDataLength;
            }
        }

        public long Sequence
        {
            get
            {
                return sequence;
            }
            set
            {
                sequence = value;
            }
        }

        public bool HasAllContinuationPackets
        {
            get
            {
                return hasAllContinuationPackets;
            }
        }

        public bool PayloadLengthMismatched
        {
            get
            {
                return payloadLengthMismatched;
            }
        }
               
        /// <summary>
        /// Guid.ToString gives the same lowercase hyphenated form as the packets' SourceGuid, which
        /// AddHeaderPacket relies on for its string comparison.
        /// </summary>
        public string SenderGuid
        {
            get
            {
                return userGuid.ToString();
            }
        }

        public DateTime InitializationTime
        {
            get
            {
                return initializationTime;
            }
        }

        /// <summary>
        /// Gets the continuous reconstructed payload.
        /// </summary>
        public byte[] CompletePayloadData
        {
            get
            {
                return completePayloadData;
            }
        }

        public MediaInformation PacketMediaInformation
        {
            get
            {
                return mediaInformation;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a complete media packet ready for transmission.
        /// </summary>
        /// <param name="mediaInfo"></param>
        /// <param name="mediaPayload"></param>
        /// <param name="guid"></param>
        public MediaPacket(MediaInformation mediaInfo, byte[] mediaPayload, long sequenceNumber, string guid)
            : this(mediaInfo, mediaPayload, guid)
        {
            this.sequence = sequenceNumber;
        }


        /// <summary>
        /// Constructs a complete media packet ready for transmission.
        /// </summary>
        /// <param name="mediaInfo"></param>
        /// <param name="mediaPayload"></param>
        /// <param name="guid"></param>
        /// <param name="originatingLength"></param>
        public MediaPacket(MediaInformation mediaInfo, byte[] mediaPayload, string guid, int originatingLength, long sequenceNumber)
            : this(mediaInfo, mediaPayload, guid, originatingLength)
        {
            this.sequence = sequenceNumber;
        }

        /// <summary>
        /// Constructs a complete media packet ready for transmission.
        /// </summary>
        /// <param name="mediaInfo"></param>
        /// <param name="mediaPayload"></param>
        /// <param name="guid"></param>
        /// <param name="originatingLength"></param>
        public MediaPacket(MediaInformation mediaInfo, byte[] mediaPayload, string guid, int originatingLength)
            : this(mediaInfo, mediaPayload, guid)
        {
            this.originatingDataLength = originatingLength;
        }

        /// <summary>
        /// Constructs a complete media packet ready for transmission. If mediaInfo, mediaPayload, or guid are null or empty,
        /// an exception is thrown. Also, if guid cannot be converted into Guid object, an exception is also thrown.
        /// </summary>
        /// <param name="mediaInfo"></param>
        /// <param name="mediaPayload"></param>
        /// <param name="guid"></param>
        public MediaPacket(MediaInformation mediaInfo, byte[] mediaPayload, string guid)
        {
            // An empty payload array passes this check. The payload array is kept by reference,
            // not copied.
            if (!(mediaInfo != null && mediaPayload != null && guid != null && guid.Length > 0)) throw new ArgumentException("Null or empty parameters");
            initializationTime = DateTime.Now;
            this.mediaInformation = mediaInfo;
            this.completePayloadData = mediaPayload;
            bool success = Guid.TryParse(guid, out userGuid);
            if (!success) throw new ArgumentException("Guid format error");
        }


        /// <summary>
        /// This method constructs a MediaPacket from the header packet. The payload length is defined by the header.
        /// </summary>
        /// <param name="newHeaderPacket"></param>
        public MediaPacket(MediaHeaderPacket newHeaderPacket)
        {
            // SourceGuid is never null but is "" when the GUID is not 16 bytes, so the Length test
            // is what rejects it. A header must carry at least one payload byte.
            if (!(newHeaderPacket != null && newHeaderPacket.SourceGuid != null && newHeaderPacket.SourceGuid.Length > 0 && newHeaderPacket.PayloadData != null && newHeaderPacket.PayloadData.Length > 0)) 
                throw new ArgumentException("Header is null of faulted");
            if (!IsConsistentLength(newHeaderPacket.PayloadData.Length, newHeaderPacket.TotalPacketCount, newHeaderPacket.TotalPayloadDataLength))
                throw new ArgumentException("Header packet count or payload length is inconsistent");
            
            constructedFromSubpackets = true;
            headerPacket = newHeaderPacket;
            totalPacketCount = newHeaderPacket.TotalPacketCount;
            this.userGuid = new Guid(newHeaderPacket.SourceGuid);
            this.sequence = newHeaderPacket.Sequence;
            this.originatingDataLength = newHeaderPacket.OriginatingDataLength;
            // For more than one packet, the full buffer is allocated now and filled only once
            // every continuation has arrived.
            if (newHeaderPacket.TotalPacketCount > 1)
            {
                hasAllContinuationPackets = false;
                continuationPackets = new MediaContinuationPacket[totalPacketCount - 1];
                completePayloadData = new byte[newHeaderPacket.TotalPayloadDataLength];
                
            }
            else
            {
                hasAllContinuationPackets = true;
                // A single-packet media payload shares the header's array rather than copying it.
                completePayloadData = headerPacket.PayloadData;
            }
            mediaInformation = new MediaInformation((MediaFormat)newHeaderPacket.MediaFormat, (TransferCompression)newHeaderPacket.MediaTransferCompression);

        }

        /// <summary>
        /// This class constructs a MediaPacket from a lone continuation packet. This is suitable for UDP client to stream receiver as is and let this class accumulate
        /// payload length when they arrive.
        /// </summary>
        /// <param name="oneContinuationPacket"></param>
        public MediaPacket(MediaContinuationPacket oneContinuationPacket)
        {
            // Built ahead of the header, this instance has null mediaInformation and
            // completePayloadData until AddHeaderPacket succeeds.
            if (!(oneContinuationPacket != null && oneContinuationPacket.PayloadData != null && oneContinuationPacket.PayloadData.Length > 0))
                throw new ArgumentException("Packet cannot be null");
            // A continuation implies a header plus at least one continuation, so a total below 2
            // cannot be valid.
            if (oneContinuationPacket.TotalPacketCount < 2 || oneContinuationPacket.PacketNumber < 1)
                throw new ArgumentException("Packet is faulted");

            constructedFromSubpackets = true;
            hasAllContinuationPackets = false;
            totalPacketCount = oneContinuationPacket.TotalPacketCount;
            userGuid = new Guid(oneContinuationPacket.SourceGuid);
            sequence = oneContinuationPacket.Sequence;
            continuationPackets = new MediaContinuationPacket[totalPacketCount - 1];
            // Number n goes to index n - 1. For a total of 4 the array has 3 slots for numbers
            // 1-3, and number 4 is rejected.
            if (oneContinuationPacket.PacketNumber - 1 < continuationPackets.Length)
                continuationPackets[oneContinuationPacket.PacketNumber - 1] = oneContinuationPacket;
            else
                throw new ArgumentException("Packet is faulted");
        }

        /// <summary>
        /// This method is suitable to be invoked when the MediaPacket object is constructed by means of media packets;
        /// it makes the packet object transit from any state to constructed from subpackets state. Payload length is also defined by the header packet.
        /// </summary>
        /// <param name="newHeaderPacket"></param>
        public bool AddHeaderPacket(MediaHeaderPacket newHeaderPacket)
        {
            // A second header is ignored without validation; the current completeness is returned.
            if (headerPacket != null) return hasAllContinuationPackets; // We already have a header so there's not much we can do here.
            if (newHeaderPacket == null || newHeaderPacket.PayloadData == null) throw new ArgumentException("Header cannot be null");
            if (newHeaderPacket.PayloadData.Length == 0) throw new ArgumentException("Header must have payload");
            if (newHeaderPacket.Sequence != this.sequence) throw new ArgumentException("Header sequence number mismatch");
            // Compared as strings; both sides come from Guid.ToString.
            if (newHeaderPacket.SourceGuid != SenderGuid) throw new ArgumentException("Header GUID mismatch");
            if (!IsConsistentLength(newHeaderPacket.PayloadData.Length, newHeaderPacket.TotalPacketCount, newHeaderPacket.TotalPayloadDataLength))
                throw new ArgumentException("Header packet count or payload length is inconsistent");
            headerPacket = newHeaderPacket;
            this.mediaInformation = new MediaInformation((MediaFormat)newHeaderPacket.MediaFormat, (TransferCompression)newHeaderPacket.MediaTransferCompression);
            this.originatingDataLength = newHeaderPacket.OriginatingDataLength;
            // CheckHasAllSubpackets below reads continuationPackets, which only the subpacket
            // constructors and GetAllTransmissionPackets allocate.
            completePayloadData = new byte[headerPacket.TotalPayloadDataLength];
            CheckHasAllSubpackets();
            if (hasAllContinuationPackets) ConcatenatePayloadFromSubpackets();
            return hasAllContinuationPackets;
        }

        /// <summary>
        /// This method is suitable to be invoked when the MediaPacket object is constructed by means of media packets;
        /// it makes the packet object transit from any state to constructed from subpackets state.
        /// </summary>
        /// <param name="continuationPacket"></param>
        public bool AddContinuationPacket(MediaContinuationPacket continuationPacket)
        {
            if (hasAllContinuationPackets) return true; // We already have all continuation packets, no use to continue.
            if (!constructedFromSubpackets) 
                throw new NotSupportedException("Instance not constructed from subpackets");

            // Matching is by sequence only. A repeated PacketNumber replaces the stored packet, so
            // the last copy received wins.
            if (continuationPacket != null && continuationPacket.Sequence == this.Sequence && continuationPacket.PacketNumber >= 1 && continuationPacket.PacketNumber - 1 < continuationPackets.Length)
                continuationPackets[continuationPacket.PacketNumber-1] = continuationPacket;
            else
                throw new ArgumentException("Segment null, sequence number misnatched or packet number incorrect");

            // Without a header the total length is unknown, so continuations are only stored until
            // one arrives.
            if (headerPacket == null) return false; // no header to perform comparisons with right now
            CheckHasAllSubpackets();
            if (hasAllContinuationPackets) ConcatenatePayloadFromSubpackets();
            return hasAllContinuationPackets;
        }

        /// <summary>
        /// Checks that the announced total payload length can be carried by the announced number of packets,
        /// given that each continuation packet carries at least one octet and at most the header payload length
        /// plus the difference between header sizes.
        /// </summary>
        private static bool IsConsistentLength(int headerPayloadLength, int packetCount, int totalPayloadLength)
        {
            // Example: header payload 1000 and count 3 give a continuation capacity of 1008, so
            // the remaining length must be 2-2016 and the total 1002-3016.
            if (packetCount < 1 || totalPayloadLength < headerPayloadLength) return false;
            // Computed in long because continuationCount * continuationCapacity can exceed int for
            // large announced counts.
            long continuationCount = (long)packetCount - 1;
            long remainingLength = (long)totalPayloadLength - headerPayloadLength;
            // 41 - 33 = 8. For the same MTU, a continuation carries 8 more payload bytes than the
            // header does.
            long continuationCapacity = (long)headerPayloadLength + (MediaHeaderPacket.HeaderLengthInOctets - MediaContinuationPacket.HeaderLengthInOctets);
            return continuationCount <= remainingLength && remainingLength <= continuationCount * continuationCapacity;
        }

        private void CheckHasAllSubpackets()
        {
            bool all = true;
            foreach (MediaContinuationPacket packet in continuationPackets)
            {
                if (packet == null)
                {
                    all = false;
                    break;
                }
            }
            hasAllContinuationPackets = all;
        }

        private void ConcatenatePayloadFromSubpackets()
        {
            // copiedLength counts every payload byte, including skipped ones, while
            // continuationIndex is the write offset. Any difference from the announced total sets
            // the mismatch flag.
            int copiedLength = 0;
            int continuationIndex = 0;

            // Header packet is packet number ZERO in payload concatenation
            copiedLength += headerPacket.PayloadData.Length;
            // IsConsistentLength guaranteed the total is at least the header payload, so this copy
            // fits at offset 0.
            Array.Copy(headerPacket.PayloadData, 0, completePayloadData, continuationIndex, headerPacket.PayloadData.Length);
            continuationIndex += headerPacket.PayloadData.Length;
            
            // Then the rest of the continuation
            for (int i = 0; i < continuationPackets.Length; i++)
            {
                // A continuation that would overrun the buffer is skipped whole, not truncated,
                // but its length still counts toward the mismatch check.
                if (continuationPackets[i].PayloadData != null && completePayloadData.Length - continuationIndex >= continuationPackets[i].PayloadData.Length)
                {
                    Array.Copy(continuationPackets[i].PayloadData, 0, completePayloadData, continuationIndex, continuationPackets[i].PayloadData.Length);
                    continuationIndex += continuationPackets[i].PayloadData.Length;
                    copiedLength += continuationPackets[i].PayloadData.Length;
                }
                else
                    copiedLength += continuationPackets[i].PayloadData.Length;
            }
            // Once set the flag is never cleared. Skipped regions of completePayloadData stay
            // zero.
            if (copiedLength != completePayloadData.Length)
                payloadLengthMismatched = true;
        }
        #endregion

        /// <summary>
        /// This method solely produces all transmission packets from this media packet (header + N continuation).
        /// For this method to function properly, the media packet must be instantiated with complete payload data set and with source guid, favoring
        /// the MediaPacket.MediaPacket(MediaInformation, byte[], string) over others.
        /// </summary>
        /// <param name="mtu"></param>
        /// <returns></returns>
        public INetworkPacket[] GetAllTransmissionPackets(int mtu)
        {
            // At the minimum MTU of 100, the header carries 59 payload bytes and each continuation
            // carries 67.
            if (mtu < 100) throw new ArgumentException("MTU too low."); // Not worth sending headers alone, so not so much to consider < 100.

            INetworkPacket[] packetList = null;
            // Sender instances never set constructedFromSubpackets, so every call rebuilds all
            // packets from the current payload and sequence.
            if (!constructedFromSubpackets) // ...this means the packets hasn't been created yet, but we can create it
            {
                // Example: MTU 1000 and a payload of 5000 give header data 959 and continuation
                // data 967. That leaves 4041 bytes, ceil(4041 / 967) = 5 continuations and 6
                // packets in total, with the last carrying 173 bytes.
                int headerDataLength = mtu - MediaHeaderPacket.HeaderLengthInOctets;
                int continuationDataLength = mtu - MediaContinuationPacket.HeaderLengthInOctets;
                int remainingPayloadLength = completePayloadData.Length - headerDataLength; //just means whatever outlives headerDataLength
                int numberOfContinuationPackets = (int)Math.Ceiling(remainingPayloadLength / (continuationDataLength * 1d));
                byte[] headerPayload;
                if (remainingPayloadLength <= 0) // means it fits in header alone
                {
                    totalPacketCount = 1;
                    // The header alone carries the whole payload, possibly fewer bytes than
                    // headerDataLength, and the continuation array has length 0.
                    headerPayload = completePayloadData;
                }
                else
                {
                    totalPacketCount = 1 + numberOfContinuationPackets;
                    headerPayload = new byte[headerDataLength];
                    Array.Copy(completePayloadData, 0, headerPayload, 0, headerPayload.Length);
                }
                
                packetList = new INetworkPacket[totalPacketCount];
                continuationPackets = new MediaContinuationPacket[totalPacketCount - 1];
                // The header announces the full payload length, which receivers use to size their
                // reassembly buffer.
                headerPacket = new MediaHeaderPacket(userGuid.ToByteArray(), (short)mediaInformation.Format, (short)mediaInformation.Compression, totalPacketCount, completePayloadData.Length, originatingDataLength, headerPayload, sequence);
                packetList[0] = headerPacket;
                for (int i = 1; i < totalPacketCount; i++)
                {
                    int payloadOffset = headerDataLength + ((i - 1) * continuationDataLength);
                    int payloadRemainingLength = completePayloadData.Length - payloadOffset;
                    byte[] continuationPayload;
                    // Only the last continuation can be shorter than continuationDataLength.
                    if (payloadRemainingLength < continuationDataLength)
                        continuationPayload = new byte[payloadRemainingLength];
                    else
                        continuationPayload = new byte[continuationDataLength];

                    Array.Copy(completePayloadData, payloadOffset, continuationPayload, 0, continuationPayload.Length);
                    // Continuations are numbered 1 to total - 1; the header is implicitly number
                    // 0.
                    MediaContinuationPacket continuationPacket = new MediaContinuationPacket(userGuid.ToByteArray(), i, totalPacketCount, continuationPayload, sequence);
                    packetList[i] = continuationPacket;
                    continuationPackets[i - 1] = continuationPacket; // entries in continuation packets skip header packet.
                }
            }
            // When constructed from subpackets, the packet list is only available once all continuation packets are present
            if (constructedFromSubpackets && hasAllContinuationPackets)
            {
                // Reuses the received packet objects, so their sizes stay as received whatever mtu
                // is passed. Receiver instances return null until every continuation is present.
                packetList = new INetworkPacket[totalPacketCount];
                packetList[0] = headerPacket;
                Array.Copy(continuationPackets, 0, packetList, 1, continuationPackets.Length);
            }
            return packetList;
        }
    }
}
