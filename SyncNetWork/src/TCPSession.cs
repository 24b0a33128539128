/*
 * Runs one TCP connection: reads length-prefixed frames, checks each command against the state
 * machine, and sends commands framed the same way. Receive and SendCmd both advance CurrentState
 * through States.CompareState under stateLock, so an outgoing command must also fit whatever was
 * last sent or received. A one-shot timer raises TimeOutEvent when the idle limit passes without a
 * refresh, and StartSync adds a periodic Alive heartbeat built from the last sent header. Socket
 * errors and a peer close raise SocketFailEvent; Close stops both timers and the socket.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyncNetWork
{
    /// <summary>
    /// 基于TCP的Session
    /// </summary>
    public class TCPSession
    {
        public event EventHandler<ReceiveCmdEventArgs> ReceiveCmdEvent;
        public event EventHandler<BasicEventArgs> TimeOutEvent;
        
        public event EventHandler<BasicEventArgs> SocketFailEvent;

        /// <summary>
        /// One-shot idle timer; the LastSendOrReceiveTime setter rearms it and Close sets it to
        /// null.
        /// </summary>
        public System.Timers.Timer lastSendOrReceiveTimer;

        public System.Timers.Timer syncTimer; 

        private DateTime lastSendOrReceiveTime;

        /// <summary>
        /// 原始socket
        /// </summary>
        private Socket socket;


        /// <summary>
        /// 2 * 60 * 1000 = 120,000 ms is the idle limit before TimeOutEvent; SyncHeartBeat is
        /// 15,000 ms between Alive packets.
        /// </summary>
        private static  int SessionTimeOut = 2 * 60 * 1000;
        private static int SyncHeartBeat = 15 * 1000;

        /// <summary>
        /// 记录LastSend - LastReceive
        /// </summary>
        public DateTime LastSendOrReceiveTime
        {
            get
            {
                return lastSendOrReceiveTime;
            }
            set
            {
                lastSendOrReceiveTime = value;

                // Disabling and then enabling restarts the one-shot countdown from zero. The
                // setter uses the timer, so it must not run after Close has set it to null.
                lastSendOrReceiveTimer.Enabled = false;

                lastSendOrReceiveTimer.Enabled = true;
                lastSendOrReceiveTimer.Interval = SessionTimeOut;
                System.Console.WriteLine("Update timeout" + SessionTimeOut);


            }
        }

        /// <summary>
        /// 远程机器包头
        /// </summary>
        private PackHead remotePackageHead;
        /// <summary>
        /// 本机包头
        /// </summary>
        private PackHead localPackageHead;

        /// <summary>
        /// 会话状态
        /// </summary>
        private  bool open;
        
         /// <summary>
        /// 命令状态
        /// </summary>
        private Commands CurrentState;


        /// <summary>
        /// 锁
        /// </summary>
        private object stateLock;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="head"></param>
        /// <param name="currentState"></param>
        public TCPSession(Socket socket, PackHead head,Commands currentState)
        {
            this.socket = socket;
            this.socket.NoDelay = true;
            this.socket.DontFragment = true;
            // A send that stays blocked for more than 10 seconds throws, and SendCmd turns that
            // into SocketFailEvent.
            this.socket.SendTimeout = 10 * 1000;
            this.remotePackageHead = new PackHead(head);

            // The first packet in either direction is checked against this starting command.
            this.CurrentState = currentState;
            open = true;




            lastSendOrReceiveTimer = new System.Timers.Timer();
            lastSendOrReceiveTimer.Interval = SessionTimeOut;
            lastSendOrReceiveTimer.AutoReset = false;
            lastSendOrReceiveTimer.Enabled = true;
            lastSendOrReceiveTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimeOut);
            lastSendOrReceiveTimer.Start();
            // Setting the property right after the timer starts restarts the countdown and records
            // the creation time.
            LastSendOrReceiveTime = DateTime.Now;
            stateLock = new object();
        }

        /// <summary>
        /// 更新本地记录数据包
        /// </summary>
        /// <param name="head"></param>
        public void UpdateLocalPackageHead(PackHead head)
        {
            // Only the first header given here is kept; SendCmd still replaces localPackageHead
            // with each header it sends.
            if (localPackageHead != null)
            {
                return;
            }
            localPackageHead = head;
        }


        /// <summary>
        /// 持续发送消息包
        /// </summary>
        public void StartSync()
        {
             // Each tick sends localPackageHead, so it must already be set by an earlier SendCmd
             // or UpdateLocalPackageHead.
             this.syncTimer = new System.Timers.Timer();
            syncTimer.Interval = SyncHeartBeat;
            syncTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnSyncTimerElapsed);
            syncTimer.Enabled = true;
            syncTimer.Start();
        }

        /// <summary>
        /// 停止同步
        /// </summary>
        public void StopSync()
        {
            // A repeated call finds syncTimer null and does nothing.
            if (syncTimer != null)
            {
                syncTimer.Stop();
                syncTimer.Close();
                syncTimer = null;
            }
        }

        public void Update()
        {
            // Restarts the idle timeout, as an accepted incoming packet does. SendCmd does not, so
            // sending alone never holds off TimeOutEvent.
            LastSendOrReceiveTime = DateTime.Now; 
        }


        /// <summary>
        /// 事件处理心跳
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSyncTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Console.WriteLine("send alive");
            // Reuses the last sent header with its command switched to Alive. Alive always passes
            // CompareState and then becomes the current state, so the next command in either
            // direction passes too.
            localPackageHead.PackageID = Commands.Alive;
            SendCmd(localPackageHead.ToByteArray(),true);
        }

        private void OnTimeOut(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Console.WriteLine("{0} Time Out :{1} ", remotePackageHead.Guid, DateTime.Now.TimeOfDay);
            // Only the heartbeat stops here; the socket stays open until a subscriber or another
            // caller closes the session.
            StopSync();
            EventHandler<BasicEventArgs> handler = TimeOutEvent;
            if (handler != null)
            {
                handler(this, new BasicEventArgs(remotePackageHead.Guid));
            }
        }

        /// <summary>
        /// 接收数据包
        /// </summary>
        public void Receive()
        {
            try
            {
                // Polls instead of blocking. Each pass reads a frame when bytes are waiting,
                // otherwise checks for a peer close, then sleeps 1 ms; the loop runs until open is
                // cleared here or by Close.
                if (socket.Connected)
                {
                    bool run = open;
                    while (run)
                    {
                        if (socket.Available > 0)
                        {
                            try
                            {
                                int index = 0;
                                byte[] headData = new byte[2];
                                int received = 0;
                                // A frame is a 2-byte length in BitConverter's machine byte order
                                // followed by that many payload bytes. Receive is repeated because
                                // one call can return fewer bytes than asked, and a return of 0
                                // means the peer closed during the read.
                                while (index < headData.Length)
                                {
                                    received = socket.Receive(headData, index, headData.Length - index, SocketFlags.None);
                                    if (received == 0)
                                        break;
                                    index += received;
                                }
                                if (index < headData.Length)
                                {
                                    open = false;
                                    // continue skips the run refresh at the end of the loop; the
                                    // cleared open flag then stops the loop at the !open check on
                                    // a later pass.
                                    continue;
                                }
                                Int16 length = BitConverter.ToInt16(headData, 0);
                                // A negative length closes the session; SendCmd produces one when
                                // its payload exceeds 32,767 bytes.
                                if (length < 0)
                                {
                                    Console.WriteLine("Receive invalid package length : {0}", length);
                                    open = false;
                                    continue;
                                }

                                byte[] packageData = new byte[length];
                                index = 0;
                                while (index < length)
                                {
                                    received = socket.Receive(packageData, index, length - index, SocketFlags.None);
                                    if (received == 0)
                                        break;
                                    index += received;
                                }
                                if (index < length)
                                {
                                    open = false;
                                    continue;
                                }
                                // A zero-length frame is read and ignored.
                                if (length > 0)
                                {
                                    PackHead head = new PackHead(packageData);
                                    bool auth = false;

                                    lock (stateLock)
                                    {
                                        // The payload starts with a PackHead whose PackageID is
                                        // the command checked; a rejected command is logged and
                                        // dropped without refreshing the timeout.
                                        auth = States.CompareState(ref CurrentState, head.PackageID);
                                    }
                                    if (auth)
                                    {
                                        LastSendOrReceiveTime = DateTime.Now;
                                        EventHandler<ReceiveCmdEventArgs> handler = ReceiveCmdEvent;
                                        if (handler != null)
                                        {
                                            // Subscribers run on this receiving thread with the
                                            // whole payload, so the next frame waits until they
                                            // return.
                                            handler(this, new ReceiveCmdEventArgs(this, packageData));
                                        }
                                    }
                                    else
                                    {
                                        System.Console.WriteLine("{0} Receive from {1} fail ,CurrentState is : {2}, nextState is : {3}", head.Guid, remotePackageHead.Guid, CurrentState, head.PackageID);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception while parsing or handling one frame is logged, and
                                // the loop moves on to the next frame.
                                Console.WriteLine("Receive " + ex.StackTrace);
                                Console.WriteLine("Receive " + ex.Message);
                            }
                        }
                        else if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                        {
                            //可读而无数据:对方已关闭连接
                            open = false;
                            EventHandler<BasicEventArgs> handler = SocketFailEvent;
                            if (handler != null)
                            {
                                handler(this, new BasicEventArgs(remotePackageHead.Guid));
                            }
                        }
                        if (!open)
                        {
                            break;
                        }
                        Thread.Sleep(1);
                        run = open && this.open;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine("ThreadAbortSession");
            }
            finally
            {
                // However the loop ends, even when the socket was not connected at entry, the
                // session is closed.
                Close();
            }
        }

        

        /// <summary>
        /// 发送指令包
        /// </summary>
        /// <param name="bt"></param>
        /// <returns></returns>
        public bool  SendCmd(byte[] bt,bool isSync=false)
        {
            bool returnRes = false;
            if (socket.Connected)
            {
                try
                {
                    PackHead head = new PackHead(bt);
                    bool auth = false;

                    lock (stateLock)
                    {
                        // Outgoing commands pass the same state check; for example, after
                        // receiving ServerAck the session may send ClientConfirm. A rejected send
                        // is logged, nothing is written and false is returned.
                        auth = States.CompareState(ref CurrentState, head.PackageID);
                    }
                    if (auth)
                    {
                        localPackageHead = new PackHead(head);
                        byte[] data = new byte[bt.Length + 2];
                        // The length prefix is cast to Int16, so a payload over 32,767 bytes wraps
                        // to a negative value, which Receive treats as invalid.
                        BitConverter.GetBytes((Int16)bt.Length).CopyTo(data, 0);
                        bt.CopyTo(data, 2);
                        socket.SendBufferSize = 0;
                        socket.Send(data);
                        
                        returnRes = true;
                    }
                    else
                    {
                        System.Console.WriteLine("{0} send to {1} fail ,CurrentState is : {2}, nextState is : {3}", head.Guid, remotePackageHead.Guid, CurrentState, head.PackageID);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Soceket Close " + ex);
                    returnRes = false;
                    // Any exception here, whether from parsing bt or from the socket, raises
                    // SocketFailEvent and returns false; the session itself stays open.
                    EventHandler<BasicEventArgs> handler = SocketFailEvent;
                    if (handler != null)
                    {
                        handler(this, new BasicEventArgs(remotePackageHead.Guid));
                    }
                }
            }
            return returnRes;
        }

        /// <summary>
        /// 关闭会话
        /// </summary>
        public void Close()
        {
            // Clearing open lets a running Receive loop exit. Close is also reached from Receive's
            // finally, and the null checks plus the caught Shutdown let a second call pass.
            open = false;
            StopSync();
            if (lastSendOrReceiveTimer != null)
            {
                lastSendOrReceiveTimer.Stop();
                lastSendOrReceiveTimer.Close();
                lastSendOrReceiveTimer = null;
            }
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch { }
            socket.Close();
        }
    }
}
