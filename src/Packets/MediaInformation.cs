namespace SimpleUdpMediaClient.Packets
{
    public class MediaInformation
    {
        /// <summary>
        /// Format of the media within a packet. Normally correspond to the content of the file.
        /// </summary>
        public MediaFormat Format { get; set; }
        
        /// <summary>
        /// Method of data payload tot he be relayed.
        /// </summary>
        public TransferCompression Compression { get; set; }

        /// <summary>
        /// Compound constructor with both format and compression.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="compression"></param>
        public MediaInformation(MediaFormat format, TransferCompression compression)
        {
            this.Format = format;
            this.Compression = compression;
        }

    }

    /// <summary>
    /// Values are sent as shorts at header offset 25, with H264 as 0. Reordering or inserting
    /// members changes what receivers decode.
    /// </summary>
    public enum MediaFormat : short { H264, Wav, Wma, Wmv, Speex, Opus, Jpg }

    /// <summary>
    /// Sent at header offset 27 as None = 0 and GZip = 1.
    /// </summary>
    public enum TransferCompression : short { None, GZip };
}
