/*
 * Announces this host by UDP broadcast and listens for broadcasts on another port, raising
 * ReceiveUDPBCEvent with each datagram's bytes and sender address. The constructor creates both
 * sockets and binds the listener; Start launches the receive thread and sends the announcement,
 * and SendBroadCast repeats it later. Close clears IsRunning and closes both sockets, which ends
 * the receive loop.
 */
using System;
using System.Net.Sockets;

using System.Net;
using System.Threading;

namespace SyncNetWork
{
    /// <summary>
    /// UDP的数据包头格式
    ///              4byte       8Byte           4Byte            1Byte          2Byte              2Byte               1Byte
    /// |HeaderType|FromIP|FromMac(Source)|ToIP|ToMac(Target)|PackageType|PackageID|PackageIndex|PackageCount|PackageLength|VersionID| 
    /// 类型	    头	 方	           MAC	  尾	MAC（目的）	包类型	PCType	MessageType	子包序号	子包总数	长度	     Version ID  |
    ///Total:24 Byte
    /// 
    /// UDPServer 广播事件
    /// </summary>
    public class UDPServer
    {
        public event EventHandler<ReceiveUDPBCEventArgs> ReceiveUDPBCEvent;

        public bool IsRunning = true;
        /// <summary>
        /// 发送套接字
        /// </summary>
        public Socket UDPBroadcast;
        /// <summary>
        /// 监听线程
        /// </summary>
        private Thread listenThread;

        /// <summary>
        /// 广播内容
        /// </summary>
        private PackHead broadcast;

        /// <summary>
        /// 接收套接字
        /// </summary>
        public Socket UdpListener;

        /// <summary>
        /// 广播地址
        /// </summary>
        private IPEndPoint broadcastEndPoint;


        /// <summary>
        /// 监听源地址
        /// </summary>
        private EndPoint remoteIP;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="SendPort">广播发送端口</param>
        /// <param name="ReceivePort">本机监听端口</param>
        /// <param name="broadcast">广播内容</param>
        public UDPServer(int SendPort,int ReceivePort, PackHead broadcast)
        {
            //广播ip
            broadcastEndPoint = new IPEndPoint(SyncLauncherLibrary.NetworkInterfaceHelper.GetBroadcastAddress(), SendPort);

            //发送套接字
            UDPBroadcast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Sending to a broadcast address requires the Broadcast option on the socket.
            UDPBroadcast.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            

            //接收socket
            UdpListener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, ReceivePort);

            //绑定本机IP和端口
            UdpListener.Bind(remote);
            // The bound endpoint only seeds remoteIP; each ReceiveFrom overwrites it with the
            // sender's endpoint.
            this.remoteIP = remote;

            listenThread = new Thread(new ThreadStart(BroadcastListener));
            listenThread.IsBackground = true;

            this.broadcast = new PackHead(broadcast);
        }

        /// <summary>
        /// 启动监听
        /// </summary>
        public void Start()
        {
            //查看线程是否已经启动
            if ((listenThread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
            {
                // The announcement goes out only on the first Start, because later calls find the
                // thread already started.
                listenThread.Start();
                byte[] bt = broadcast.ToByteArray();

                IPEndPoint endPoint = broadcastEndPoint;
                try
                {
                    // The helper's broadcast IP is used when it returns a non-empty, parseable
                    // string; otherwise endPoint stays the default broadcast address from the
                    // constructor.
                    string broadcastIP = SyncLauncherLibrary.NetworkInterfaceHelper.GetBroadcastIP();
                    if (!string.IsNullOrEmpty(broadcastIP))
                    {
                        endPoint = new IPEndPoint(IPAddress.Parse(broadcastIP), broadcastEndPoint.Port);
                    }
                }
                catch
                { 
                }

                try
                {
                    // Four sends 500 ms apart, twice to endPoint and twice to the default address,
                    // so Start blocks for about 1.5 s. A send failure skips the remaining sends
                    // and is swallowed.
                    UDPBroadcast.SendTo(bt, endPoint);
                    Thread.Sleep(500);
                    UDPBroadcast.SendTo(bt, endPoint);
                    Thread.Sleep(500);
                    UDPBroadcast.SendTo(bt, broadcastEndPoint);
                    Thread.Sleep(500);
                    UDPBroadcast.SendTo(bt, broadcastEndPoint);
                }
                catch { }
            }
        }

        /// <summary>
        /// 关闭监听
        /// </summary>
        public void Stop()
        {
            Close();
        }

        /// <summary>
        /// 发送广播消息
        /// </summary>
        public void SendBroadCast()
        {
            byte[] bt = broadcast.ToByteArray();
            IPEndPoint endPoint = broadcastEndPoint;
            try
            {
                string broadcastIP = SyncLauncherLibrary.NetworkInterfaceHelper.GetBroadcastIP();
                if (!string.IsNullOrEmpty(broadcastIP))
                {
                    endPoint = new IPEndPoint(IPAddress.Parse(broadcastIP), broadcastEndPoint.Port);
                }
            }
            catch
            {
            }
            try
            {
                // Two sends 500 ms apart, the helper's address first and then the default; a
                // failure skips the rest.
                UDPBroadcast.SendTo(bt, endPoint);
                Thread.Sleep(500);
                UDPBroadcast.SendTo(bt, broadcastEndPoint);
            }
            catch { }
        }

        /// <summary>
        /// 监听线程实现
        /// </summary>
        public void BroadcastListener()
        {
            // One 24-byte buffer, sized to the header described above, is reused for every
            // datagram and passed to the event. The received count is not checked, so a shorter
            // datagram leaves earlier bytes in the rest of the buffer.
            byte[] bt = new byte[24];
            while (IsRunning)
            {
                try
                {
                    UdpListener.ReceiveFrom(bt, ref remoteIP);
                    // ToString gives "address:port" for this IPv4 socket, so the text before the
                    // first ':' is the sender's address.
                    IPAddress sourceIP = IPAddress.Parse(remoteIP.ToString().Split(':')[0]);

                    EventHandler<ReceiveUDPBCEventArgs> handler = ReceiveUDPBCEvent;
                    if (handler != null)
                    {
                        handler(this, new ReceiveUDPBCEventArgs(bt,sourceIP));
                    }
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors, including those raised when Close shuts the socket during
                    // ReceiveFrom, are printed, and the loop re-checks IsRunning.
                    Console.WriteLine(ex.Message);
                }
                
            }
        }

        /// <summary>
        /// 资源释放,关闭socket
        /// </summary>
        public void Close()
        {
            Console.WriteLine("UDP Server is closed");
            IsRunning = false;
            UDPBroadcast.Close();
            UdpListener.Close();

            // The cleared IsRunning and the closed socket already end the loop; Abort stops the
            // thread if it is still running.
            listenThread.Abort();
        }
    }
}
