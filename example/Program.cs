/*
 * Runs an end-to-end check against a relay server given on the command line. Two clients with
 * fresh GUIDs connect to it, and the sender asks for a route to the receiver. Each file named
 * after the port is then sent as one uncompressed media item, and the accepted ones are kept in
 * send order. The receiver's media handler fills a list that Main shares through its lock. Main
 * waits on that list until as many items as accepted sends have arrived, or ten seconds pass. It
 * then matches each arrival to a file by sequence number and compares the bytes; the exit code is
 * 0 when all came back equal, 1 otherwise and 2 on bad usage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SimpleUdpMediaClient.Packets;

namespace SimpleUdpMediaClient.Example
{
    /// <summary>
    /// Sends files from one client to another through the relay server and checks that they come back whole.
    /// Usage: example SERVER_ADDRESS SERVER_PORT FILE...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments no socket is opened and the exit code is 2.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: example SERVER_ADDRESS SERVER_PORT FILE...");
                return 2;
            }
            string senderGuid = Guid.NewGuid().ToString(), receiverGuid = Guid.NewGuid().ToString();
            UdpMediaClientSocket sender = new UdpMediaClientSocket(args[0], int.Parse(args[1]), senderGuid);
            UdpMediaClientSocket receiver = new UdpMediaClientSocket(args[0], int.Parse(args[1]), receiverGuid);
            List<MediaPacket> received = new List<MediaPacket>();
            receiver.ControlPacketReceivedEvent += (s, c) => Console.WriteLine("control packet: {0} from {1} to {2}", c.Command, c.SourceGuid, c.TargetGuid);
            receiver.MediaPacketReceivedEvent += (s, m) =>
            {
                lock (received)
                {
                    received.Add(m);
                    // Wakes the wait in Main so it rechecks the count after each arrival.
                    Monitor.PulseAll(received);
                }
            };
            foreach (UdpMediaClientSocket client in new[] { sender, receiver })
            {
                client.SuspectedConnectionProblemEvent += s => Console.WriteLine("suspected connection problem");
                client.ConnectionFailedEvent += s => Console.WriteLine("connection failed");
                client.Connect();
            }
            Thread.Sleep(1000); // the first pings let the server learn both endpoints

            // The route from the sender's GUID to the receiver's is requested before any media is
            // sent.
            sender.SendRoutingRequest(senderGuid, receiverGuid, true);
            List<byte[]> accepted = new List<byte[]>();
            foreach (string file in args.Skip(2))
            {
                byte[] data = File.ReadAllBytes(file);
                MediaFormat format;
                // The extension without its dot is matched case-insensitively against the
                // MediaFormat names, so clip.opus gives Opus; a missing or unknown extension falls
                // back to H264.
                if (!Enum.TryParse(Path.GetExtension(file).TrimStart('.'), true, out format)) format = MediaFormat.H264;
                bool sent = sender.SendMedia(new MediaInformation(format, TransferCompression.None), data, data.Length);
                // Only accepted files are expected back, and their order in this list is what the
                // sequence check below relies on.
                if (sent) accepted.Add(data);
                Console.WriteLine("{0}: {1}", file, sent ? "accepted as " + format : "refused" + (data.Length == 0 ? " (empty)" : ""));
            }

            DateTime deadline = DateTime.Now.AddSeconds(10);
            MediaPacket[] arrived;
            lock (received)
            {
                while (received.Count < accepted.Count && DateTime.Now < deadline) Monitor.Wait(received, deadline - DateTime.Now);
                arrived = received.OrderBy(m => m.Sequence).ToArray(); // media arriving late must not change the list being read
            }
            bool allBack = arrived.Length == accepted.Count;
            foreach (MediaPacket m in arrived)
            {
                // Pairs sequence n with the nth accepted file: with files a, b and c where b is
                // refused, sequences 1 and 2 must equal a and c. A sequence outside 1 to the count
                // is counted unequal rather than indexing out of range.
                bool equal = m.Sequence >= 1 && m.Sequence <= accepted.Count && m.CompletePayloadData.SequenceEqual(accepted[(int)m.Sequence - 1]);
                allBack &= equal;
                Console.WriteLine("received media {0} from {1}: {2}, {3} bytes, {4}", m.Sequence, m.SenderGuid, m.PacketMediaInformation.Format, m.CompletePayloadData.Length, equal ? "equal to the file sent" : "NOT equal to the file sent");
            }
            sender.SendRoutingRequest(senderGuid, receiverGuid, false);
            Thread.Sleep(200);
            sender.Disconnect();
            receiver.Disconnect();
            Console.WriteLine(allBack ? "all files came back" : "not all files came back");
            return allBack ? 0 : 1;
        }
    }
}
