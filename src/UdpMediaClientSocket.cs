/*
 * Keeps a UDP link to one server endpoint and moves media, control and ping packets over it on
 * dedicated threads. Connect binds the socket, resets counters and queues, then starts four
 * threads and a ping timer. Disconnect and every socket failure go through Disable, which unhooks
 * the completion handlers, aborts the threads and disposes the socket. Outgoing media goes from
 * SendMedia through a small media queue to a parser thread, which numbers each item and splits it
 * by MTU onto the shared packet queue. A send thread drains that queue one packet at a time, and a
 * receive thread keeps exactly one receive posted. Each received datagram is dispatched by its
 * first byte, media fragments are rebuilt in a dictionary keyed by sequence, and finished items go
 * to a publish thread that raises the media event.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using SimpleUdpMediaClient.Collections;
using SimpleUdpMediaClient.Packets;
using System.Net;
using System.Collections.Generic;

namespace SimpleUdpMediaClient
{
    /// <summary>
    /// Handlers run on whichever thread raises them: the publish thread for media, the receive
    /// completion path for control packets and ping lag, and the timer or the loops for failures.
    /// </summary>
    public delegate void MediaPacketReceived(object sender, MediaPacket p);
    public delegate void ControlPacketReceived(object sender, ControlPacket c);
    public delegate void SuspectedConnectionProblem(object sender);
    public delegate void ConnectionFailed(object sender);

    public class UdpMediaClientSocket
    {
        //constants
        private int incomingMediaListSizeLimit = 15;

        /// <summary>
        /// Size limit passed to GetAllTransmissionPackets when outgoing media is split; only the
        /// networkMtu constructor overloads change it.
        /// </summary>
        private int mtu = 1024;
        /// <summary>
        /// Length of the single buffer that every receive reuses; each datagram is copied out of it
        /// before the next receive is posted.
        /// </summary>
        private int receiveBufferLength = 4096;

        /// <summary>
        /// How long the send loop waits for a completion before it replaces the send event args;
        /// the receive loop waits with no limit.
        /// </summary>
        private int socketTimeoutMilliseconds = 1000;
        public int SocketTimeoutMilliseconds
        {
            get { return socketTimeoutMilliseconds; }
            set { socketTimeoutMilliseconds = value; }
        }

        //parameters
        private string address = "127.0.0.1";

        /// <summary>
        /// True only when a constructor supplied a local port; otherwise the socket binds to port 0
        /// and localPort is overwritten with the port the system picked.
        /// </summary>
        private bool localPortSet = false;
        private int localPort = 8901;
        /// <summary>
        /// Destination of every send, and also the port an incoming datagram must come from to be
        /// accepted.
        /// </summary>
        private int remotePort = 15103;

        /// <summary>
        /// Timer period; the first tick comes 500 ms after SetActive.
        /// </summary>
        private int pingIntervalMilliSeconds = 2000;
        /// <summary>
        /// When a reply still leaves more than this many pings unanswered,
        /// SuspectedConnectionProblemEvent is raised.
        /// </summary>
        private int pingWarningWindowSize = 30;
        /// <summary>
        /// Pings that the outgoing queue refused in a row; it is reset by a successful offer or
        /// after a warning.
        /// </summary>
        private int consecutivePingSendFailureCount = 0;
        /// <summary>
        /// After 20 refusals in a row one warning fires and the count starts again.
        /// </summary>
        private int consecutivePingWarningCountLimit = 20;
        /// <summary>
        /// The timer fails the link when pingSequence - lastPingResponseSequence exceeds this. With
        /// 20 and no replies, tick k sees a gap of k, so tick 21 fails after 20 pings were sent:
        /// 500 + 20 * 2000 = 40.5 s after Connect.
        /// </summary>
        private int consecutivePingLostCountFailureLimit = 20;

        //queues
        private BlockingQueue<INetworkPacket> outgoingPacketQueue;
        /// <summary>
        /// Holds media that has not been split yet, capacity 10. SendMedia returns false when Offer
        /// refuses an item.
        /// </summary>
        private BlockingQueue<MediaPacket> outgoingMediaQueue;


        //dictionary for pairing media packets        
        private Dictionary<long, MediaPacket> incomingMediaDictionary;
        /// <summary>
        /// Finished incoming media waiting for the publish thread; the partial items sit in
        /// incomingMediaDictionary. Offer's result is ignored, so an item the queue refuses is not
        /// kept anywhere.
        /// </summary>
        private BlockingQueue<MediaPacket> incomingMediaQueue;

        //events
        public MediaPacketReceived MediaPacketReceivedEvent;
        /// <summary>
        /// Raised only for control packets from the server endpoint whose source and target guids
        /// are non-empty and whose sequence is at least minSequence.
        /// </summary>
        public ControlPacketReceived ControlPacketReceivedEvent;
        /// <summary>
        /// Raised both when ping replies lag and when the outgoing queue keeps refusing pings.
        /// </summary>
        public SuspectedConnectionProblem SuspectedConnectionProblemEvent;
        /// <summary>
        /// Raised after Disable when a send or receive fails, the socket is disposed, or too many
        /// pings go unanswered; faulted is set before it.
        /// </summary>
        public ConnectionFailed ConnectionFailedEvent;

        //state

        private string guid;
        private Socket socket;
        /// <summary>
        /// Lowest sequence accepted on incoming packets, and the starting value of the outgoing
        /// counters.
        /// </summary>
        private long minSequence = 1;

        //-handled on sender thread
        private long controlSequence;
        /// <summary>
        /// Reset only on the first Connect, so media numbering carries on across a Disconnect and
        /// Connect pair.
        /// </summary>
        private long mediaSequence;
        /// <summary>
        /// Number the next ping will carry, one past the last ping sent; replies above pingSequence
        /// - 1 are ignored because of this.
        /// </summary>
        private long pingSequence;

        //-handled on receiver thread
        private long lastPingResponseSequence = 0;
        /// <summary>
        /// Highest sequence of any finished incoming media item; the cleanup measures age against
        /// it.
        /// </summary>
        private long lastIncomingMediaSequence = 0;
        /// <summary>
        /// Partial items more than 6 sequences older than the newest finished item are dropped by
        /// the cleanup.
        /// </summary>
        private long mediaSequenceExpungeTreshold = 6;

        private bool faulted = false;
        public bool IsFaulted
        {
            get { return faulted; }
        }

        /// <summary>
        /// Set inside InitializeVariables and cleared first in Disable; every loop checks it on
        /// each pass.
        /// </summary>
        private bool enabled = false;
        public bool IsEnabled
        {
            get { return enabled; }
        }

        /// <summary>
        /// True until the first Connect, which is the only time mediaSequence is reset.
        /// </summary>
        private bool coldStart = true;

        //synchronization primitives
        private ManualResetEvent socketSendDone;
        /// <summary>
        /// Each event is reset before an operation and set by its completion handler. The loops
        /// block on them, so only one send and one receive are outstanding at a time.
        /// </summary>
        private ManualResetEvent socketReceiveDone;

        //threading components
        private Thread receiverThread;
        private Thread sendThread;
        private Thread outgoingParserThread;
        private Thread incomingMediaPublishThread;

        //timing components
        private Timer pingTimer;

        //socket event args
        private SocketAsyncEventArgs socketSendEventArgs;
        /// <summary>
        /// Each loop reuses one instance; a send that times out is given a fresh one.
        /// </summary>
        private SocketAsyncEventArgs socketReceiveEventArgs;

        //concurrency
        private object operationLock;

        /// <summary>
        /// Every constructor chains down to the three-argument one, which sets address, port, guid
        /// and the lock, and each overload adds one setting. Nothing touches the network until
        /// Connect.
        /// </summary>
        public UdpMediaClientSocket(string serverIpAddress, int serverPort, int localPort, string clientGuid, int networkMtu, int timeOutMillis)
            : this(serverIpAddress, serverPort, localPort, clientGuid, networkMtu)
        {
            this.socketTimeoutMilliseconds = timeOutMillis;
        }

        public UdpMediaClientSocket(string serverIpAddress, int serverPort, int localPort, string clientGuid, int networkMtu)
            : this(serverIpAddress, serverPort, clientGuid, networkMtu)
        {
            this.localPort = localPort;
            this.localPortSet = true;
        }

        public UdpMediaClientSocket(string serverIpAddress, int serverPort, string clientGuid, int networkMtu)
            : this(serverIpAddress, serverPort, clientGuid)
        {
            this.mtu = networkMtu;
        }

        public UdpMediaClientSocket(string serverIpAddress, int serverPort, string clientGuid)
        {
            // Must parse with IPAddress.Parse at Connect. Incoming packets are accepted only when
            // the sender's address string equals this text exactly.
            this.address = serverIpAddress;
            this.remotePort = serverPort;
            this.guid = clientGuid;
            this.operationLock = new object();
        }

        /// <summary>
        /// Sets only the failure limit; the MTU and local port keep their defaults.
        /// </summary>
        public UdpMediaClientSocket(int pingLossLimit, string serverIpAddress, int serverPort, string clientGuid)
            : this(serverIpAddress, serverPort, clientGuid)
        {
            this.consecutivePingLostCountFailureLimit = pingLossLimit;
        }

        //client close functionality
        public void Disconnect()
        {
            // Takes the same path as an internal failure, except that faulted stays false and no
            // event is raised.
            Disable();
        }

        //client connect functionality
        public void Connect()
        {
            // The lock serializes Connect with Disable and the send methods; a Connect while
            // already enabled does nothing.
            Monitor.Enter(operationLock);
            try
            {
                if (!enabled)
                {
                    // The order matters: the socket must exist and InitializeVariables must set
                    // enabled before SetActive starts the loops, which stop at once if enabled is
                    // false.
                    InitializeUnderlayingSocket();
                    InitializeVariables();
                    SetActive();
                }
            }
            finally
            {
                Monitor.Exit(operationLock);
            }
        }

        private void Disable()
        {
            // Takes the same lock as Connect, so a teardown and a restart cannot interleave.
            Monitor.Enter(operationLock);
            try
            {
                if (enabled)
                {
                    // Cleared first, so any loop that reaches its condition stops and a second
                    // Disable from another failure path does nothing.
                    enabled = false;
                    // Unhooked before the threads go, so later completions on these event args no
                    // longer reach the handlers.
                    socketReceiveEventArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(ReceiveFinishedHandler);
                    socketSendEventArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(SendFinishedHandler);
                    pingTimer.Dispose();
                    // Each abort has its own try, so a failure on one thread does not skip the
                    // others or the socket disposal.
                    try
                    {
                        if (outgoingParserThread != null) outgoingParserThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        if (incomingMediaPublishThread != null) incomingMediaPublishThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        if (receiverThread != null) receiverThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        if (sendThread != null) sendThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                    if (socket != null) socket.Dispose();
                }
            }
            finally
            {
                Monitor.Exit(operationLock);
            }
        }

        /// <summary>
        /// Runs on every Connect. Queues, wait handles and event args are recreated, so anything
        /// left in the old queues is discarded.
        /// </summary>
        private void InitializeVariables()
        {
            pingSequence = minSequence;
            lastPingResponseSequence = 0;
            if (coldStart) mediaSequence = minSequence;
            controlSequence = minSequence;
            faulted = false;
            enabled = true;
            coldStart = false;
            // The outgoing queue holds 40 packets, shared by media fragments, pings and control
            // packets.
            outgoingPacketQueue = new BlockingQueue<INetworkPacket>(40);
            outgoingMediaQueue = new BlockingQueue<MediaPacket>(10);

            incomingMediaQueue = new BlockingQueue<MediaPacket>(10);
            incomingMediaDictionary = new Dictionary<long, MediaPacket>();

            socketSendDone = new ManualResetEvent(false);
            socketReceiveDone = new ManualResetEvent(false);

            InitializeNewSocketReceiveEventArgs();
            InitializeNewSocketSendEventArgs();
        }

        /// <summary>
        /// Starts four threads and the ping timer; the timer's first tick comes after 500 ms and
        /// then every pingIntervalMilliSeconds.
        /// </summary>
        private void SetActive()
        {
            receiverThread = new Thread(new ThreadStart(SocketReceiveLoop));
            incomingMediaPublishThread = new Thread(new ThreadStart(IncomingMediaPublishLoop));
            sendThread = new Thread(new ThreadStart(SocketSendLoop));
            outgoingParserThread = new Thread(new ThreadStart(OutgoingMediaParseLoop));
            receiverThread.Start();
            incomingMediaPublishThread.Start();
            sendThread.Start();
            outgoingParserThread.Start();
            pingTimer = new System.Threading.Timer(new TimerCallback(SendPingEventHandler), null, 500, pingIntervalMilliSeconds);
        }

        /// <summary>
        /// Used at setup and whenever a send completion does not arrive in time; the old instance
        /// is unhooked and disposed, and the next send uses the new one.
        /// </summary>
        private void InitializeNewSocketSendEventArgs()
        {
            if (socketSendEventArgs != null)
            {
                socketSendEventArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(SendFinishedHandler);
                socketSendEventArgs.Dispose();
            }
            socketSendEventArgs = new SocketAsyncEventArgs();
            // Every send goes to this single server endpoint.
            socketSendEventArgs.RemoteEndPoint = new IPEndPoint(IPAddress.Parse(address), remotePort);
            socketSendEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(SendFinishedHandler);
        }

        private void InitializeNewSocketReceiveEventArgs()
        {
            if (socketReceiveEventArgs != null)
            {
                socketReceiveEventArgs.Completed -= new EventHandler<SocketAsyncEventArgs>(ReceiveFinishedHandler);
                socketReceiveEventArgs.Dispose();
            }
            socketReceiveEventArgs = new SocketAsyncEventArgs();
            // A completed ReceiveFromAsync overwrites this with the sender's endpoint, and
            // IsFromServerEndPoint reads it from there.
            socketReceiveEventArgs.RemoteEndPoint = new IPEndPoint(IPAddress.Any, remotePort);
            socketReceiveEventArgs.SetBuffer(new byte[receiveBufferLength], 0, receiveBufferLength);
            socketReceiveEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveFinishedHandler);
        }


        /// <summary>
        /// IPv4 UDP only; the socket is bound to every local interface.
        /// </summary>
        private void InitializeUnderlayingSocket()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            if (localPortSet)
                socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
            else
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                // Reads back the port the system chose for a bind to port 0.
                localPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Returns false on null or empty data, when faulted or disabled, or when the media queue
        /// refuses. The sequence is not set here but later on the parser thread.
        /// </summary>
        public bool SendMedia(MediaInformation mediaInfo, byte[] mediaData, int mediaOriginalLength)
        {
            if (mediaInfo == null || mediaData == null || mediaData.Length == 0) return false;
            Monitor.Enter(operationLock);
            try
            {
                if (faulted || !enabled) return false;
                MediaPacket mp = new MediaPacket(mediaInfo, mediaData, guid, mediaOriginalLength);
                return outgoingMediaQueue.Offer(mp);
            }
            finally
            {
                Monitor.Exit(operationLock);
            }
        }

        /// <summary>
        /// Queues a routing enable or disable request for a pair of guids. Returns false on empty
        /// guids, when inactive, or when the outgoing queue refuses.
        /// </summary>
        public bool SendRoutingRequest(string fromGuid, string toGuid, bool enableRouting)
        {
            if (fromGuid == null || toGuid == null || fromGuid.Length <= 0 || toGuid.Length <= 0) return false;
            Monitor.Enter(operationLock);
            try
            {
                if (faulted || !enabled) return false;
                ControlPacket.CommandType command = ControlPacket.CommandType.RequestEnableRouting;
                if (!enableRouting) command = ControlPacket.CommandType.RequestDisableRouting;
                bool success = outgoingPacketQueue.Offer(new ControlPacket(fromGuid, toGuid, command, controlSequence));
                // Advances only when the packet was queued, so refusals leave no gap: with the
                // counter at 5, a queued request is sent as 5 and the counter moves to 6, while a
                // refused one leaves it at 5.
                if (success) controlSequence++;
                return success;
            }
            finally
            {
                Monitor.Exit(operationLock);
            }
        }

        /// <summary>
        /// Any send error ends the connection; a success releases the send loop for its next
        /// packet.
        /// </summary>
        private void SendFinishedHandler(object state, SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                faulted = true;
                Disable();
                if (ConnectionFailedEvent != null) ConnectionFailedEvent(this);
                return;
            }
            socketSendDone.Set();
        }

        /// <summary>
        /// Runs on the socket's completion thread, or on the pool when the receive finished at
        /// once.
        /// </summary>
        private void ReceiveFinishedHandler(object state, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                if (e != null && e.BytesTransferred > 0)
                {
                    // The bytes are copied because the same buffer is handed to the next receive.
                    byte[] handlerBytes = new byte[e.BytesTransferred];
                    Array.Copy(e.Buffer, e.Offset, handlerBytes, 0, handlerBytes.Length);
                    if (handlerBytes != null && handlerBytes.Length > 0)
                    {
                        // Datagrams whose first byte matches none of the four packet types are
                        // dropped.
                        switch (handlerBytes[0])
                        {
                            case (byte)NetworkPacketType.ControlPacket: HandleIncomingControlPacket(handlerBytes); break;
                            case (byte)NetworkPacketType.PingPacket: HandleIncomingPingResponse(handlerBytes); break;
                            case (byte)NetworkPacketType.MediaHeaderPacket: HandleIncomingMediaHeaderPacket(handlerBytes); break;
                            case (byte)NetworkPacketType.MediaContinuationPacket: HandleIncomingMediaContinuationPacket(handlerBytes); break;
                        }
                    }
                }
            }
            else
            {
                // Any receive error ends the connection.
                faulted = true;
                Disable();
                if (ConnectionFailedEvent != null) ConnectionFailedEvent(this);
                return;
            }
            // Reached also for empty or unknown datagrams, so the loop always posts its next
            // receive after a successful completion.
            socketReceiveDone.Set();
        }

        /// <summary>
        /// The header and continuation fragments of one item may arrive in either order; whichever
        /// comes first creates the dictionary entry, and ArgumentException drops only this
        /// datagram.
        /// </summary>
        private void HandleIncomingMediaHeaderPacket(byte[] data)
        {
            try
            {
                // The length check runs before parsing, and datagrams from any endpoint other than
                // the server are ignored.
                if (data.Length < MediaHeaderPacket.HeaderLengthInOctets || !IsFromServerEndPoint())
                {
                    return;
                }
                MediaHeaderPacket p = new MediaHeaderPacket();
                p.FromBytes(data);
                ///if packet is obsolete (sequence was expunged from dictionary) next step wil fail and recreate the thing...
                if (p.Sequence < minSequence)
                {
                    return;
                }
                MediaPacket m = null;
                if (incomingMediaDictionary.TryGetValue(p.Sequence, out m))
                {
                    if (m != null)
                    {
                        // A true result means the item is now complete, so it is published and
                        // removed from the dictionary.
                        if (m.AddHeaderPacket(p))
                        {
                            // Takes the maximum, so items that finish out of order never move the
                            // cleanup mark back.
                            if (m.Sequence > lastIncomingMediaSequence) lastIncomingMediaSequence = m.Sequence;
                            incomingMediaQueue.Offer(m);
                            incomingMediaDictionary.Remove(m.Sequence);
                        }
                    }
                }
                else
                {
                    // A header that already reports all its continuation packets is published at
                    // once and never enters the dictionary.
                    m = new MediaPacket(p);
                    if (m.HasAllContinuationPackets)
                    {
                        if (m.Sequence > lastIncomingMediaSequence) lastIncomingMediaSequence = m.Sequence;
                        incomingMediaQueue.Offer(m);
                    }
                    else incomingMediaDictionary.Add(m.Sequence, m);
                }
                // Runs after every fragment, so the dictionary is trimmed as soon as it reaches
                // the limit.
                IncomingMediaDictionaryCleanup();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Also used by the ping path for requests from other guids, where the same port and
        /// address test is written inline.
        /// </summary>
        private bool IsFromServerEndPoint()
        {
            IPEndPoint remote = socketReceiveEventArgs.RemoteEndPoint as IPEndPoint;
            return remote != null && remote.Port == remotePort && remote.Address.ToString() == address;
        }

        /// <summary>
        /// Does nothing until 15 or more partial items are pending. Then, with
        /// lastIncomingMediaSequence at 40, keys below 34 are removed and keys 34 and up remain.
        /// Before anything has finished the mark is 0, and no key is below -6.
        /// </summary>
        private void IncomingMediaDictionaryCleanup()
        {
            if (incomingMediaDictionary.Count >= incomingMediaListSizeLimit)
            {
                // The keys are copied because removing entries while enumerating Keys would throw.
                List<long> keys = new List<long>(incomingMediaDictionary.Keys.Count);
                keys.AddRange(incomingMediaDictionary.Keys);
                foreach (long l in keys)
                {
                    if (l < (lastIncomingMediaSequence - mediaSequenceExpungeTreshold))
                        incomingMediaDictionary.Remove(l);
                }
            }
        }

        /// <summary>
        /// Works like the header handler, except that an entry created here always waits in the
        /// dictionary for its header.
        /// </summary>
        private void HandleIncomingMediaContinuationPacket(byte[] data)
        {
            try
            {
                if (data.Length < MediaContinuationPacket.HeaderLengthInOctets || !IsFromServerEndPoint())
                {
                    return;
                }
                MediaContinuationPacket p = new MediaContinuationPacket();
                p.FromBytes(data);

                ///if packet is obsolete (sequence was expunged from dictionary) next step wil fail and recreate the thing...
                if (p.Sequence < minSequence)
                {
                    return;
                }
                MediaPacket m = null;
                if (incomingMediaDictionary.TryGetValue(p.Sequence, out m))
                {
                    if (m != null)
                    {
                        // A true result means this fragment completed the item.
                        if (m.AddContinuationPacket(p))
                        {

                            if (m.Sequence > lastIncomingMediaSequence) lastIncomingMediaSequence = m.Sequence;
                            incomingMediaQueue.Offer(m);
                            incomingMediaDictionary.Remove(m.Sequence);
                        }
                    }
                }
                else
                {
                    m = new MediaPacket(p);
                    incomingMediaDictionary.Add(m.Sequence, m);
                }
                IncomingMediaDictionaryCleanup();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Parses the packet and raises the event directly; control packets are not queued.
        /// </summary>
        private void HandleIncomingControlPacket(byte[] data)
        {
            try
            {
                if (data.Length < ControlPacket.HeaderLengthInOctets || !IsFromServerEndPoint())
                {
                    return;
                }
                ControlPacket c = new ControlPacket();
                c.FromBytes(data);
                if (c.TargetGuid != null && c.TargetGuid.Length > 0 && c.SourceGuid != null && c.SourceGuid.Length > 0)
                {
                    // Raised on the receive completion path before socketReceiveDone is set, so no
                    // further datagram is read until the handlers return.
                    if (c.Sequence >= minSequence && ControlPacketReceivedEvent != null) ControlPacketReceivedEvent(this, c);
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// A packet carrying our own guid is a reply to one of our pings; any other guid is a
        /// request from the server, which is answered with the same guid and sequence.
        /// </summary>
        private void HandleIncomingPingResponse(byte[] data)
        {
            try
            {
                // Replies to our own pings are not checked against the server endpoint.
                if (data.Length < PingPacket.HeaderLengthInOctets)
                {
                    return;
                }
                PingPacket p = new PingPacket();
                p.FromBytes(data);
                // Only sequences already sent are accepted: after pings 1 to 7, pingSequence is 8,
                // so 8 and higher are dropped.
                if (p.Sequence < minSequence || p.Sequence > pingSequence - 1 ||
                    p.SourceGuid == null || p.SourceGuid.Length == 0)
                {
                    return;
                }
                if (p.SourceGuid == guid)
                {
                    // Takes the maximum, so a late reply cannot lower the mark.
                    if (p.Sequence > lastPingResponseSequence) lastPingResponseSequence = p.Sequence;
                    // With pingSequence at 40 and the last reply at 9, the gap is 31, which is
                    // more than 30, so a warning fires. Every reply that still leaves such a gap
                    // raises it again.
                    if ((pingSequence - lastPingResponseSequence) > pingWarningWindowSize)
                    {
                        if (SuspectedConnectionProblemEvent != null) SuspectedConnectionProblemEvent(this);
                    }
                }
                else if (((IPEndPoint)socketReceiveEventArgs.RemoteEndPoint).Port == remotePort &&
                    (((IPEndPoint)socketReceiveEventArgs.RemoteEndPoint).Address.ToString() == address))
                {
                    //this is a ping request
                    PingPacket c = new PingPacket(p.SourceGuid, p.Sequence);
                    // If the queue refuses the echo, it is not retried.
                    outgoingPacketQueue.Offer(c);
                }
            }
            catch (ArgumentException)
            {
                //eat the exception and do nothing
            }
        }

        /// <summary>
        /// Runs on a pool thread at each timer tick.
        /// </summary>
        private void SendPingEventHandler(object state)
        {
            if ((faulted || !enabled) || socket == null) return;
            // Checked before sending, so the failure is declared on the tick that would send the
            // ping beyond the limit.
            if ((pingSequence - lastPingResponseSequence) > consecutivePingLostCountFailureLimit)
            {
                faulted = true;
                Disable();
                if (ConnectionFailedEvent != null) ConnectionFailedEvent(this);
                return;
            }

            PingPacket p = new PingPacket(guid, pingSequence);
            // Advances even when Offer refuses, so a ping that never left still counts as
            // unanswered.
            pingSequence++;
            if (outgoingPacketQueue.Offer(p))
            {
                consecutivePingSendFailureCount = 0;
            }
            else
            {
                consecutivePingSendFailureCount++;
                // After a warning the counter restarts, so the next warning needs another 20
                // refusals.
                if (consecutivePingSendFailureCount >= consecutivePingWarningCountLimit)
                {
                    consecutivePingSendFailureCount = 0;
                    if (SuspectedConnectionProblemEvent != null) SuspectedConnectionProblemEvent(this);
                }
            }
        }

        /// <summary>
        /// A null from Dequeue is skipped. Numbering happens only on this thread, so items get
        /// consecutive sequences in the order they were dequeued.
        /// </summary>
        private void OutgoingMediaParseLoop()
        {
            try
            {
                while (enabled && 
                    !faulted && 
                    outgoingMediaQueue != null)
                {
                    MediaPacket m = outgoingMediaQueue.Dequeue();
                    if (m != null)
                    {
                        // Set before the split, so the packets built from this item are created
                        // after it has its number.
                        m.Sequence = mediaSequence;
                        INetworkPacket[] outPackets = m.GetAllTransmissionPackets(mtu);

                        foreach (INetworkPacket INpacket in outPackets)
                        {
                            outgoingPacketQueue.Enqueue(INpacket);
                        }
                        // Advances only after all fragments of this item are queued.
                        mediaSequence++;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        private void SocketSendLoop()
        {
            try
            {
                while (enabled && 
                    !faulted && 
                    socket != null &&
                    outgoingPacketQueue != null && 
                    socketSendEventArgs != null)
                {
                    INetworkPacket packet = outgoingPacketQueue.Dequeue();
                    if (packet != null)
                    {
                        // Uses the overload without a sequence; any numbering was set when the
                        // packet was built.
                        byte[] packetData = packet.GetBytes();
                        socketSendEventArgs.SetBuffer(packetData, 0, packetData.Length);
                        // Reset before the send, so a Set left over from an earlier packet is not
                        // taken as this packet's completion.
                        socketSendDone.Reset();
                        if (socket != null)
                        {
                            try
                            {
                                //a send that completes at once raises no Completed: run the handler on the pool as Completed does, as its Disable aborts this thread
                                if (!socket.SendToAsync(socketSendEventArgs))
                                    ThreadPool.QueueUserWorkItem(delegate(object args) { SendFinishedHandler(socket, (SocketAsyncEventArgs)args); }, socketSendEventArgs);
                            }
                            catch (ObjectDisposedException)
                            {
                                faulted = true;
                                Disable();
                                if (ConnectionFailedEvent != null) ConnectionFailedEvent(this);
                                return;
                            }
                        }
                        // On timeout the old args may still be held by the socket, so later sends
                        // get a new instance; the timed-out packet is not sent again.
                        if (!socketSendDone.WaitOne(socketTimeoutMilliseconds))
                        {
                            InitializeNewSocketSendEventArgs();
                        }
                    }
                }

            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Keeps one receive posted at a time; each completion is dispatched before the next
        /// receive starts.
        /// </summary>
        private void SocketReceiveLoop()
        {
            try
            {
                while (enabled && 
                    !faulted && 
                    socket != null && 
                    socketReceiveEventArgs != null)
                {
                    // Reset before posting, so only this receive's completion releases the wait
                    // below.
                    socketReceiveDone.Reset();
                    if (socket != null)
                    {
                        try
                        {
                            //as with sends, a receive that completes at once raises no Completed
                            if (!socket.ReceiveFromAsync(socketReceiveEventArgs))
                                ThreadPool.QueueUserWorkItem(delegate(object args) { ReceiveFinishedHandler(socket, (SocketAsyncEventArgs)args); }, socketReceiveEventArgs);
                        }
                        catch (ObjectDisposedException)
                        {
                            faulted = true;
                            Disable();
                            if (ConnectionFailedEvent != null) ConnectionFailedEvent(this);
                            return;
                        }
                    }
                    // Waits with no time limit, until the handler signals or Disable aborts this
                    // thread.
                    if (!socketReceiveDone.WaitOne())
                    {
                        InitializeNewSocketReceiveEventArgs();
                    }
                }

            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Raises the media event on this thread. A slow handler lets incomingMediaQueue fill, and
        /// finished items are then lost when Offer refuses them.
        /// </summary>
        private void IncomingMediaPublishLoop()
        {
            try
            {
                while (enabled && 
                    !faulted && 
                    incomingMediaQueue != null)
                {
                    MediaPacket m = incomingMediaQueue.Dequeue();
                    if (m != null)
                    {
                        if (MediaPacketReceivedEvent != null) MediaPacketReceivedEvent(this, m);
                    }
                }

            }
            catch (ThreadAbortException)
            {
            }
        }


    }
}
