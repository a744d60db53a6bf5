// Stand-in for the media relay server, which cannot be had here: it learns client endpoints, echoes and sends pings,
// keeps the routes that control packets ask for and relays media along them, so that the client can be run and tested.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SimpleUdpMediaClient.Packets;

namespace SimpleUdpMediaClient.RelayServer
{
    public class RelayServer
    {
        #region Private members

        private readonly string serverGuid = Guid.NewGuid().ToString();

        private readonly Dictionary<string, IPEndPoint> clients = new Dictionary<string, IPEndPoint>();

        private readonly HashSet<KeyValuePair<string, string>> routes = new HashSet<KeyValuePair<string, string>>();

        private UdpClient udp;

        private Thread receiveThread;

        #endregion

        /// <summary>
        /// Port the server listens on, known once started (0 asks for any free port).
        /// </summary>
        public int Port { get; private set; }

        public RelayServer(int port)
        {
            this.Port = port;
        }

        public void Start()
        {
            this.udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, this.Port));
            this.Port = ((IPEndPoint)this.udp.Client.LocalEndPoint).Port;
            this.receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
            this.receiveThread.Start();
            Console.WriteLine("relay server {0} listening on 127.0.0.1:{1}", this.serverGuid, this.Port);
        }

        public void Stop()
        {
            this.udp.Close();
            this.receiveThread.Join(1000);
        }

        private void ReceiveLoop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try
                {
                    data = this.udp.Receive(ref remote);
                }
                catch (Exception)
                {
                    return; // socket closed by Stop
                }
                try
                {
                    Handle(data, remote);
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("dropped datagram from {0}: {1}", remote, e.Message);
                }
            }
        }

        private void Handle(byte[] data, IPEndPoint remote)
        {
            switch (data.Length == 0 ? -1 : data[0])
            {
                case PingPacket.PacketId:
                    PingPacket ping = new PingPacket();
                    ping.FromBytes(data);
                    if (ping.SourceGuid == this.serverGuid)
                    {
                        Console.WriteLine("ping {0} answered by {1}", ping.Sequence, remote);
                        return;
                    }
                    Learn(ping.SourceGuid, remote);
                    Send(data, remote);
                    Send(new PingPacket(this.serverGuid, ping.Sequence).GetBytes(), remote);
                    Console.WriteLine("ping {0} from {1} echoed", ping.Sequence, ping.SourceGuid);
                    break;
                case ControlPacket.PacketId:
                    ControlPacket control = new ControlPacket();
                    control.FromBytes(data);
                    Learn(control.SourceGuid, remote);
                    KeyValuePair<string, string> route = new KeyValuePair<string, string>(control.SourceGuid, control.TargetGuid);
                    if (control.Command == ControlPacket.CommandType.RequestEnableRouting) this.routes.Add(route);
                    else if (control.Command == ControlPacket.CommandType.RequestDisableRouting) this.routes.Remove(route);
                    Console.WriteLine("control {0} from {1} to {2}", control.Command, control.SourceGuid, control.TargetGuid);
                    IPEndPoint target;
                    if (this.clients.TryGetValue(control.TargetGuid, out target)) Send(data, target);
                    break;
                case MediaHeaderPacket.PacketId:
                    MediaHeaderPacket header = new MediaHeaderPacket();
                    header.FromBytes(data);
                    Relay(header.SourceGuid, header.Sequence, data, remote);
                    break;
                case MediaContinuationPacket.PacketId:
                    MediaContinuationPacket continuation = new MediaContinuationPacket();
                    continuation.FromBytes(data);
                    Relay(continuation.SourceGuid, continuation.Sequence, data, remote);
                    break;
                default:
                    throw new ArgumentException("Unknown packet type.");
            }
        }

        private void Relay(string sourceGuid, long sequence, byte[] data, IPEndPoint remote)
        {
            Learn(sourceGuid, remote);
            foreach (KeyValuePair<string, string> route in this.routes)
            {
                IPEndPoint target;
                if (route.Key == sourceGuid && this.clients.TryGetValue(route.Value, out target))
                {
                    Send(data, target);
                    Console.WriteLine("media {0} packet from {1} relayed to {2}", sequence, sourceGuid, route.Value);
                }
            }
        }

        private void Learn(string clientGuid, IPEndPoint remote)
        {
            this.clients[clientGuid] = new IPEndPoint(remote.Address, remote.Port);
        }

        private void Send(byte[] data, IPEndPoint target)
        {
            this.udp.Send(data, data.Length, target);
        }
    }
}
