/*
 * Runs the client side of a sync protocol: it answers a server's UDP broadcast with a
 * length-prefixed ClientAck over TCP, then builds a session when the server connects back to the
 * client's TCP listener with a ServerAck. Each server is keyed by its Guid across SessionList,
 * threadList and ipList, which hold the TCPSession, the thread running its Receive loop and the
 * server's address; all three are guarded by locking SessionList. Incoming commands go through
 * ExecuteCMD, which decodes the preload and raises the matching public event or delegate. Outgoing
 * messages copy LocalPackHead, set the command ID and go through Send to the session for that
 * Guid. When the server sends ServerReady, an FTP client is built from the stored address,
 * credentials and home paths. Start must run before any traffic is handled, and Stop closes the
 * listeners, the sessions and the FTP client.
 */
using Microsoft.Win32;
using SyncLauncherLibrary;
using SyncModel;
using SyncNetWork.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyncNetWork.Client
{
    public class ClientNetWork
    {
        /// <summary>
        /// The client sends its ClientAck to ServerTCPListenPort at the broadcaster's address and
        /// accepts the server's own connection on ClientTCPListenPort; UDPGroupPort and
        /// ClientUDPListenPort are handed to UDPServer.
        /// </summary>
        private const int ClientTCPListenPort = 8097;
        private const int ServerTCPListenPort = 8098;
        private const int UDPGroupPort = 8096;
        
        private const int ClientUDPListenPort = 8095;
        private const int ServerUDPListenPort = 8096;

        private QuestionAnswer qa = new QuestionAnswer();
        private UDPServer udpServer;
        private TCPServer tcpServer;
        
        /// <summary>
        /// Maps each server Guid to the host part of its remote endpoint, filled in AddSession and
        /// read by CreateClientFtp to find the FTP host.
        /// </summary>
        private Dictionary<Guid, string> ipList;
        /// <summary>
        /// Holds one TCPSession per server Guid; the dictionary object is also the lock used when
        /// ipList, threadList or SessionList itself is changed.
        /// </summary>
        private Dictionary<Guid, TCPSession> SessionList;
        /// <summary>
        /// Holds the background thread running each session's Receive loop, so that removing a
        /// session can abort it.
        /// </summary>
        private Dictionary<Guid, Thread> threadList;
        /// <summary>
        /// Acts as a template header: each outgoing packet is built from new
        /// PackHead(LocalPackHead) with its own PackageID, so this instance keeps ClientInitial.
        /// </summary>
        private PackHead LocalPackHead;
        /// <summary>
        /// Holds at most one FTP client. It stays null until ServerReady arrives and
        /// CreateClientFtp finds an address, and SendData expects it to be set.
        /// </summary>
        private FTPClients ftp;
        public string FTPUserName { get; private set; }
        public string FTPPassword { get; private set; }
        /// <summary>
        /// Is set as the handshake and sync move on, but within this class it is read only for
        /// console logging.
        /// </summary>
        private MachineStatesType machineState;
        public Guid ServerGuid;

        /// <summary>
        /// These five paths become the FTP root paths, in the order favorites, music, photo, video,
        /// folder, when ServerReady arrives, so they need to be set before then.
        /// </summary>
        public string homeMusicPath = string.Empty;
        public string homeFavoritesPath = string.Empty;
        public string homePhotoPath = string.Empty;
        public string homeVideoPath = string.Empty;
        public string homeFolderPath = string.Empty;

        /// <summary>
        /// Holds the time of the last TCP connect made in answer to a broadcast. It starts as
        /// DateTime.MinValue, so the first broadcast is never throttled.
        /// </summary>
        DateTime LastTryConnectTimestamp;
        /// <summary>
        /// Broadcasts that arrive less than this many seconds after the last connect attempt are
        /// ignored.
        /// </summary>
        int TimeoutSec = 5;

        ///<summary>
        ///ClientNetWork
        ///<para>PackHead localGuid,MachineType,VersionNum</para>
        ///</summary>
        public ClientNetWork(Guid localGuid, byte platVersion, Int16 MachineType)
        {
            ipList = new Dictionary<Guid, string>();
            SessionList = new Dictionary<Guid, TCPSession>();
            threadList = new Dictionary<Guid, Thread>();
            
            // The header carries the platform version, the local Guid and the machine type, and
            // every packet this client sends copies it.
            LocalPackHead = new PackHead(platVersion, localGuid, MachineType);
            LocalPackHead.PackageID = Commands.ClientInitial;
            // Both listeners are only built here; nothing is received until Start is called.
            tcpServer = new TCPServer(ClientTCPListenPort);
            tcpServer.ReceiveTCPEvent += OnReceiveTCPEvent;

            udpServer = new UDPServer(UDPGroupPort, ClientUDPListenPort, LocalPackHead);
            udpServer.ReceiveUDPBCEvent += OnReceiveUDPEvent;

            // On a Windows logoff or shutdown, every server is told Cancel and all sessions are
            // dropped; the static event keeps a reference to this instance.
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        /// <summary>
        /// Works in three passes: it sends Cancel to every session, then runs ServerOffLine for
        /// each (which removes the entry, raises RecieveM18Event and aborts the thread), then runs
        /// RemoveSessionWithoutSendM18 on any entry still left.
        /// </summary>
        void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            // This pass removes nothing, so it can count forward.
            for (int i = 0; i < SessionList.Count; i++)
            {
                var kv = SessionList.ElementAt(i);
                TCPSession session = kv.Value;
                PackHead send_packageHead = new PackHead(LocalPackHead) { PackageID = Commands.Cancel };
                session.SendCmd(send_packageHead.ToByteArray(), false);
            }

            // ServerOffLine removes the entry, so the index counts down and stays below Count:
            // with three sessions it visits 2, 1 and then 0.
            for (int i = SessionList.Count - 1; i >= 0; i--)
            {
                var kv = SessionList.ElementAt(i);
                Guid guid = kv.Key;
                ServerOffLine(guid);
            }

            for (int i = SessionList.Count - 1; i >= 0; i--)
            {
                var kv = SessionList.ElementAt(i);
                Guid guid = kv.Key;
                RemoveSessionWithoutSendM18(guid);
            }
        }

        #region basic methods

        ///<summary>
        ///Start
        ///</summary>
        public void Start()
        {
            // The TCP and UDP listeners start before the state is set to Idle; both event handlers
            // were already attached in the constructor.
            tcpServer.Start();
            udpServer.Start();
            machineState = MachineStatesType.Idle;
        }

        ///<summary>
        ///Stop
        ///</summary>
        public void Stop()
        {
            // The listeners are stopped first so that no new session can arrive while the current
            // ones are being torn down with Cancel messages and the FTP client is closed.
            tcpServer.Stop();
            udpServer.Stop();
            RemoveAllSession();
            StopFTP();
        }

        /// <summary>
        /// Can be called more than once; after the first call ftp is null and later calls do
        /// nothing.
        /// </summary>
        public void StopFTP()
        {
            if (ftp != null)
            {
                ftp.Stop();
                ftp = null;
            }
        }

        ///<summary>
        ///Restart
        ///</summary>
        public void Restart()
        {
            // Drops every session, sending each server Cancel, then asks udpServer to broadcast
            // again. LastTryConnectTimestamp is not reset, so a reply broadcast inside the
            // throttle window is still ignored.
            RemoveAllSession();
            udpServer.SendBroadCast();
        }

        /// <summary>
        /// Handles the server's connection to ClientTCPListenPort. Only a ServerAck from a
        /// DoNetServer platform becomes a session; any other packet is skipped, and exceptions are
        /// only logged.
        /// </summary>
        private void OnReceiveTCPEvent(object sender, ReceiveTCPEventArgs e)
        {
            Console.WriteLine("client current state " + machineState.ToString() + " in OnReceiveTCPEvent");

            Socket socket = e.socket;
            try
            {
                // A single Receive reads up to 100 bytes. The first two are the length prefix,
                // which is skipped rather than read, so the handshake packet is assumed to fit in
                // the remaining 98 bytes.
                byte[] received = new byte[100];
                socket.Receive(received);
                byte[] packageBytes = new byte[98];
                // Bytes 2 to 99 of the buffer become bytes 0 to 97 of packageBytes, dropping the
                // two-byte prefix.
                Array.Copy(received, 2, packageBytes, 0, packageBytes.Length);
                PackageCoder coder = new PackageCoder(packageBytes);
                PlatformType platform = coder.packHead.platform();
                if (platform == PlatformType.DoNetServer)
                {
                    Console.WriteLine("receive tcp socket form " + coder.packHead.Guid);
                    if (coder.packHead.PackageID == Commands.ServerAck)
                    {
                        AddSession(coder, socket, Commands.ServerAck);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reacts to a server's discovery broadcast by opening a short TCP connection that carries
        /// a ClientAck. The session itself is only built later, when the server connects back with
        /// a ServerAck.
        /// </summary>
        private void OnReceiveUDPEvent(object sender, ReceiveUDPBCEventArgs e)
        {
            Console.WriteLine("client current state " + machineState.ToString() + " in OnReceiveUDPEvent ");

            PackageCoder coder = new PackageCoder(e.btArray);
            PlatformType platform = coder.packHead.platform();
            // A server that already has a session is ignored, so repeated broadcasts do not open
            // duplicate connections.
            if (SessionList.Keys.Contains(coder.packHead.Guid))
            {
                return;
            }
            // For example, with a last attempt at 10:00:00, a broadcast at 10:00:03 gives 3
            // seconds and is dropped, while one at 10:00:05 gives 5, which is not below 5, and
            // goes ahead. A negative span, as after the clock moves back, is not throttled.
            TimeSpan td = DateTime.Now - LastTryConnectTimestamp;
            if (td.TotalSeconds >= 0 && td.TotalSeconds < TimeoutSec)
            {
                return;
            }
            if (platform == PlatformType.DoNetServer)
            {
                Console.WriteLine("receive broadcast form " + coder.packHead.Guid);
                if (coder.packHead.PackageID == Commands.ServerInitial)
                {
                    // The timestamp is set before the connect, so the throttle window starts even
                    // if the TcpClient constructor throws.
                    LastTryConnectTimestamp = DateTime.Now;
                    System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient(e.remoteIP.ToString(), ServerTCPListenPort);
                    PackageCoder send_coder = new PackageCoder(new PackHead(LocalPackHead) { PackageID = Commands.ClientAck });
                    // A ClientAck carries only the header and no preload.
                    send_coder.PreloadBody = null;
                    byte[] bytes = send_coder.ToByteArray();
                    byte[] tcpBytes = new byte[bytes.Length + 2];
                    // BitConverter writes the Int16 in the machine's byte order. For example, a
                    // 40-byte packet gives a 42-byte buffer whose first two bytes hold 40.
                    BitConverter.GetBytes((Int16)bytes.Length).CopyTo(tcpBytes, 0);                       //take coder.TotalLen.toTheServer(PC) is all we need to send, the number we send to the Server is in "tcpBytes[0] ,tcpBytes[1]",
                    bytes.CopyTo(tcpBytes, 2);                                                                       //take the actual "bytes" copy to "tcpBytes"
                    client.Client.Send(tcpBytes);
                    // This connection closes straight away; further traffic for this server uses
                    // the socket accepted in OnReceiveTCPEvent.
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Runs for each command a session reports. A reply is sent only when ExecuteCMD returns
        /// true, and it uses the command and body that ExecuteCMD wrote through the ref parameters.
        /// </summary>
        private void OnReceiveCmdEvent(object sender, ReceiveCmdEventArgs e)
        {
            TCPSession session = e.session;
            byte[] result = null;
            // This is the value cmd keeps when the switch has no case for the packet: an unknown
            // PackageID returns true with cmd left as ServerInitial and result null, so a
            // header-only ServerInitial packet is sent back.
            Commands cmd = Commands.ServerInitial;
            PackageCoder coder = new PackageCoder(e.command);
            if (ExecuteCMD(coder, ref cmd, ref result))
            {
                PackageCoder send_coder = new PackageCoder(new PackHead(LocalPackHead) { PackageID = cmd });
                send_coder.PreloadBody = result;
                session.SendCmd(send_coder.ToByteArray(), false);
            }
        }

        /// <summary>
        /// Dispatches on PackageID. ServerInitial and unknown IDs return true; every other case
        /// sets reply to false, decodes the preload with the matching coder and raises its handler
        /// on the calling thread. Each handler is copied to a local first, so it cannot become null
        /// between the check and the call.
        /// </summary>
        private bool ExecuteCMD(PackageCoder package, ref Commands cmd, ref byte[] result)
        {
            bool reply = true;
            switch (package.packHead.PackageID)
            {
                case Commands.ServerInitial:
                    cmd = Commands.ClientAck;
                    result = null;
                    break;

                case Commands.ServerAck:
                    {
                        reply = false;
                        S12PreloadCoder S12PL = new S12PreloadCoder(package.PreloadBody);
                        // The server's question is stored under its Guid before ReceiveQuestion is
                        // raised.
                        QuestionAnswer.AddAnswer(package.packHead.Guid, S12PL.Question);
                        var handler = ReceiveQuestion;
                        if (handler != null)
                        { 
                            handler(this, new AuthEventArgs(package.packHead.Guid, package.packHead.VersionNumber, package.packHead.MachineType, 
                                S12PL.ServerName, S12PL.IsServerPaired));
                        }
                        break;
                    }
                case Commands.ServerConfirm:
                    {
                        reply = false;
                        S13PreloadCoder S13PL = new S13PreloadCoder(package.PreloadBody);
                        var handler = ReceivePinCodeEvent;
                        if (handler != null)
                        {
                            handler(this, new PinCodeEventArgs(package.packHead.Guid, S13PL.PinCode));
                        }
                        break;
                    }
                case Commands.ServerStep:
                    {
                        reply = false;
                        S14PreloadCoder S14PL = new S14PreloadCoder(package.PreloadBody);
                        var handler = ReceiveGroupInfoEvent;
                        if(handler != null)
                        {
                            handler(this, new ReceiveGroupInfoEventArgs(package.packHead.Guid, package.packHead.VersionNumber, S14PL.GroupName, S14PL.DeviceName, S14PL.MACAddress));
                        }
                        break;
                    }
                case Commands.ServerSecondPhase:
                    {
                        reply = false;
                        S15PreloadCoder S15PL = new S15PreloadCoder(package.PreloadBody);
                        var handler = AuthCompletedEvent;
                        if (handler != null)
                        {
                            handler(this, new AuthEventArgs(package.packHead.Guid, package.packHead.VersionNumber, package.packHead.MachineType, S15PL.AuthResult));
                        }
                        // When authentication fails, the session is dropped after the event:
                        // Cancel is sent, the entry is removed and its receive thread is aborted.
                        if (!S15PL.AuthResult)
                        {
                            RemoveSession(package.packHead.Guid);
                        }
                        break;
                    }
                case Commands.ServerReady:
                    reply = false;
                    S31PreloadCoder S31PL = new S31PreloadCoder(package.PreloadBody);
                    // The credentials are stored before CreateClientFtp, because it reads
                    // FTPUserName and FTPPassword to build the client.
                    this.FTPUserName = S31PL.FtpAccount;
                    this.FTPPassword = S31PL.FtpPassWord;
                    string[] rootPath = new string[] { homeFavoritesPath, homeMusicPath, homePhotoPath, homeVideoPath, homeFolderPath };
                    // An FTP client is created only if ipList has an address for this Guid;
                    // otherwise ftp stays null.
                    CreateClientFtp(package.packHead.Guid, rootPath);
                    {
                        var handler = RecieveS31Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.ServerRetry:
                    reply = false;
                    S32PreloadCoder S32PL = new S32PreloadCoder(package.PreloadBody);
                    var handler1 = RecieveServerConfEvent;
                    if (handler1 != null)
                    {
                        handler1(this, new MachineStateEventArgs(package.packHead.Guid,S32PL.IsReady,S32PL.IsUsedPW,S32PL.Password,S32PL.ContactSyncPolicy,S32PL.CalendarSyncPolicy,S32PL.MyFavoritePolicy,S32PL.MusicSyncPolicy,S32PL.PhotoSyncPolicy,S32PL.VideoSyncPolicy,S32PL.SyncFolderSyncPolicy));
                    }
                    break;
                // The state is switched to Sync before subscribers are told about the server's
                // sync request.
                case Commands.ServerFinal:
                    reply = false;
                    machineState = MachineStatesType.Sync;
                    {
                        var handler = RecieveServerSyncRequesEvent;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                // Only the event is raised; the session stays in SessionList until a handler or
                // another message removes it.
                case Commands.ServerShutdown:
                    reply = false;
                    {
                        var handler = ServerRemovedEvent;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncStart:
                    reply = false;
                    M1PreloadCoder M1PL = new M1PreloadCoder(package.PreloadBody);
                    {
                        var handler = RecieveM1Event;
                        if (handler != null)
                        {
                            handler(this, new M1M2EventArgs(package.packHead.Guid, M1PL.Type, M1PL.Knowledge));
                        }
                        break;
                    }
                case Commands.SyncData:
                    reply = false;
                    M1PreloadCoder M2PL = new M1PreloadCoder(package.PreloadBody);
                    {
                        var handler = RecieveM2Event;
                        if (handler != null)
                        {
                            handler(this, new M1M2EventArgs(package.packHead.Guid, M2PL.Type, M2PL.Knowledge));
                        }
                        break;
                    }
                case Commands.SyncAck:
                    reply = false;
                    ItemCountPacket M3PL = new ItemCountPacket(package.PreloadBody);
                    {
                        var handler = RecieveM3Event;
                        if (handler != null)
                        {
                            handler(this, new ItemCountEventArgs(package.packHead.Guid, M3PL.Type, M3PL.Count));
                        }
                        break;
                    }
                case Commands.SyncHub:
                    reply = false;
                    {
                        var handler = RecieveM4Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                // The merge-data preload is decoded with the "DECODING" mode; the matching Send
                // methods build theirs with "ENCODING".
                case Commands.SyncPause:
                    reply = false;
                    MergeDataPacket M5PL = new MergeDataPacket(package.PreloadBody, "DECODING");
                    {
                        var handler = RecieveM5Event;
                        if (handler != null)
                        {
                            handler(this, new MergeDataEventArgs(package.packHead.Guid, M5PL.MergeDataEntry));
                        }
                    } 
                    break;
                case Commands.SyncIdle:
                    reply = false;
                    ItemCountPacket M6PL = new ItemCountPacket(package.PreloadBody);
                    {
                        var handler = RecieveM6Event;
                        if (handler != null)
                        {
                            handler(this, new ItemCountEventArgs(package.packHead.Guid, M6PL.Type, M6PL.Count));
                        }
                        break;
                    }
                case Commands.SyncUpload:
                    reply = false;
                    MergeDataPacket M7PL = new MergeDataPacket(package.PreloadBody, "DECODING");
                    {
                        var handler = RecieveM7Event;
                        if (handler != null)
                        {
                            handler(this, new MergeDataEventArgs(package.packHead.Guid, M7PL.MergeDataEntry));
                        }
                        break;
                    }
                case Commands.SyncUploadChunk:
                    reply = false;
                    {
                        var handler = RecieveM8Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncDeleteRequest:
                    reply = false;
                    {
                        var handler = RecieveM9Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncDownload:
                    reply = false;
                    {
                        var handler = RecieveM10Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncComplete:
                    reply = false;
                    {
                        var handler = RecieveM11Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncVerify:
                    reply = false;
                    {
                        var handler = RecieveM12Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.SyncMetadata:
                    reply = false;
                    ItemCountPacket M13PL = new ItemCountPacket(package.PreloadBody);
                    {
                        var handler = RecieveM13Event;
                        if (handler != null)
                        {
                            handler(this, new ItemCountEventArgs(package.packHead.Guid, M13PL.Type, M13PL.Count));
                        }
                        break;
                    }
                case Commands.SyncPreview:
                    reply = false;
                    MergeDataPacket M14PL = new MergeDataPacket(package.PreloadBody, "DECODING");
                    {
                        var handler = RecieveM14Event;
                        if (handler != null)
                        {
                            handler(this, new MergeDataEventArgs(package.packHead.Guid, M14PL.MergeDataEntry));
                        }
                        break;
                    }
                case Commands.SyncCommit:
                    reply = false;
                    M15PreloadCoder M15PL = new M15PreloadCoder(package.PreloadBody);
                    {
                        var handler = RecieveM15Event;
                        if (handler != null)
                        {
                            handler(this, new M15EventArgs(package.packHead.Guid, M15PL.IsOK));
                        }
                        break;
                    }
                case Commands.Reset:
                    reply = false;
                    M16PreloadCoder M16PL = new M16PreloadCoder(package.PreloadBody);
                    {
                        var handler = RecieveM16Event;
                        if (handler != null)
                        {
                            handler(this, new ErrorEventArgs(package.packHead.Guid, M16PL.ErrorID, M16PL.Message));
                        }
                        break;
                    }
                // A heartbeat only refreshes the session's timer through UpdateSyncTime; nothing
                // is sent back.
                case Commands.Alive:
                    reply = false;
                    UpdateSyncTime(package.packHead.Guid);
                    
                    break;
                // Cancel from the server returns this client to Idle and runs ServerOffLine, which
                // drops the session, raises RecieveM18Event and aborts the receive thread.
                case Commands.Cancel:
                    reply = false;
                    machineState = MachineStatesType.Idle;
                    ServerOffLine(package.packHead.Guid);
                    break;
                // Authenticate is the same command that SendSyncFinishMessage sends; receiving it
                // resets this client to Idle and raises RecieveM19Event.
                case Commands.Authenticate:
                    reply = false;
                    machineState = MachineStatesType.Idle;
                    {
                        var handler = RecieveM19Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.Abort:
                    reply = false;
                    {
                        var handler = RecieveM20Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.Finish:
                    reply = false;
                    {
                        var handler = RecieveM21Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.Query:
                    reply = false;
                    {
                        var handler = RecieveM32Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                case Commands.ErrorReport:
                    reply = false;
                    {
                        var handler = RecieveM34Event;
                        if (handler != null)
                        {
                            handler(this, new BasicEventArgs(package.packHead.Guid));
                        }
                        break;
                    }
                // An unknown ID leaves reply true, which makes the caller answer with a
                // header-only packet.
                default:
                    break;
            }
            return reply;
        }

        /// <summary>
        /// The session is unhooked and removed first, so it raises no further events.
        /// RecieveM18Event then fires, and the thread is aborted last, so that the event is always
        /// raised before the abort.
        /// </summary>
        private void ServerOffLine(Guid guid)
        {
            RemoveSessionWithoutAbortThread(guid);
            var handler = RecieveM18Event;
            if (handler != null)
            {
                handler(this, new BasicEventArgs(guid));
            }
            AbortSessionThread(guid);
        }

        /// <summary>
        /// Stops the heartbeat timer of the session for this Guid; if there is no session, nothing
        /// happens.
        /// </summary>
        public void StopHeartBeat(Guid guid)
        {
            StopSyncTimer(guid);
        }

        /// <summary>
        /// Builds the session for a server's ServerAck. If the Guid is already present, the old
        /// session is taken offline first, so the Add calls do not throw. The session, its receive
        /// thread and its address are then recorded under the lock, the ServerAck is run through
        /// ExecuteCMD, and finally the header is handed over and the heartbeat starts.
        /// </summary>
        private void AddSession(PackageCoder package, Socket socket, Commands currentState)
        {
            Console.WriteLine("server current state " + machineState.ToString() + " in AddSession ");
            Console.WriteLine("AddSession,guid is : " + package.packHead.Guid);
            PackageCoder coder = new PackageCoder(package);
            if (SessionList.Keys.Contains(coder.packHead.Guid))
            {
                ServerOffLine(package.packHead.Guid);
            }
            TCPSession session = new TCPSession(socket, coder.packHead, currentState);
            lock (SessionList)
            {
                SessionList.Add(coder.packHead.Guid, session);
                session.ReceiveCmdEvent += OnReceiveCmdEvent;
                session.TimeOutEvent += OnTimeOutEvent;
                session.SocketFailEvent += session_SocketFailEvent;
                // The receive loop runs on a background thread, so it does not keep the process
                // alive on exit.
                Thread thread = new Thread(session.Receive);
                thread.IsBackground = true;
                thread.Start();
                threadList.Add(coder.packHead.Guid, thread);
                ipList.Add(coder.packHead.Guid, socket.RemoteEndPoint.ToString().Split(':')[0]);
            }

            byte[] result = null;
            Commands cmd = Commands.ServerInitial;
            // For ServerAck, ExecuteCMD raises ReceiveQuestion and returns false, so nothing is
            // sent here.
            if (ExecuteCMD(coder, ref cmd, ref result))
            {
                Send(coder.packHead.Guid, cmd, result);
            }
            session.UpdateLocalPackageHead(LocalPackHead);
            session.StartSync();
        }

        /// <summary>
        /// A socket failure is handled like a server Cancel: the session is dropped and
        /// RecieveM18Event is raised.
        /// </summary>
        private void session_SocketFailEvent(object sender, BasicEventArgs e)
        {
            ServerOffLine(e.RequestGuid);
        }

        /// <summary>
        /// Unlike RemoveSessionWithoutAbortThread, this sends Cancel to the server before the entry
        /// is removed and does not detach the event handlers; the receive thread is then aborted.
        /// </summary>
        private void RemoveSession(Guid guid)
        {
            lock (SessionList)
            {
                ipList.Remove(guid);
            }
            TCPSession value = null;
            if (SessionList.TryGetValue(guid, out value))
            {
                PackHead send_packageHead = new PackHead(LocalPackHead) { PackageID = Commands.Cancel };
                value.SendCmd(send_packageHead.ToByteArray(), false);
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
        /// Detaches the handlers and removes the entry but leaves the thread running; ServerOffLine
        /// calls AbortSessionThread afterwards, once it has raised its event.
        /// </summary>
        private void RemoveSessionWithoutAbortThread(Guid guid)
        {
            lock (SessionList)
            {
                ipList.Remove(guid);
            }
            TCPSession value = null;
            if (SessionList.TryGetValue(guid, out value))
            {
                value.ReceiveCmdEvent -= OnReceiveCmdEvent;
                value.TimeOutEvent -= OnTimeOutEvent;
                value.SocketFailEvent -= session_SocketFailEvent;
                lock (SessionList)
                {
                    SessionList.Remove(guid);
                }
            }
        }

        /// <summary>
        /// Removes and aborts the receive thread recorded for the Guid; an unknown Guid does
        /// nothing.
        /// </summary>
        private void AbortSessionThread(Guid guid)
        {
            Thread thread = null;
            if (threadList.TryGetValue(guid, out thread))
            {
                lock (SessionList)
                {
                    threadList.Remove(guid);
                }
                if (thread != null)
                {
                    thread.Abort();
                }
            }
        }

        /// <summary>
        /// Detaches, removes and aborts without sending Cancel and without raising RecieveM18Event;
        /// it is used where the peer is already gone or has been told by other code.
        /// </summary>
        private void RemoveSessionWithoutSendM18(Guid guid)
        {
            lock (SessionList)
            {
                ipList.Remove(guid);
            }
            TCPSession value = null;
            if (SessionList.TryGetValue(guid, out value))
            {
                value.ReceiveCmdEvent -= OnReceiveCmdEvent;
                value.TimeOutEvent -= OnTimeOutEvent;
                value.SocketFailEvent -= session_SocketFailEvent;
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
                if (thread != null)
                {
                    thread.Abort();
                }
            }
        }

        /// <summary>
        /// Sends Cancel to every session, then removes them in reverse index order so each index
        /// stays valid as the dictionary shrinks. No RecieveM18Event is raised.
        /// </summary>
        private void RemoveAllSession()
        {
            for (int i = 0; i < SessionList.Count; i++)
            {
                var kv = SessionList.ElementAt(i);
                TCPSession session = kv.Value;
                PackHead send_packageHead = new PackHead(LocalPackHead) { PackageID = Commands.Cancel };
                session.SendCmd(send_packageHead.ToByteArray(), false);
            }

            for (int i = SessionList.Count - 1; i >= 0; i--)
            {
                var kv = SessionList.ElementAt(i);
                Guid guid = kv.Key;
                RemoveSessionWithoutSendM18(guid);
            }
        }

        #endregion

        #region Authentication

        public event EventHandler<AuthEventArgs> AuthCompletedEvent;
        public event EventHandler<PinCodeEventArgs> ReceivePinCodeEvent;
        public event EventHandler<ReceiveGroupInfoEventArgs> ReceiveGroupInfoEvent;

        /// <summary>
        /// Sends ClientRetry with a preload carrying only the isOK flag.
        /// </summary>
        public void PassWordOK(Guid guid, bool isOK)
        {
            C32PreloadCoder C32CC = new C32PreloadCoder(isOK);
            Send(guid, Commands.ClientRetry, C32CC.ToByteArray());
        }

        #endregion

        #region Config & Cancel Sync Request

        public event EventHandler<MachineStateEventArgs> RecieveServerConfEvent;

        #endregion

        #region RecieveServerSyncRequesEvent

        public event EventHandler<BasicEventArgs> RecieveServerSyncRequesEvent;

        #endregion

        #region server remove

        public event EventHandler<BasicEventArgs> ServerRemovedEvent;

        #endregion

        #region MachineState

        /// <summary>
        /// Sends ClientFinal carrying the ready flag and the request details from e.
        /// </summary>
        public void SendMachineState(Guid guid, bool isReady, RecieveSyncRequestEventArgs e)
        {
            C41PreloadCoder C41CC = new C41PreloadCoder(isReady, e);
            Send(guid, Commands.ClientFinal, C41CC.ToByteArray());
        }

        
        public event EventHandler<AuthEventArgs> ReceiveQuestion;
        /// <summary>
        /// Moves this client to Authenticate and sends the chosen group and device names as
        /// ClientSecondPhase.
        /// </summary>
        public void SendGroupAndDeviceName(Guid guid, string groupName, string deviceName)
        {
            this.machineState = MachineStatesType.Authenticate;
            C23PreloadCoder coder = new C23PreloadCoder(guid, groupName, deviceName);
            Send(guid, Commands.ClientSecondPhase, coder.ToByteArray());
        }

        /// <summary>
        /// Moves this client to Match and sends ClientConfirm with the computer name.
        /// </summary>
        public void SendAnswer(Guid guid, string computerName)
        {
            this.machineState = MachineStatesType.Match;
            C13PreloadCoder C13PL = new C13PreloadCoder(guid, computerName);
            Send(guid, Commands.ClientConfirm, C13PL.ToByteArray());
        }

        /// <summary>
        /// The state becomes Sync before the send, so it stays Sync even when Send returns false.
        /// </summary>
        public bool BeginSync(Guid guid, bool isReady, RecieveSyncRequestEventArgs e)
        {
            this.machineState = MachineStatesType.Sync;
            C31PreloadCoder C31CC = new C31PreloadCoder(isReady, e);
            return Send(guid, Commands.ClientReady, C31CC.ToByteArray());
        }


        #endregion

        #region M1-M16

        /// <summary>
        /// Returns false when there is no session for the Guid, and otherwise returns whatever
        /// SendCmd reports; a null preload sends the header only. The lookup is done without taking
        /// the lock.
        /// </summary>
        private bool Send(Guid guid, Commands cmd, byte[] preload)
        {
            bool result = false;
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                PackageCoder send_coder = new PackageCoder(new PackHead(LocalPackHead) { PackageID = cmd });
                send_coder.PreloadBody = preload;
                result = session.SendCmd(send_coder.ToByteArray(), false);
            }
            return result;
        }

        /// <summary>
        /// Like the other M-series senders below, this wraps the payload in its coder and discards
        /// Send's result, so a missing session goes unnoticed by the caller.
        /// </summary>
        public void SendM1Message(Guid guid, ItemType type, byte[] btArray)
        {
            M1PreloadCoder M1PL = new M1PreloadCoder(type, btArray);
            Send(guid, Commands.SyncStart, M1PL.ToByteArray());
        }
        public void SendM2Message(Guid guid, ItemType type, byte[] btArray)
        {
            M2PreloadCoder M2PL = new M2PreloadCoder(type, btArray);
            Send(guid, Commands.SyncData, M2PL.ToByteArray());
        }

        public void SendM3Message(Guid guid, ItemType type, uint count)
        {
            ItemCountPacket M3PL = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncAck, M3PL.ToByteArray());
        }

        public void SendM4Message(Guid guid)
        {
            Send(guid, Commands.SyncHub, null);
        }

        public void SendM5Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket M5PL = new MergeDataPacket(btArray, "ENCODING");
            Send(guid, Commands.SyncPause, M5PL.ToByteArray());
        }
        public void SendM6Message(Guid guid, ItemType type, uint count)
        {
            ItemCountPacket M6PL = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncIdle, M6PL.ToByteArray());
        }
        public void SendM7Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket M7PL = new MergeDataPacket(btArray, "ENCODING");
            Send(guid, Commands.SyncUpload, M7PL.ToByteArray());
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
            ItemCountPacket M13PL = new ItemCountPacket(type, count);
            Send(guid, Commands.SyncMetadata, M13PL.ToByteArray());
        }
        public void SendM14Message(Guid guid, byte[] btArray)
        {
            MergeDataPacket M14PL = new MergeDataPacket(btArray, "ENCODING");
            Send(guid, Commands.SyncPreview, M14PL.ToByteArray());
        }

        public void SendM15Message(Guid guid, bool isOK)
        {
            M15PreloadCoder M15PL = new M15PreloadCoder(isOK);
            Send(guid, Commands.SyncCommit, M15PL.ToByteArray());
        }

        public void SendErrorMessage(Guid guid, ushort errorID, string message)
        {
            M16PreloadCoder M16PL = new M16PreloadCoder(errorID, message);
            Send(guid, Commands.Reset, M16PL.ToByteArray());
        }
        /// <summary>
        /// Resets this client to Idle and sends Authenticate with no preload; the server's own
        /// Authenticate message is handled the same way in ExecuteCMD.
        /// </summary>
        public void SendSyncFinishMessage(Guid guid)
        {
            this.machineState = MachineStatesType.Idle;
            Send(guid, Commands.Authenticate, null);
        }
        public void SendM20(Guid guid)
        {
            Send(guid, Commands.Abort, null);
        }
        public void SendM31Message(Guid guid)
        {
            Send(guid, Commands.Notify, null);
        }
        public void SendM33Message(Guid guid)
        {
            Send(guid, Commands.Reply, null);
        }

        #region Event
        /// <summary>
        /// These are public delegate fields rather than events, so outside code can replace or
        /// invoke them; ExecuteCMD reads each one into a local before calling it.
        /// </summary>
        public EventHandler<BasicEventArgs> RecieveS31Event;
        public EventHandler<M1M2EventArgs> RecieveM1Event;
        public EventHandler<M1M2EventArgs> RecieveM2Event;
        public EventHandler<ItemCountEventArgs> RecieveM3Event;
        public EventHandler<BasicEventArgs> RecieveM4Event;
        public EventHandler<MergeDataEventArgs> RecieveM5Event;
        public EventHandler<ItemCountEventArgs> RecieveM6Event;
        public EventHandler<MergeDataEventArgs> RecieveM7Event;
        public EventHandler<BasicEventArgs> RecieveM8Event;
        public EventHandler<BasicEventArgs> RecieveM9Event;
        public EventHandler<BasicEventArgs> RecieveM10Event;
        public EventHandler<BasicEventArgs> RecieveM11Event;
        public EventHandler<BasicEventArgs> RecieveM12Event;
        public EventHandler<ItemCountEventArgs> RecieveM13Event;
        public EventHandler<MergeDataEventArgs> RecieveM14Event;
        public EventHandler<M15EventArgs> RecieveM15Event;
        public EventHandler<ErrorEventArgs> RecieveM16Event;
        public EventHandler<BasicEventArgs> RecieveM18Event;
        public EventHandler<BasicEventArgs> RecieveM19Event;
        public EventHandler<BasicEventArgs> RecieveM20Event;
        public EventHandler<BasicEventArgs> RecieveM21Event;
        public EventHandler<BasicEventArgs> RecieveM32Event;
        public EventHandler<BasicEventArgs> RecieveM34Event;

        #endregion

        #endregion


        #region TimeOutEvent
        public event EventHandler<BasicEventArgs> TimeOutEvent;
        /// <summary>
        /// Subscribers are told about the timeout first, then the session is dropped without Cancel
        /// and without RecieveM18Event.
        /// </summary>
        private void OnTimeOutEvent(object sender, BasicEventArgs e)
        {
            var handler = TimeOutEvent;
            if (handler != null)
            {
                handler(this, e);
            }
            RemoveSessionWithoutSendM18(e.RequestGuid);
        }
        #endregion

        #region Timer

        /// <summary>
        /// Calls Update on the session for this Guid, which is how an Alive message keeps it from
        /// timing out; an unknown Guid is ignored.
        /// </summary>
        private void UpdateSyncTime(Guid guid)
        {
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.Update();
            }
        }

        /// <summary>
        /// Starts the session's heartbeat timer; AddSession does the same directly on the new
        /// session.
        /// </summary>
        private void StartSyncTimer(Guid guid)
        {
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.StartSync();
            }
        }

        private void StopSyncTimer(Guid guid)
        {
            TCPSession session = null;
            if (SessionList.TryGetValue(guid, out session))
            {
                session.StopSync();
            }
        }
        #endregion

        #region Ftp

        /// <summary>
        /// Any existing FTP client is stopped and cleared first. A new one is built only when
        /// ipList has an address for the Guid, using the credentials taken from ServerReady.
        /// </summary>
        private void CreateClientFtp(Guid guid, string[] rootPath)
        {
            Console.WriteLine("CreateClientFtp");
            if (ftp != null)
            {
                Console.WriteLine("CreateClientFtp Stop");
                ftp.Stop();
                ftp = null;
            }
            string ip = null;
            if (ipList.TryGetValue(guid, out ip))
            {
                Console.WriteLine("CreateClientFtp ip : {0}", ip);
                ftp = new FTPClients(ip, FTPUserName, FTPPassword, rootPath);
            }
        }

        /// <summary>
        /// Needs an FTP client created by a ServerReady; each mode maps to one FTP call, and any
        /// other mode returns false.
        /// </summary>
        public bool SendData(string remotePath, string localPath, ItemType type, FileOPMode mode)
        {
            bool result = false;
            switch (mode)
            {
                case FileOPMode.Upload:
                    result = ftp.Upload(remotePath, localPath, type);
                    break;
                case FileOPMode.DownLoad:
                    result = ftp.Download(remotePath, localPath, type);
                    break;
                case FileOPMode.Delete:
                    result = ftp.DeleteFile(remotePath, type);
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Does nothing when no FTP client exists.
        /// </summary>
        public void SyncDir(ItemType type)
        {
            Console.WriteLine("SyncDir-----------------------------------");
            if (ftp != null)
            {
                ftp.SyncDir(type);
            }

        }
        #endregion
    }
}
