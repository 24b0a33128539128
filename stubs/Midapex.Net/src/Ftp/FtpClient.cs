// Stand-in for the Midapex FTP library, which is not served: FtpClient hands every call on to
// the FluentFTP package's FtpClient (passive mode, binary transfers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using FluentFTP;
using Fluent = FluentFTP;

namespace Midapex.Net.Ftp
{
    public class FtpClient : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private readonly string user;
        private readonly string password;
        private readonly object sync = new object();
        private Fluent.FtpClient client;
        private bool loggedIn;
        private volatile bool cancelRequested;
        private bool disposed;

        public FtpClient(string host, int port, string user, string password)
        {
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
        }

        public bool IsConnected
        {
            get
            {
                Fluent.FtpClient c = client;
                return c != null && loggedIn && c.IsConnected;
            }
        }

        /// <summary>
        /// Opens the control connection and logs in: FluentFTP does both in one step. A client
        /// that was disposed cannot connect again.
        /// </summary>
        public void Connect()
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(GetType().FullName);
                if (IsConnected)
                    return;
                DropClient();
                var config = new FtpConfig
                {
                    ConnectTimeout = 15000,
                    ReadTimeout = 30000,
                    DataConnectionConnectTimeout = 15000,
                    DataConnectionReadTimeout = 30000,
                    DataConnectionType = FtpDataConnectionType.AutoPassive,
                    RetryAttempts = 1,
                };
                client = new Fluent.FtpClient(host, user, password, port, config, null);
                try
                {
                    client.Connect();
                    loggedIn = true;
                }
                catch
                {
                    DropClient();
                    throw;
                }
            }
        }

        /// <summary>Logs in when Connect has not already done so.</summary>
        public void Login()
        {
            if (!IsConnected)
                Connect();
        }

        /// <summary>Uploads localFile to remoteFile, overwriting it and making missing remote folders.</summary>
        public void Upload(string remoteFile, string localFile)
        {
            Fluent.FtpClient c = Live();
            cancelRequested = false;
            FtpStatus status = c.UploadFile(localFile, RemotePath(remoteFile), FtpRemoteExists.Overwrite, true, FtpVerify.None, Progress);
            if (status != FtpStatus.Success)
                throw new IOException("Upload of " + localFile + " to " + remoteFile + " failed.");
        }

        /// <summary>Downloads remoteFile to localFile, overwriting it and making the local folder.</summary>
        public void Download(string remoteFile, string localFile)
        {
            Fluent.FtpClient c = Live();
            string folder = Path.GetDirectoryName(Path.GetFullPath(localFile));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            cancelRequested = false;
            FtpStatus status;
            try
            {
                status = c.DownloadFile(localFile, RemotePath(remoteFile), FtpLocalExists.Overwrite, FtpVerify.None, Progress);
            }
            catch
            {
                if (cancelRequested)
                    TryDelete(localFile);
                throw;
            }
            if (status != FtpStatus.Success)
                throw new IOException("Download of " + remoteFile + " to " + localFile + " failed.");
        }

        public void DeleteFile(string remoteFile)
        {
            Live().DeleteFile(RemotePath(remoteFile));
        }

        /// <summary>Stops a running upload or download at its next chunk; it then throws.</summary>
        public void CancelDonwload()
        {
            cancelRequested = true;
        }

        public void Disconnect()
        {
            lock (sync)
            {
                Fluent.FtpClient c = client;
                loggedIn = false;
                if (c != null && c.IsConnected)
                {
                    try
                    {
                        SkipQuitWhenClosedByServer(c);
                        c.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        NetDebuger.PrintErrorMessage(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The empty folders at any depth under the home folder, as paths relative to it joined
        /// with a backslash ("a\b"). The home folder itself is not listed.
        /// </summary>
        public List<FtpPathItem> GetNullFolds()
        {
            Fluent.FtpClient c = Live();
            var result = new List<FtpPathItem>();
            CollectEmptyFolders(c, "/", string.Empty, result);
            return result;
        }

        public void Dispose()
        {
            lock (sync)
            {
                cancelRequested = true;
                disposed = true;
                DropClient();
            }
        }

        private int CollectEmptyFolders(Fluent.FtpClient c, string remoteDir, string relative, List<FtpPathItem> result)
        {
            int count = 0;
            foreach (FtpListItem item in c.GetListing(remoteDir))
            {
                if (item.Name == "." || item.Name == "..")
                    continue;
                count++;
                if (item.Type != FtpObjectType.Directory)
                    continue;
                string childRemote = remoteDir.TrimEnd('/') + "/" + item.Name;
                string childRelative = relative.Length == 0 ? item.Name : relative + "\\" + item.Name;
                if (CollectEmptyFolders(c, childRemote, childRelative, result) == 0)
                    result.Add(new FtpPathItem(childRelative));
            }
            return count;
        }

        private void Progress(FtpProgress progress)
        {
            if (cancelRequested)
                throw new OperationCanceledException("The transfer was cancelled.");
        }

        private Fluent.FtpClient Live()
        {
            Fluent.FtpClient c = client;
            if (c == null || !loggedIn)
                throw new InvalidOperationException("The FTP client is not logged in.");
            return c;
        }

        private void DropClient()
        {
            Fluent.FtpClient c = client;
            client = null;
            loggedIn = false;
            if (c != null)
            {
                try
                {
                    SkipQuitWhenClosedByServer(c);
                    c.Dispose();
                }
                catch (Exception ex)
                {
                    NetDebuger.PrintErrorMessage(ex.Message);
                }
            }
        }

        /// <summary>
        /// A control connection that the server has closed gets no reply to QUIT, and FluentFTP would
        /// wait out its read timeout for one: such a connection is closed without QUIT.
        /// </summary>
        private static void SkipQuitWhenClosedByServer(Fluent.FtpClient c)
        {
            try
            {
                if (!c.IsConnected)
                    return;
                IPEndPoint local = c.SocketLocalEndPoint, remote = c.SocketRemoteEndPoint;
                foreach (TcpConnectionInformation connection in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    if (connection.LocalEndPoint.Equals(local) && connection.RemoteEndPoint.Equals(remote))
                    {
                        if (connection.State != TcpState.Established)
                            c.Config.DisconnectWithQuit = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                NetDebuger.PrintErrorMessage(ex.Message);
            }
        }

        /// <summary>Remote paths are relative to the home folder; a backslash separates folders.</summary>
        private static string RemotePath(string remoteFile)
        {
            string path = (remoteFile ?? string.Empty).Replace('\\', '/');
            return path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
        }

        private static void TryDelete(string file)
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception)
            {
            }
        }
    }
}
