/*
 * Contract for packets that turn into bytes, with or without a sequence number, and parse back
 * from them.
 */
namespace SimpleUdpMediaClient.Packets
{
    public interface INetworkPacket
    {
        byte[] GetBytes(long sequence);

        byte[] GetBytes();

        void FromBytes(byte[] packetBytes);
    }
}
