namespace SimpleUdpMediaClient.Packets
{
    /// <summary>
    /// Identifies a datagram by its first octet: each member carries the PacketId of its packet class.
    /// </summary>
    public enum NetworkPacketType : byte
    {
        MediaHeaderPacket = 0x00,
        MediaContinuationPacket = 0x01,
        ControlPacket = 0x02,
        PingPacket = 0x03
    }
}
