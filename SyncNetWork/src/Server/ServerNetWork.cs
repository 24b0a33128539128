/*
 * Runs the server side of a LAN sync handshake. A UDP listener hears client broadcasts and a TCP
 * listener hears client acks; either path makes the server open its own TCP connection back to the
 * client and register a session keyed by the client's Guid. Each session's Receive loop runs on
 * its own background thread and raises ReceiveCmdEvent, whose handler decodes the bytes and passes
 * them to ExecuteCMD, which moves a shared machine state and raises the matching public handler.
 * Outgoing messages go through Send, which needs the Guid in SessionList. The class also builds an
 * FTP server with random credentials that can be sent to a client.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using SyncModel;
using SyncLauncherLibrary;
using System.Security.Cryptography;

namespace SyncNetWork.Server
{
    public class ServerNetWork
    {
        /// <summary>
        /// Signature of the pairing check ExecuteCMD calls; a true result marks the client as
        /// paired in the S12 reply and in AuthEventArgs.
        /// </summary>
        public delegate bool dlg_CheckServerPaired(Guid clientGuid);

        /// <summary>
        /// Port on the client side that the server dials with TcpClient after a broadcast or an
        /// ack; ServerTCPListenPort is the port this side's TCPServer listens on, and the UDP pair
        /// is handed to UDPServer as given.
        /// </summary>
        private const int ClientTCPListenPort = 8097;
        private const int ServerTCPListenPort = 8098;
        private const int ClientUDPListenPort = 8095;
        private const int ServerUDPListenPort = 8096;

        /// <summary>
        /// Sessions keyed by client Guid. AddSession takes down any existing entry for the same
        /// Guid before adding, so each client has at most one session. Writes to this dictionary
        /// and to threadList happen under lock(SessionList).
        /// </summary>
        private Dictionary<Guid, TCPSession> SessionList;
        /// <summary>
        /// Receive thread of each session, under the same keys as SessionList; removing an entry
        /// aborts the thread.
        /// </summary>
        private Dictionary<Guid, Thread> threadList;

        private UDPServer udpServer;
        private TCPServer tcpServer;
        private QuestionAnswer qa;
        /// <summary>
        /// Sent to clients inside the S12 reply to ClientInitial or ClientAck.
        /// </summary>
        public String serverName = "SyncHost";
        /// <summary>
        /// Header template: each outgoing package gets a new PackHead built from it with its own
        /// PackageID. The same object is handed to UDPServer and, after the first reply, to each
        /// session through UpdateLocalPackageHead.
        /// </summary>
        private PackHead LocalPackHead;
        public FTPServer ftp;
        /// <summary>
        /// One value shared by all clients, moved to Match, Authenticate, Sync or Idle as packets
        /// arrive or replies are sent; within this class it is read only for the log line in
        /// AddSession.
        /// </summary>
        private MachineStatesType machineState;
      
        /// <summary>
        /// Time of the last broadcast that led to a connect attempt; it starts at
        /// DateTime.MinValue, so the first broadcast is never held back.
        /// </summary>
        private DateTime LastTryConnectTimestamp;
        private int TimeoutSec = 5;//更改5秒内接受到的UDP广播不处理
        /// <summary>
        /// Set by CreateFtp and sent to clients by SendFtpAccountAndPW; null until CreateFtp has
        /// run, as is FTPPassword.
        /// </summary>
        public string FTPUserName { get; private set; }
        public string FTPPassword { get; private set; }

        #region EventHandler
        /// <summary>
        /// Public delegate fields rather than events, so outside code can assign or invoke them;
        /// ExecuteCMD raises each one for its command with the sender's Guid, and TimeOutEvent is
        /// raised from OnTimeOutEvent.
        /// </summary>
        public EventHandler<RecieveSyncRequestEventArgs> RecieveSyncRequestEvent;
        public EventHandler<RecieveSyncRequestEventArgs> RecieveClientConfEvent;
        public EventHandler<MachineStateEventArgs> RecieveClientStateEvent;
        public EventHandler<MachineStateEventArgs> CheckMachineStateEvent;
        public EventHandler<M1M2EventArgs> RecieveM1Event;
        public EventHandler<M1M2EventArgs> RecieveM2Event;
        public EventHandler<ItemCountEventArgs> RecieveM3Event;
        public EventHandler<BasicEventArgs> RecieveM4Event;
        public EventHandler<MergeDataEventArgs> RecieveM5Event;
        public EventHandler<ItemCountEventArgs> RecieveM6Event;
        public EventHandler<MergeDataEventArgs> RecieveM7Event;
        public EventHandler<BasicEventArgs> RecieveM11Event;
        public EventHandler<BasicEventArgs> RecieveM12Event;
        public EventHandler<ItemCountEventArgs> RecieveM13Event;
        public EventHandler<MergeDataEventArgs> RecieveM14Event;
        public EventHandler<M15EventArgs> RecieveM15Event;
        public EventHandler<ErrorEventArgs> RecieveM16Event;
        public EventHandler<BasicEventArgs> RecieveM18Event;
        public EventHandler<BasicEventArgs> RecieveM19Event;
        public EventHandler<BasicEventArgs> RecieveM20Event;
        public EventHandler<BasicEventArgs> RecieveM31Event;
        public EventHandler<BasicEventArgs> RecieveM33Event;
        public EventHandler<BasicEventArgs> TimeOutEvent;
        #endregion

        #region 设置类

        /// <summary>
        /// Serializes CreateFtp; FTPStart and FTPStop called on their own do not take this lock.
        /// </summary>
        private object ftpLock = new object();
        #endregion

        /// <summary>
        /// Wires the listener handlers but opens nothing; listening begins with Start.
        /// LocalPackHead starts with ServerInitial as its ID.
        /// </summary>
        public ServerNetWork(Guid localGuid,byte platVersion,short MachineType)
        {
            SessionList = new Dictionary<Guid, TCPSession>();
            threadList = new Dictionary<Guid, Thread>();
            qa = new QuestionAnswer();
            LocalPackHead = new PackHead(platVersion,localGuid,MachineType);
            LocalPackHead.PackageID = Commands.ServerInitial;

            tcpServer = new TCPServer(ServerTCPListenPort);
            tcpServer.ReceiveTCPEvent += this.OnReceiveTCPEvent;

            udpServer = new UDPServer(ClientUDPListenPort, ServerUDPListenPort, LocalPackHead);
            udpServer.ReceiveUDPBCEvent += this.OnReceiveUDPEvent;
        }

        /// <summary>
        /// Starts both listeners and sets the shared state to Idle.
        /// </summary>
        public void Start()
        {
            tcpServer.Start();
            udpServer.Start();
            machineState = MachineStatesType.Idle;
        }

        /// <summary>
        /// FTP goes first, then both listeners are stopped; RemoveAllSession still sends Cancel
        /// over each live session socket before unhooking and aborting every session.
        /// </summary>
        public void Stop()
        {
            FTPStop();
            tcpServer.Stop();
            udpServer.Stop();
            RemoveAllSession();
        }

        /// <summary>
        /// Only sends a new UDP broadcast; listeners and existing sessions are left as they are.
        /// </summary>
        public void Restart()
        {
            udpServer.SendBroadCast();
        }

        #region socket
        //receive broadcast socket
        private void OnReceiveUDPEvent(object sender, ReceiveUDPBCEventArgs e)
        {
            // Filters run in order: a Guid that already has a session, then the time window, then
            // the platform; only a ClientInitial broadcast leads to a connection.
            PackageCoder coder = new PackageCoder(e.ToByteArray());
            PlatformType platform = coder.packHead.platform();          
            // A client that is already in session is ignored, so its repeated broadcasts do not
            // open a second session.
            if (SessionList.Keys.Contains(coder.packHead.Guid))//not receive from session socket.
            {
                return;
            }           
            // Example: with the last connect attempt at 10:00:00, a broadcast at 10:00:03 gives 3
            // s and is dropped, while one at 10:00:06 passes. A negative span, from a clock set
            // backwards, fails the >= 0 test and also passes.
            TimeSpan timeOut = DateTime.Now - this.LastTryConnectTimestamp;
            if (timeOut.TotalSeconds>=0&&timeOut.TotalSeconds < this.TimeoutSec)
            {
                return;
            }
            if (platform != PlatformType.NetworkBackupToMobile)
            {
                Console.WriteLine("receive broadcast form " + coder.packHead.Guid);
                if (coder.packHead.PackageID == Commands.ClientInitial)//The client ask the server to sync
                {
                    // The timestamp is set before the connect, so the window starts even if the
                    // connect fails; TcpClient's constructor connects at once and a
                    // SocketException propagates out of this handler.
                    this.LastTryConnectTimestamp = DateTime.Now;
                    // Dials back to the broadcast sender's address on the client TCP port; this
                    // new socket, not the broadcast, carries the session.
                    TcpClient tc = new TcpClient(e.remoteIP.ToString(),ClientTCPListenPort);//tcp first connect server
                    AddSession(coder, tc.Client,Commands.ClientInitial);//session socket connect to client
                }
            }
        }        

        //receive session socket
        private void OnReceiveTCPEvent(object sender, ReceiveTCPEventArgs e)
        {            
            Socket socket = e.socket;
            try
            {
                // A single receive of up to 50 bytes; the 40 bytes at offsets 2 through 41 are
                // decoded as the package, so the first two bytes are skipped and a short read
                // leaves zeros in the rest.
                byte[] received = new byte[50];
                socket.Receive(received);

                byte[] packageBytes = new byte[40];
                Array.Copy(received, 2, packageBytes, 0, packageBytes.Length);

                PackageCoder package = new PackageCoder(packageBytes);
                PlatformType platform = package.packHead.platform();
                if (platform != PlatformType.NetworkBackupToMobile)
                {
                    Console.WriteLine("receive tcp socket form " + package.packHead.Guid);
                    if (package.packHead.PackageID == Commands.ClientAck)
                    {
                        // For IPv4 the endpoint text is "address:port", so the part before the
                        // first colon is the address; the server then opens its own connection to
                        // the client port and uses that as the session socket.
                        string ip = socket.RemoteEndPoint.ToString().Split(':')[0];
                        TcpClient tc = new TcpClient(ip,ClientTCPListenPort);
                        AddSession(package, tc.Client,Commands.ClientAck);
                    }
                }
            }
            catch (Exception except)
            {
                Console.WriteLine(except.Message);
            }
        }

        #endregion

        #region cmd
        //receive cmd from session socket processing is cmd
        private void OnReceiveCmdEvent(object sender, ReceiveCmdEventArgs e)
        {
            // A reply goes out on the same session only when ExecuteCMD returns true. For
            // ClientInitial or ClientAck that is ServerAck with the S12 preload; for an ID no case
            // matches, ret stays true and resultCmd keeps ServerInitial with a null preload, so
            // that header is sent back. Every other handled command sends nothing.
            byte[] resultPreload = null;
            Commands resultCmd = Commands.ServerInitial;
            TCPSession session = e.session;
            PackageCoder package = new PackageCoder(e.command);

            if (ExecuteCMD(package,ref resultCmd,ref resultPreload))
            {              
                PackageCoder resultPackage = new PackageCoder(new PackHead(LocalPackHead) { PackageID = resultCmd });
                resultPackage.PreloadBody = resultPreload;
                session.SendCmd(resultPackage.ToByteArray(), false);                                
            }         
        }

        public event dlg_CheckServerPaired OnCheckPairedClient;
        /// <summary>
        /// Decodes the preload by command ID, moves machineState for handshake steps and raises the
        /// matching handler with the sender's Guid. cmd and result are set only in the
        /// ClientInitial/ClientAck case; ret starts true and every other named case sets it false.
        /// </summary>
        private bool ExecuteCMD(PackageCoder package, ref Commands cmd,ref byte[] result)
        {
            bool ret = true;
            bool isPaired = false;
            switch (package.packHead.PackageID)
            {
                case Commands.ClientInitial:// The Client Ask The Server To Sync
                case Commands.ClientAck:// The Client Ask The Server To Sync
                    {
                        // With no subscriber the client counts as unpaired; the S12 reply carries
                        // the client's Guid, serverName and this flag.
                        if (OnCheckPairedClient != null && OnCheckPairedClient(package.packHead.Guid))
                        {
                            isPaired = true;
                        }
                        S12PreloadCoder coder = new S12PreloadCoder(package.packHead.Guid, serverName, isPaired);
                        result = coder.ToByteArray();
                        cmd = Commands.ServerAck;
                    }
                    break;
                case Commands.ClientConfirm:
                    ret = false;
                    //check paired
                    if (OnCheckPairedClient != null && OnCheckPairedClient(package.packHead.Guid))
                    {
                        isPaired = true;
                    }
                    this.machineState = MachineStatesType.Match;
                    // The state becomes Match even when the C13 preload is not OK;
                    // ReceiveAnswerEvent fires only when IsOK, carrying version, pairing flag,
                    // machine type and computer name.
                    C13PreloadCoder preloadC13 = new C13PreloadCoder(package.packHead.Guid, package.PreloadBody);
                    if (preloadC13.IsOK)
                    {
                        EventHandler<AuthEventArgs> handler = ReceiveAnswerEvent;
                        if (handler != null)
                        {
                            handler(this, new AuthEventArgs(package.packHead.Guid, package.packHead.VersionNumber, isPaired, package.packHead.MachineType,preloadC13.ComputerName));
                        }
                    }
                    break;
                case Commands.ClientSecondPhase:
                    {
                        ret = false;
                        // Moves to Authenticate before the group and device names from C23 reach
                        // ReceiveGroupInfoEvent.
                        this.machineState = MachineStatesType.Authenticate;
                        C23PreloadCoder preloadC23 = new C23PreloadCoder(package.packHead.Guid, package.PreloadBody);
                        EventHandler<ReceiveGroupInfoEventArgs> temp = ReceiveGroupInfoEvent;
                        if (temp != null)
                        {
                            temp(this, new ReceiveGroupInfoEventArgs(package.packHead.Guid, package.packHead.VersionNumber, preloadC23.GroupName, preloadC23.DeviceName, string.Empty));
                        }
                    }
                    break;
                case Commands.ClientReady:
                    {
                        ret = false;
                        // Sets Sync and forwards the per-category flags from C31; ClientFinal
                        // forwards the same set of flags from C41 through RecieveClientConfEvent
                        // and leaves the state alone.
                        this.machineState = MachineStatesType.Sync;
                        C31PreloadCoder preload = new C31PreloadCoder(package.PreloadBody);
                        EventHandler<RecieveSyncRequestEventArgs> temp = RecieveSyncRequestEvent;
                        if (temp != null)
                        {
                            temp(this, new RecieveSyncRequestEventArgs(package.packHead.Guid, preload.IsReady,
                                                                        preload.IsContactSync, preload.IsCalendarSync,
                                                                        preload.IsMyFavoriteSync, preload.IsMusicSync,
                                                                        preload.IsPhotoSync, preload.IsVideoSync,
                                                                        preload.IsSyncFolderSync));
                        }
                    }
                    break;
                case Commands.ClientRetry:
                    {
                        ret = false;
                        C32PreloadCoder preload = new C32PreloadCoder(package.PreloadBody);
                            if(RecieveClientStateEvent!=null)
                            {
                                RecieveClientStateEvent(this, new MachineStateEventArgs(package.packHead.Guid,preload.IsOK));
                            }
                    }
                    break;
                case Commands.ClientFinal:
                    {
                        ret = false;
                        C41PreloadCoder preload = new C41PreloadCoder(package.PreloadBody);
                         EventHandler<RecieveSyncRequestEventArgs> temp = RecieveClientConfEvent;
                         if (temp != null)
                         {
                             temp(this, new RecieveSyncRequestEventArgs(package.packHead.Guid, preload.IsReady,
                                                                        preload.IsContactSync, preload.IsCalendarSync,
                                                                        preload.IsMyFavoriteSync, preload.IsMusicSync,
                                                                        preload.IsPhotoSync, preload.IsVideoSync,
                                                                        preload.IsSyncFolderSync));
                         }
                       
                    }
                    break;
                #region 同步交换包
                // From here each sync case decodes its preload type and passes the fields to its
                // own handler; cases without a preload pass only the Guid.
                case Commands.SyncStart:
                    {
                        ret = false;
                        M1PreloadCoder preload = new M1PreloadCoder(package.PreloadBody);

                        EventHandler<M1M2EventArgs> temp = RecieveM1Event;
                        if (temp != null)
                        {
                            temp(this, new M1M2EventArgs(package.packHead.Guid, preload.Type, preload.Knowledge));
                        }
                    }
                    break;
                case Commands.SyncData:
                    {
                        ret = false;
                        M1PreloadCoder preload = new M1PreloadCoder(package.PreloadBody);

                        EventHandler<M1M2EventArgs> temp = RecieveM2Event;
                        if (temp != null)
                        {
                            temp(this, new M1M2EventArgs(package.packHead.Guid, preload.Type, preload.Knowledge));
                        }
                        
                    }
                    break;
                case Commands.SyncAck:
                    {
                        ret = false;
                        ItemCountPacket preload = new ItemCountPacket(package.PreloadBody);

                        EventHandler<ItemCountEventArgs> temp = RecieveM3Event;
                        if (temp != null)
                        {
                            temp(this, new ItemCountEventArgs(package.packHead.Guid, preload.Type, preload.Count));
                        }
                    }
                    break;
                case Commands.SyncHub:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM4Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.SyncPause:
                    {
                        ret = false;
                        // Received merge data is built with the "DECODING" mode string, while
                        // SendM5, SendM7 and SendM14 build it with "ENCODING".
                        MergeDataPacket preload = new MergeDataPacket(package.PreloadBody,"DECODING");

                        EventHandler<MergeDataEventArgs> temp = RecieveM5Event;
                        if (temp != null)
                        {
                            temp(this, new MergeDataEventArgs(package.packHead.Guid, preload.MergeDataEntry));
                        }
                    }
                    break;
                case Commands.SyncIdle:
                    {
                        ret = false;
                        ItemCountPacket preload = new ItemCountPacket(package.PreloadBody);

                        EventHandler<ItemCountEventArgs> temp = RecieveM6Event;
                        if (temp != null)
                        {
                            temp(this, new ItemCountEventArgs(package.packHead.Guid, preload.Type, preload.Count));
                        }
                    }
                    break;
                case Commands.SyncUpload:
                    {
                        ret = false;
                        MergeDataPacket preload = new MergeDataPacket(package.PreloadBody, "DECODING");

                        EventHandler<MergeDataEventArgs> temp = RecieveM7Event;
                        if (temp != null)
                        {
                            temp(this, new MergeDataEventArgs(package.packHead.Guid, preload.MergeDataEntry));
                        }
                    }
                    break;
                case Commands.SyncComplete:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM11Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.SyncVerify:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM12Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.SyncMetadata:
                    {
                        ret = false;
                        ItemCountPacket preload = new ItemCountPacket(package.PreloadBody);

                        EventHandler<ItemCountEventArgs> temp = RecieveM13Event;
                        if (temp != null)
                        {
                            temp(this, new ItemCountEventArgs(package.packHead.Guid, preload.Type, preload.Count));
                        }
                    }
                    break;
                case Commands.SyncPreview:
                    {
                        ret = false;
                        MergeDataPacket preload = new MergeDataPacket(package.PreloadBody, "DECODING");

                        EventHandler<MergeDataEventArgs> temp = RecieveM14Event;
                        if (temp != null)
                        {
                            temp(this, new MergeDataEventArgs(package.packHead.Guid, preload.MergeDataEntry));
                        }
                    }
                    break;
                case Commands.SyncCommit:
                    {
                        ret = false;
                        M15PreloadCoder preload = new M15PreloadCoder(package.PreloadBody);

                        EventHandler<M15EventArgs> temp = RecieveM15Event;
                        if (temp != null)
                        {
                            temp(this, new M15EventArgs(package.packHead.Guid, preload.IsOK));
                        }
                    }
                    break;
                case Commands.Reset:
                    {
                        ret = false;
                        M16PreloadCoder preload = new M16PreloadCoder(package.PreloadBody);

                        EventHandler<ErrorEventArgs> temp = RecieveM16Event;
                        if (temp != null)
                        {
                            temp(this, new ErrorEventArgs(package.packHead.Guid, preload.ErrorID, preload.Message));
                        }
                    }
                    break;
                case Commands.Alive:
                    {
                        ret = false;
                        // Alive only refreshes the session's timer through UpdateSyncTime; it
                        // sends no reply and raises no event.
                        this.UpdateSyncTime(package.packHead.Guid);
                    }
                    break;
                case Commands.Cancel:
                    {
                        ret = false;
                        // Cancel sets Idle, then ClientOffLine removes the session, raises
                        // RecieveM18Event and aborts the receive thread.
                        this.machineState = MachineStatesType.Idle;
                        ClientOffLine(package.packHead.Guid);
                    }
                    break;
                case Commands.Authenticate:
                    {
                        ret = false;
                        // Idle is set before RecieveM19Event is raised; SendSyncFinishMessage
                        // sends this same command to the client.
                        this.machineState = MachineStatesType.Idle;
                        EventHandler<BasicEventArgs> temp = RecieveM19Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.Abort:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM20Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.Notify:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM31Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                case Commands.Reply:
                    {
                        ret = false;
                        EventHandler<BasicEventArgs> temp = RecieveM33Event;
                        if (temp != null)
                        {
                            temp(this, new BasicEventArgs(package.packHead.Guid));
                        }
                    }
                    break;
                #endregion
                // ret stays true here, which makes OnReceiveCmdEvent send a ServerInitial header
                // back.
                default:
                    break;
            }
            return ret;
        }
        #endregion

        #region UI events
        /// <summary>
        /// Order matters: the session leaves SessionList first so Send can no longer reach it,
        /// subscribers then get RecieveM18Event, and the thread abort comes last. If this runs on
        /// that same receive thread, Thread.Abort raises ThreadAbortException in it, so nothing
        /// placed after the abort would run.
        /// </summary>
        private void ClientOffLine(Guid guid)
        {
            RemoveSessionWithoutAbortThread(guid);
            EventHandler<BasicEventArgs> offline = RecieveM18Event;
            if (offline != null)
            {
                offline(this, new BasicEventArgs(guid));
            }
            AbortSessionThread(guid);
        }

        /// <summary>
        /// Stops the session's timer through StopSyncTimer; an unknown Guid does nothing.
        /// </summary>
        public void StopHeartBeat(Guid guid)
        {
            this.StopSyncTimer(guid);
        }

        //this event was triggered when server delete this device.
        //the client need a cmd named ServerShutdown
        public void DeleteDevice(Guid guid)
        {
            // The ServerShutdown notice goes out only when a session exists, and it also sets
            // machineState to Idle; RemoveSession then drops the session and aborts its thread,
            // and finds nothing when the Guid is unknown.
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                NotifyClientDeleted(guid,true);
            }          
            RemoveSession(guid);
        }
        #endregion

        #region session操作
        private void AddSession(PackageCoder package, Socket socket,Commands currentState)
        {
            Console.WriteLine("server current state "+this.machineState.ToString()+" in AddSession ");
            Console.WriteLine("AddSession,guid is : " + package.packHead.Guid);
            // An existing session for the same Guid goes through ClientOffLine first, raising
            // RecieveM18Event for it; without this, Dictionary.Add below would throw on the
            // duplicate key.
            if (SessionList.Keys.Contains(package.packHead.Guid))
            {
                ClientOffLine(package.packHead.Guid);
            }
            TCPSession session = new TCPSession(socket,package.packHead,currentState);
            session.TimeOutEvent += this.OnTimeOutEvent;
            session.SocketFailEvent += this.session_SocketFailEvent;
            session.ReceiveCmdEvent += this.OnReceiveCmdEvent;
            // Both dictionaries change while lock(SessionList) is held; the thread is started
            // before it enters threadList, and as a background thread it does not keep the process
            // alive.
            lock (SessionList)
            {
                SessionList.Add(package.packHead.Guid, session);

                Thread thread = new Thread(session.Receive);
                thread.IsBackground = true;
                thread.Start();
                threadList.Add(package.packHead.Guid, thread);
            }

            // Runs the triggering package through ExecuteCMD to make the first reply; for
            // ClientInitial or ClientAck that overwrites resultCmd with ServerAck and fills the
            // S12 preload.
            byte[] resultPreload = null;
            Commands resultCmd = Commands.ClientInitial;
            this.ExecuteCMD(package, ref resultCmd, ref resultPreload);

            PackageCoder coder = new PackageCoder(new PackHead(this.LocalPackHead) { PackageID = resultCmd });
            coder.PreloadBody = resultPreload;
            session.SendCmd(coder.ToByteArray(), false);
            // Only after the first reply is the session given the header template and its timer
            // started; StartSync is the same call StartSyncTimer makes.
            session.UpdateLocalPackageHead(this.LocalPackHead);
            session.StartSync();
        }

        /// <summary>
        /// A socket failure is handled like a client Cancel, except that machineState is left
        /// unchanged.
        /// </summary>
        private void session_SocketFailEvent(object sender, BasicEventArgs e)
        {
            ClientOffLine(e.RequestGuid);
        }

        /// <summary>
        /// Unhooks the three handlers so events from the removed session no longer reach this
        /// server, removes it from SessionList, then removes and aborts its thread. The two halves
        /// are checked separately, so a Guid present in only one dictionary is still cleared.
        /// </summary>
        private void RemoveSession(Guid guid)
        {
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.TimeOutEvent -= this.OnTimeOutEvent;
                session.SocketFailEvent -= this.session_SocketFailEvent;
                session.ReceiveCmdEvent -= this.OnReceiveCmdEvent;
                lock (SessionList)
                {
                    SessionList.Remove(guid);
                }
            }

            Thread thread = null;
            if (threadList.TryGetValue(guid, out thread))
            {
                lock (SessionList)
                {
                    threadList.Remove(guid);
                }
                thread.Abort();
            }
        }

        /// <summary>
        /// First half of RemoveSession; the threadList entry stays for AbortSessionThread to handle
        /// later.
        /// </summary>
        private void RemoveSessionWithoutAbortThread(Guid guid)
        {
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.TimeOutEvent -= this.OnTimeOutEvent;
                session.SocketFailEvent -= this.session_SocketFailEvent;
                session.ReceiveCmdEvent -= this.OnReceiveCmdEvent;
                lock (SessionList)
                {
                    SessionList.Remove(guid);
                }
            }
        }


        private void AbortSessionThread(Guid guid)
        {

            Thread thread = null;
            if (threadList.TryGetValue(guid, out thread))
            {
                lock (SessionList)
                {
                    threadList.Remove(guid);
                }
                thread.Abort();
            }

        }      

        /// <summary>
        /// The first loop sends a bare Cancel header, a PackHead rather than a PackageCoder, so no
        /// preload, to every session; ElementAt(i) walks the dictionary anew on each step. The
        /// second loop works on a copy of the keys because RemoveSession deletes entries, which
        /// would break enumeration of the live key collection.
        /// </summary>
        private void RemoveAllSession()
        {
            for (int i = 0; i < SessionList.Count; ++i)
            {
                KeyValuePair<Guid, TCPSession> p = SessionList.ElementAt(i);                
                TCPSession session = p.Value;                                
                PackHead newpackHead = new PackHead(LocalPackHead) { PackageID = Commands.Cancel };
                session.SendCmd(newpackHead.ToByteArray(), false);
            }

            List<Guid> guids = SessionList.Keys.ToList();
            for (int i = 0; i < guids.Count; ++i)
            {
                Guid guid = guids[i];
                RemoveSession(guid);
            }
        }
        #endregion

        #region 设置信息处理       

        #region 事件Event

        /// <summary>
        /// Raised on ClientConfirm with an OK C13 preload; SendPinCode answers it with
        /// ServerConfirm and a PIN in the S13 preload.
        /// </summary>
        public event EventHandler<AuthEventArgs> ReceiveAnswerEvent;

        public void SendPinCode(Guid guid, string pinCode)
        {
            S13PreloadCoder preload = new S13PreloadCoder(true, pinCode);
            Send(guid, Commands.ServerConfirm, preload.ToByteArray());
        }

        public event EventHandler<ReceiveGroupInfoEventArgs> ReceiveGroupInfoEvent;
        #endregion

        /// <summary>
        /// SendS15 and AuthSuccess send the same ServerSecondPhase packet; only SendS15 also sets
        /// machineState to Idle.
        /// </summary>
        public void SendS15(Guid guid, bool authResult)
        {
            machineState = MachineStatesType.Idle;
            S15PreloadCoder preload = new S15PreloadCoder(authResult);
            Send(guid, Commands.ServerSecondPhase, preload.ToByteArray());
        }

        /// <summary>
        /// Returns Send's result, so false when the Guid has no session.
        /// </summary>
        public bool SendGroupAndDeviceName(Guid guid, string groupName, string deviceName, string macAddress)
        {
            S14PreloadCoder preload = new S14PreloadCoder(true, groupName, deviceName,macAddress);
            return Send(guid, Commands.ServerStep, preload.ToByteArray());
        }

        public void AuthSuccess(Guid guid,bool result)
        {
            S15PreloadCoder preload = new S15PreloadCoder(result);
            Send(guid, Commands.ServerSecondPhase, preload.ToByteArray());
        }
        #endregion

        #region 同步操作

        public void SendMachineState(Guid guid, MachineStateEventArgs e)
        { 
            S32PreloadCoder preload = new S32PreloadCoder(e);
            Send(guid, Commands.ServerRetry, preload.ToByteArray());
        }

        /// <summary>
        /// Sends the current FTP credentials, which are null before CreateFtp has run.
        /// </summary>
        public void SendFtpAccountAndPW(Guid guid)
        {
            S31PreloadCoder preload = new S31PreloadCoder(true, FTPUserName, FTPPassword);
            Send(guid, Commands.ServerReady, preload.ToByteArray());
        }

        /// <summary>
        /// Sync is set before sending, so the state changes even when the send fails or there is no
        /// session.
        /// </summary>
        public bool BeginSync(Guid guid, bool isReady)
        {
            machineState = MachineStatesType.Sync;
            S41PreloadCoder preload = new S41PreloadCoder(isReady);
            return Send(guid, Commands.ServerFinal, preload.ToByteArray());
        }

        public void NotifyClientDeleted(Guid guid,bool deviceDeleted)
        {
            this.machineState = MachineStatesType.Idle;
            S51PreloadCoder preload = new S51PreloadCoder(deviceDeleted);
            this.Send(guid, Commands.ServerShutdown, preload.ToByteArray());
        }

        /// <summary>
        /// Returns false when the Guid has no session, otherwise whatever SendCmd reports; methods
        /// returning void drop that result. Every SendCmd call in this class passes false as the
        /// second argument.
        /// </summary>
        private bool Send(Guid guid, Commands cmd, byte[] preload)
        {
            bool ret = false;
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                PackageCoder coder = new PackageCoder(new PackHead(LocalPackHead) { PackageID = cmd });
                coder.PreloadBody = preload;
                ret = session.SendCmd(coder.ToByteArray(), false);
            }
            return ret;
        }
        #endregion

        #region 同步过程

        /// <summary>
        /// Each SendMn wraps its arguments in a preload coder, or passes null for no preload, and
        /// sends under one command ID through Send, so an unknown Guid is skipped without notice.
        /// </summary>
        public void SendM1Message(Guid guid, ItemType type, byte[] btArray)
        {
            M1PreloadCoder preload = new M1PreloadCoder(type, btArray);
            Send(guid, Commands.SyncStart, preload.ToByteArray());
        }

        public void SendM2Message(Guid guid, ItemType type, byte[] btArray)
        {
            M2PreloadCoder preload = new M2PreloadCoder(type, btArray);
            Send(guid, Commands.SyncData, preload.ToByteArray());
        }

        public void SendM3Message(Guid guid, ItemType type, uint count)
        {
            ItemCountPacket preload = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncAck, preload.ToByteArray());
        }

        public void SendM4Message(Guid guid)
        {
            Send(guid, Commands.SyncHub, null);
        }

        public void SendM5Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket preload = new MergeDataPacket(btArray,"ENCODING");
            Send(guid, Commands.SyncPause, preload.ToByteArray());
        }

        public void SendM6Message(Guid guid, ItemType type, uint count)
        {
            ItemCountPacket preload = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncIdle, preload.ToByteArray());
        }

        public void SendM7Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket preload = new MergeDataPacket(btArray, "ENCODING");
            Send(guid, Commands.SyncUpload, preload.ToByteArray());
        }

        /// <summary>
        /// SendM8, M9, M10, M21, M32 and M34 use command IDs that ExecuteCMD has no case for.
        /// </summary>
        public void SendM8Message(Guid guid)
        {
            Send(guid, Commands.SyncUploadChunk, null);
        }

        public void SendM9Message(Guid guid)
        {
            Send(guid, Commands.SyncDeleteRequest, null);
        }

        public void SendM10Message(Guid guid)
        {
            Send(guid, Commands.SyncDownload, null);
        }

        public void SendM11Message(Guid guid)
        {
            Send(guid, Commands.SyncComplete, null);
        }

        public void SendM12Message(Guid guid)
        {
            Send(guid, Commands.SyncVerify, null);
        }

        public void SendM13Message(Guid guid, ItemType type, uint count)
        {
            ItemCountPacket preload = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncMetadata, preload.ToByteArray());
        }

        public void SendM14Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket preload = new MergeDataPacket(btArray, "ENCODING");
            Send(guid, Commands.SyncPreview, preload.ToByteArray());
        }

        public void SendM15Message(Guid guid, bool isOK)
        {
            M15PreloadCoder preload = new M15PreloadCoder(isOK);
            Send(guid, Commands.SyncCommit, preload.ToByteArray());
        }

        public void SendErrorMessage(Guid guid, UInt16 errorID, String message)
        {
            M16PreloadCoder preload = new M16PreloadCoder(errorID, message);
            Send(guid, Commands.Reset, preload.ToByteArray());
        }

        public void SendSyncFinishMessage(Guid guid)
        {
            Send(guid, Commands.Authenticate, null);
        }

        public void SendM20(Guid guid)
        {
            Send(guid, Commands.Abort, null);
        }

        public void SendM21Message(Guid guid)
        {
            Send(guid, Commands.Finish, null);
        }

        public void SendM32Message(Guid guid)
        {
            Send(guid, Commands.Query, null);
        }

        public void SendM34Message(Guid guid)
        {
            Send(guid, Commands.ErrorReport, null);
        }
        #endregion

        #region 后台心跳
        /// <summary>
        /// Subscribers hear of the timeout while the session is still in SessionList; RemoveSession
        /// then unhooks it and aborts its thread, and machineState is left unchanged.
        /// </summary>
        public void OnTimeOutEvent(object sender, BasicEventArgs e)
        {
            EventHandler<BasicEventArgs> temp = TimeOutEvent;
            if (temp != null)
            {
                temp(this, e);
            }
            RemoveSession(e.RequestGuid);
        }

        /// <summary>
        /// Called for Alive packets; an unknown Guid is ignored.
        /// </summary>
        private void UpdateSyncTime(Guid guid)
        {
            Console.WriteLine("UpdateSyncTime,guid is {0}: ", guid);
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.Update();
            }
        }

        /// <summary>
        /// Starts the session's timer, the same call AddSession makes directly after the first
        /// reply.
        /// </summary>
        private void StartSyncTimer(Guid guid)
        {
            Console.WriteLine("StartSyncTimer,guid is {0}: ", guid);
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.StartSync();
            }
        }

        private void StopSyncTimer(Guid guid)
        {
            Console.WriteLine("StopSyncTimer,guid is {0}: ", guid);
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.StopSync();
            }
        }
        #endregion

        #region FTP
        //创建FTP目录
        public void CreateFtp(Dictionary<object, string> dir)
        {
            // FTPStop always leaves ftp null, so the null check passes every time: each call draws
            // a new random username and password and builds a new FTPServer over dir. The new
            // server is not started until FTPStart, and clients sent the earlier credentials still
            // hold the old ones.
            lock (ftpLock)
            {
                FTPStop();
                if (ftp == null)
                {
                    FTPUserName = GenerateFTPAccount();
                    FTPPassword = GenerateFTPAccount();
                    ftp = new FTPServer(FTPUserName, FTPPassword, dir);
                }
            }
        }

        public void FTPStart()
        {
            if (ftp != null)
            {
                ftp.Start();
            }
        }

        /// <summary>
        /// Stops the server and drops the reference, so a second call does nothing.
        /// </summary>
        public void FTPStop()
        {
            if (ftp != null)
            {

                ftp.Stop();
                ftp = null;
            }
        }

        /// <summary>
        /// Eight characters from the 62 digits and letters; CreateFtp draws the username and
        /// password separately.
        /// </summary>
        private string GenerateFTPAccount()
        {
            return this.GetRnd(8, true, true, true, false, "");
        }

        /// <summary>
        /// The pool is custom followed by each chosen set. Each character takes 4 random bytes as a
        /// uint and picks pool[value % pool.Length]; with the 62-character pool, value 100 gives
        /// 100 % 62 = 38, which is 'C' (digits 0–9, lowercase 10–35, uppercase 36–61). Length 0
        /// returns null, since ret starts null. An empty pool makes the modulo throw
        /// DivideByZeroException, and a null custom with no set chosen leaves pool null, so Length
        /// throws NullReferenceException.
        /// </summary>
        public string GetRnd(int length, bool useNum, bool useLow, bool useUpp, bool useSpe, string custom)
        {
            // Generate random bytes for each character.
            byte[] rndBytes = new byte[4];

            // The provider is disposed when the using block ends; the same four-byte buffer is
            // refilled for each character.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                string ret = null;
                string pool = custom;
                if (useNum)
                {
                    pool += "0123456789";
                }
                if (useLow)
                {
                    pool += "abcdefghijklmnopqrstuvwxyz";
                }
                if (useUpp)
                {
                    pool += "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                }
                if (useSpe)
                {
                    pool += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
                }

                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(rndBytes);
                    uint value = BitConverter.ToUInt32(rndBytes, 0);
                    ret += pool.Substring((int)(value % (uint)pool.Length), 1);
                }

                return ret;
            }
        }
        #endregion
    }
}
