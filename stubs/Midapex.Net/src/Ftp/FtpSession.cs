// Stand-in for the Midapex FTP library, which is not served: FtpSession is one control connection
// of the own small FTP server (FtpServer.cs), run on its own thread. It does USER/PASS, passive
// mode (PASV, EPSV), TYPE, PWD/CWD/CDUP, MKD, DELE, SIZE, MDTM, LIST, RETR, STOR/APPE and QUIT,
// with the user's home folder as "/"; a backslash in a path separates folders too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Midapex.Net.Ftp
{
    internal sealed class FtpSession
    {
        private const int DataTimeoutMs = 30000;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly FtpServer server;
        private readonly TcpClient control;
        private StreamWriter writer;
        private string pendingUser;
        private FtpUser user;
        private string home;
        private string cwd = "/";
        private TcpListener passive;

        internal FtpSession(FtpServer server, TcpClient control)
        {
            this.server = server;
            this.control = control;
        }

        internal void Close()
        {
            ClosePassive();
            try
            {
                control.Close();
            }
            catch (Exception)
            {
            }
        }

        internal void Run()
        {
            try
            {
                NetworkStream stream = control.GetStream();
                var reader = new StreamReader(stream, Utf8);
                writer = new StreamWriter(stream, Utf8) { NewLine = "\r\n", AutoFlush = true };
                Reply("220 FTP server ready.");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;
                    int space = line.IndexOf(' ');
                    string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                    string argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                    bool goOn;
                    try
                    {
                        goOn = Handle(command, argument);
                    }
                    catch (Exception ex)
                    {
                        if (!control.Connected)
                            throw;
                        // A local file error answers the command; a broken connection ends here.
                        Reply("451 " + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                        goOn = true;
                    }
                    if (!goOn)
                        break;
                }
            }
            catch (Exception)
            {
                // the connection was closed or broken
            }
            finally
            {
                Close();
                server.Remove(this);
            }
        }

        /// <summary>Answers one command; false ends the session.</summary>
        private bool Handle(string command, string argument)
        {
            switch (command)
            {
                case "USER":
                    pendingUser = argument;
                    user = null;
                    Reply("331 Password required for " + argument + ".");
                    return true;
                case "PASS":
                    return Login(argument);
                case "QUIT":
                    Reply("221 Goodbye.");
                    return false;
                case "NOOP":
                    Reply("200 OK.");
                    return true;
                case "SYST":
                    Reply("215 UNIX Type: L8");
                    return true;
                case "FEAT":
                    Reply("211-Features:\r\n PASV\r\n EPSV\r\n SIZE\r\n MDTM\r\n UTF8\r\n211 End");
                    return true;
                case "OPTS":
                    Reply("200 OK.");
                    return true;
            }

            if (user == null)
            {
                Reply("530 Please log in with USER and PASS.");
                return true;
            }

            switch (command)
            {
                case "TYPE":
                    string type = argument.ToUpperInvariant();
                    if (type.StartsWith("A", StringComparison.Ordinal) || type.StartsWith("I", StringComparison.Ordinal) || type == "L 8")
                        Reply("200 Type set to " + argument + ".");
                    else
                        Reply("504 Type not supported.");
                    break;
                case "MODE":
                case "STRU":
                    Reply(argument.ToUpperInvariant() == (command == "MODE" ? "S" : "F") ? "200 OK." : "504 Not supported.");
                    break;
                case "PWD":
                case "XPWD":
                    Reply("257 \"" + cwd.Replace("\"", "\"\"") + "\" is the current directory.");
                    break;
                case "CWD":
                case "XCWD":
                    ChangeDirectory(argument);
                    break;
                case "CDUP":
                case "XCUP":
                    ChangeDirectory("..");
                    break;
                case "MKD":
                case "XMKD":
                    MakeDirectory(argument);
                    break;
                case "DELE":
                    Delete(argument);
                    break;
                case "SIZE":
                    Size(argument);
                    break;
                case "MDTM":
                    ModifiedTime(argument);
                    break;
                case "PASV":
                    OpenPassive(false);
                    break;
                case "EPSV":
                    OpenPassive(true);
                    break;
                case "LIST":
                    List(argument);
                    break;
                case "RETR":
                    Retrieve(argument);
                    break;
                case "STOR":
                    Store(argument, false);
                    break;
                case "APPE":
                    Store(argument, true);
                    break;
                case "ABOR":
                    ClosePassive();
                    Reply("226 No transfer to abort.");
                    break;
                default:
                    Reply("502 Command not implemented.");
                    break;
            }
            return true;
        }

        private bool Login(string password)
        {
            FtpUser found = server.Authenticate(pendingUser, password);
            if (found == null)
            {
                user = null;
                Reply("530 Login incorrect.");
                return true;
            }
            try
            {
                home = Path.GetFullPath(found.HomeDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (home.Length == 0 || home.EndsWith(":", StringComparison.Ordinal))
                    home += Path.DirectorySeparatorChar;
                if (found.AllowWrite)
                    Directory.CreateDirectory(home);
            }
            catch (Exception)
            {
                user = null;
                Reply("530 Home folder not available.");
                return true;
            }
            user = found;
            cwd = "/";
            Reply("230 User " + pendingUser + " logged in.");
            return true;
        }

        private void ChangeDirectory(string argument)
        {
            string virtualPath = VirtualPath(argument);
            string local = LocalPath(virtualPath);
            if (local != null && Directory.Exists(local))
            {
                cwd = virtualPath;
                Reply("250 Directory changed to " + cwd + ".");
            }
            else
            {
                Reply("550 Directory not found.");
            }
        }

        private void MakeDirectory(string argument)
        {
            if (!CanWrite())
                return;
            string virtualPath = VirtualPath(argument);
            string local = LocalPath(virtualPath);
            if (local == null || virtualPath == "/")
                Reply("550 Cannot create that directory.");
            else if (Directory.Exists(local) || File.Exists(local))
                Reply("550 Directory already exists.");
            else
            {
                Directory.CreateDirectory(local);
                Reply("257 \"" + virtualPath.Replace("\"", "\"\"") + "\" created.");
            }
        }

        private void Delete(string argument)
        {
            if (!CanWrite())
                return;
            string local = LocalPath(VirtualPath(argument));
            if (local == null || !File.Exists(local))
            {
                Reply("550 File not found.");
                return;
            }
            File.Delete(local);
            Reply("250 File deleted.");
        }

        private void Size(string argument)
        {
            string local = LocalPath(VirtualPath(argument));
            if (local != null && File.Exists(local))
                Reply("213 " + new FileInfo(local).Length.ToString(CultureInfo.InvariantCulture));
            else
                Reply("550 File not found.");
        }

        private void ModifiedTime(string argument)
        {
            string local = LocalPath(VirtualPath(argument));
            if (local != null && File.Exists(local))
                Reply("213 " + File.GetLastWriteTimeUtc(local).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            else
                Reply("550 File not found.");
        }

        private void List(string argument)
        {
            if (!user.AllowRead)
            {
                Reply("550 Permission denied.");
                return;
            }
            // Skip options such as "-a" or "-l" in front of the path.
            while (argument.StartsWith("-", StringComparison.Ordinal))
            {
                int space = argument.IndexOf(' ');
                argument = space < 0 ? string.Empty : argument.Substring(space + 1).TrimStart();
            }
            string local = LocalPath(VirtualPath(argument));
            var entries = new List<FileSystemInfo>();
            if (local != null && Directory.Exists(local))
                entries.AddRange(new DirectoryInfo(local).GetFileSystemInfos());
            else if (local != null && File.Exists(local))
                entries.Add(new FileInfo(local));
            else
            {
                Reply("550 Directory not found.");
                return;
            }
            var text = new StringBuilder();
            foreach (FileSystemInfo entry in entries)
                text.Append(ListLine(entry)).Append("\r\n");
            byte[] data = Utf8.GetBytes(text.ToString());
            Transfer(socket => socket.GetStream().Write(data, 0, data.Length));
        }

        private void Retrieve(string argument)
        {
            if (!user.AllowRead)
            {
                Reply("550 Permission denied.");
                return;
            }
            string local = LocalPath(VirtualPath(argument));
            if (local == null || !File.Exists(local))
            {
                Reply("550 File not found.");
                return;
            }
            FileStream file;
            try
            {
                file = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                Reply("550 Cannot open the file.");
                return;
            }
            using (file)
                Transfer(socket => file.CopyTo(socket.GetStream()));
        }

        private void Store(string argument, bool append)
        {
            if (!CanWrite())
                return;
            string local = LocalPath(VirtualPath(argument));
            if (local == null || Directory.Exists(local) || !Directory.Exists(Path.GetDirectoryName(local)))
            {
                Reply("550 Cannot store that file.");
                return;
            }
            FileStream file;
            try
            {
                file = new FileStream(local, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception)
            {
                Reply("550 Cannot create the file.");
                return;
            }
            bool tooLarge = false;
            using (file)
            {
                Transfer(socket =>
                {
                    NetworkStream data = socket.GetStream();
                    var buffer = new byte[65536];
                    int read;
                    while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (file.Length + read > user.MaxUploadFileLength)
                        {
                            tooLarge = true;
                            throw new IOException("The file is too large.");
                        }
                        file.Write(buffer, 0, read);
                    }
                }, () => tooLarge ? "552 The file is larger than allowed." : null);
            }
            if (tooLarge)
            {
                try
                {
                    File.Delete(local);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Takes the connection to the passive port, runs the transfer on it and answers 226, or
        /// 425/426 when there is no connection or it broke.
        /// </summary>
        private void Transfer(Action<TcpClient> work, Func<string> failureReply = null)
        {
            TcpListener l = passive;
            passive = null;
            if (l == null)
            {
                Reply("425 Use PASV or EPSV first.");
                return;
            }
            TcpClient data = null;
            try
            {
                Reply("150 Opening data connection.");
                if (!l.Server.Poll(DataTimeoutMs * 1000, SelectMode.SelectRead))
                {
                    Reply("425 No data connection.");
                    return;
                }
                data = l.AcceptTcpClient();
                data.ReceiveTimeout = DataTimeoutMs;
                data.SendTimeout = DataTimeoutMs;
                try
                {
                    work(data);
                    data.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                    Reply((failureReply != null ? failureReply() : null) ?? "426 Transfer aborted.");
                    return;
                }
                data.Close();
                data = null;
                Reply("226 Transfer complete.");
            }
            finally
            {
                if (data != null)
                    data.Close();
                l.Stop();
            }
        }

        private void OpenPassive(bool extended)
        {
            ClosePassive();
            IPAddress address = ((IPEndPoint)control.Client.LocalEndPoint).Address;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            var l = new TcpListener(address, 0);
            l.Start(1);
            passive = l;
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            if (extended)
            {
                Reply("229 Entering Extended Passive Mode (|||" + port + "|)");
            }
            else
            {
                byte[] ip = address.GetAddressBytes();
                Reply(string.Format(CultureInfo.InvariantCulture, "227 Entering Passive Mode ({0},{1},{2},{3},{4},{5}).",
                    ip[0], ip[1], ip[2], ip[3], port >> 8, port & 255));
            }
        }

        private void ClosePassive()
        {
            TcpListener l = passive;
            passive = null;
            if (l != null)
            {
                try
                {
                    l.Stop();
                }
                catch (Exception)
                {
                }
            }
        }

        private bool CanWrite()
        {
            if (user.AllowWrite)
                return true;
            Reply("550 Permission denied.");
            return false;
        }

        /// <summary>The argument as a clean absolute path under "/" ("..", "." and backslashes resolved).</summary>
        private string VirtualPath(string argument)
        {
            string path = (argument ?? string.Empty).Replace('\\', '/');
            var parts = new List<string>();
            if (!path.StartsWith("/", StringComparison.Ordinal))
                parts.AddRange(cwd.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                    continue;
                if (part == "..")
                {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                    continue;
                }
                parts.Add(part);
            }
            return "/" + string.Join("/", parts);
        }

        /// <summary>The local file of a virtual path, or null when it would leave the home folder.</summary>
        private string LocalPath(string virtualPath)
        {
            string relative = virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            if (relative.Length == 0)
                return home;
            try
            {
                string full = Path.GetFullPath(Path.Combine(home, relative));
                string root = home.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? home : home + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ListLine(FileSystemInfo entry)
        {
            bool folder = entry is DirectoryInfo;
            long size = folder ? 0 : ((FileInfo)entry).Length;
            DateTime time = entry.LastWriteTime;
            string date = Math.Abs((DateTime.Now - time).TotalDays) < 180
                ? time.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
                : time.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "{0} 1 owner group {1,12} {2} {3}",
                folder ? "drwxr-xr-x" : "-rw-r--r--", size, date, entry.Name);
        }

        private void Reply(string text)
        {
            writer.WriteLine(text);
        }
    }
}
