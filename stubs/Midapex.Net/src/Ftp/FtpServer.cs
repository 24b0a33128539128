// Stand-in for the Midapex FTP library, which is not served: FtpServer is a small own FTP server
// doing the real work, in place of a served FTP server package. It listens on port 21 of every
// IPv4 address and runs one FtpSession thread per connection.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Midapex.Net.Ftp
{
    public class FtpServer : IDisposable
    {
        private const int Port = 21;
        private readonly Dictionary<string, FtpUser> users = new Dictionary<string, FtpUser>(StringComparer.Ordinal);
        private readonly List<FtpSession> sessions = new List<FtpSession>();
        private readonly object sync = new object();
        private TcpListener listener;
        private Thread acceptThread;

        public FtpServer()
        {
            Capacity = 100;
            AnonymousUser = new FtpUser("anonymous");
        }

        /// <summary>Only stored.</summary>
        public int Capacity { get; set; }

        /// <summary>Only stored.</summary>
        public int HeartBeatPeriod { get; set; }

        /// <summary>
        /// Logs in as "anonymous" with any password, read only by default. Without a HomeDir the
        /// login is refused.
        /// </summary>
        public FtpUser AnonymousUser { get; private set; }

        public void AddUser(FtpUser user)
        {
            if (user == null)
                throw new ArgumentNullException("user");
            lock (sync)
            {
                users[user.UserName] = user;
            }
        }

        public void Start()
        {
            lock (sync)
            {
                if (listener != null)
                    return;
                var l = new TcpListener(IPAddress.Any, Port);
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start();
                listener = l;
                acceptThread = new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "FtpServer accept" };
                acceptThread.Start();
            }
        }

        public void Stop()
        {
            TcpListener l;
            Thread t;
            FtpSession[] open;
            lock (sync)
            {
                l = listener;
                t = acceptThread;
                listener = null;
                acceptThread = null;
                open = sessions.ToArray();
                sessions.Clear();
            }
            if (l != null)
                l.Stop();
            foreach (FtpSession s in open)
                s.Close();
            if (t != null && t != Thread.CurrentThread)
                t.Join(5000);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The user that may log in with these credentials, or null.</summary>
        internal FtpUser Authenticate(string userName, string password)
        {
            if (userName == null)
                return null;
            FtpUser user;
            lock (sync)
            {
                if (string.Equals(userName, "anonymous", StringComparison.OrdinalIgnoreCase) && !users.ContainsKey(userName))
                    user = AnonymousUser;
                else if (!users.TryGetValue(userName, out user) || !string.Equals(user.Password ?? string.Empty, password ?? string.Empty, StringComparison.Ordinal))
                    return null;
            }
            return string.IsNullOrEmpty(user.HomeDir) ? null : user;
        }

        internal void Remove(FtpSession session)
        {
            lock (sync)
            {
                sessions.Remove(session);
            }
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    connection = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // Stop closed the listener
                }
                var session = new FtpSession(this, connection);
                lock (sync)
                {
                    if (listener != l)
                    {
                        session.Close();
                        return;
                    }
                    sessions.Add(session);
                }
                var thread = new Thread(session.Run) { IsBackground = true, Name = "FtpSession" };
                thread.Start();
            }
        }
    }
}
