/*
 * Accepts TCP connections on a port and hands each accepted socket to ReceiveTCPEvent subscribers.
 * The constructor already starts the listener, so incoming connections queue from then on, but
 * nothing accepts them until Start runs the background accept thread. Stop ends the loop by
 * clearing the flag, stopping the listener and aborting the thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;


namespace SyncNetWork
{
    /// <summary>
    /// 基于TCP协议的服务器
    /// </summary>
    public class TCPServer
    {
        public event EventHandler<ReceiveTCPEventArgs> ReceiveTCPEvent;
        /// <summary>
        /// tcp监听器
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// 监听线程
        /// </summary>
        private Thread listenThread;

        /// <summary>
        /// 监听器状态
        /// </summary>
        private bool open;

        /// <summary>
        /// 初始化工作
        /// </summary>
        /// <param name="port"></param>
        public TCPServer(int port)
        {

            Console.WriteLine("initializing TCP server...");
            Console.WriteLine("creating listener...");
            listener = new TcpListener(port);
            Console.WriteLine("starting listener...");
            listener.Start();
            open = true;

            //监听线程
            listenThread = new Thread(new ThreadStart(CreateSessionListener));
            // A background thread does not keep the process alive.
            listenThread.IsBackground = true;
            Console.WriteLine("TCP server initialization complete, port=" + port);
        }

        /// <summary>
        /// 服务器启动
        /// </summary>
        public void Start()
        {
            //查看线程是否已经启动
            if ((listenThread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
            {
                // Start acts only on an unstarted thread, so a second call does nothing, and a
                // thread that has ended cannot be started again.
                listenThread.Start();
            }
        }

        /// <summary>
        /// 服务器停止
        /// </summary>
        public void Stop()
        {
            Close();
        }


        /// <summary>
        /// 会话监听器
        /// </summary>
        public void CreateSessionListener()
        {
            try
            {
                while (open)
                {
                    Console.WriteLine("listening for incomming connections...");
                    // Blocks until a client connects; listener.Stop in Close makes it throw
                    // SocketException, which ends the loop through the catch below.
                    Socket socket = listener.AcceptSocket();
                    if (socket.Connected)
                    {
                        Console.WriteLine("client connected, starting client session,RemoteEndPoint is : {0}", socket.RemoteEndPoint.ToString());
                        EventHandler<ReceiveTCPEventArgs> handler = ReceiveTCPEvent;
                        if (handler != null)
                        {
                            try
                            {
                                // Subscribers run on the accept thread, so no further connection
                                // is accepted until they return; an exception from one is printed
                                // and the loop carries on.
                                handler(this, new ReceiveTCPEventArgs(socket));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                        }

                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ThreadAbortException)
            {
            }

            catch
            {

            }
        }


        /// <summary>
        /// 会话监听器关闭
        /// </summary>
        private void Close()
        {
            Console.WriteLine("TCP server is closing...");
            // Shutdown runs only while the accept thread is alive. open is cleared before the
            // listener stops, so the loop condition also ends the thread.
            if (open && listenThread.IsAlive)
            {
                open = false;
                try
                {
                    listener.Stop();
                }
                catch { }
                listenThread.Abort();
            }
            Console.WriteLine("TCP server closed");
        }

       
    }
}
