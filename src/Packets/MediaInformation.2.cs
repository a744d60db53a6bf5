namespace SimpleUdpMediaClient.Packets
{
    public enum MediaFormat : short { H264, Wav, Wma, Wmv, Speex, Opus, Jpg }

    public enum TransferCompression : short { None, GZip };
}
