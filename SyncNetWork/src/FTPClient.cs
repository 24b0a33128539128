/*
 * Wraps FTP client connections, one per content kind, behind upload, download, delete and
 * folder-mirroring calls, and defines an FTP server user with full read and write rights. Upload,
 * Download, DeleteFile and SyncDir each first make the requested kind the live one, disconnecting
 * the previously live kind. If the client has dropped, they reconnect it, then run the FTP call.
 * The three file operations report failure as false rather than throwing. SyncDir brings a kind's
 * local home folder in line with the server by creating and removing empty folders, and the
 * parameterless Stop tears down every client.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Midapex.Net;
using Midapex.Net.Ftp;
using SyncModel;
using System.IO;

namespace SyncNetWork
{
    /// <summary>
    /// Keeps one FtpClient per content kind, and each logs in as the account name plus a fixed
    /// digit. Only one kind is kept connected at a time. The operations below disconnect the
    /// previous kind's client before starting another, and currentItemType records which kind is live.
    /// </summary>
    public class FTPClients
    {
        /// <summary>
        /// Maps each kind to its FTP client. The constructor fills it with up to seven entries, and
        /// nothing below adds or removes any.
        /// </summary>
        private Dictionary<ItemType, FtpClient> clients;
        /// <summary>
        /// Holds the local root folder for each kind. Contact and Calendar get none, so SyncDir
        /// does nothing for them.
        /// </summary>
        private Dictionary<ItemType, string> homePath;
        /// <summary>
        /// Running tally of Upload and Download calls, used only in their console messages.
        /// </summary>
        private int count = 0;
        //this variable is used for FTP clients management.
        private ItemType currentItemType = ItemType.None;
        private string currentHomeDir = string.Empty;
        /// <summary>
        /// rootPath must hold at least five entries, read as 0 MyFavorite, 1 Music, 2 Picture, 3
        /// Video and 4 Document. A shorter array throws inside the try and leaves the dictionaries
        /// partly filled.
        /// </summary>
        public FTPClients(string hostname, string account, string password, string[] rootPath)
        {
            try 
            {
                count = 0;
                clients = new Dictionary<ItemType, FtpClient>(7);
                homePath = new Dictionary<ItemType, string>(5);
                
                string name = string.Empty;
                // The login name is the account followed by the kind's numeric enum value, so
                // account "user" and a kind valued 3 log in as "user3". Every client uses port 21
                // and the same password.
                name = account + (int)ItemType.Music;
                FtpClient FTPMusic = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Music, FTPMusic);
                homePath.Add(ItemType.Music, rootPath[1]);

                name = account + (int)ItemType.Picture;
                FtpClient FTPPhoto = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Picture, FTPPhoto);
                homePath.Add(ItemType.Picture, rootPath[2]);
                
                name = account + (int)ItemType.Contact;
                FtpClient FTPContact = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Contact, FTPContact);

                name = account + (int)ItemType.Calendar;
                FtpClient FTPCalendar = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Calendar, FTPCalendar);

                name = account + (int)ItemType.MyFavorite;
                FtpClient FTPFavorite = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.MyFavorite, FTPFavorite);
                homePath.Add(ItemType.MyFavorite, rootPath[0]);

                name = account + (int)ItemType.Video;
                FtpClient FTPVideo = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Video, FTPVideo);
                homePath.Add(ItemType.Video, rootPath[3]);

                name = account + (int)ItemType.Document;
                FtpClient FTPSync = new FtpClient(hostname, 21, name, password);
                clients.Add(ItemType.Document, FTPSync);
                homePath.Add(ItemType.Document, rootPath[4]);             
            }
            catch(Exception ex)
            {
                // Construction errors are only logged. The console read then blocks until a line
                // is entered, and the object is still returned.
                NetDebuger.PrintErrorMessage(ex.ToString());
                Console.ReadLine();
            }
        }
        /// <summary>
        /// Returns false at once, without touching any connection or the counter, when the local
        /// file does not exist.
        /// </summary>
        public bool Upload(string remoteFile, string localFile,ItemType type)
        {
            if (!File.Exists(localFile))
                return false;
            Console.WriteLine("Upload  {0} ,count {1}", localFile, ++count);
            bool isOpSuccess = true;
            FtpClient Client = null;
            try
            {
                // Switching kinds disconnects the previous kind's client first, which keeps it for
                // a later switch back. None means no kind is live yet.
                if (currentItemType != type)
                {
                    if (currentItemType != ItemType.None)
                        Disconnect(currentItemType);
                    Start(type);
                    currentItemType = type;
                }
                // If the live client has dropped, it is torn down and reconnected once before the
                // upload is tried.
                if (clients.TryGetValue(type, out Client))
                {
                    if (!Client.IsConnected)
                    {
                        Disconnect(type);
                        Start(type);
                    }
                }

                // A kind with no client leaves Client null, so this check throws and the outer
                // catch returns false.
                if (Client.IsConnected)
                {
                    try
                    {
                        Console.WriteLine("Upload file {0},time", localFile);
                        // Any FTP error from the transfer becomes a false result, and nothing is
                        // retried.
                        Client.Upload(remoteFile, localFile);
                    }
                    catch (Exception)
                    {
                        isOpSuccess = false;
                    }
                }
                else
                {
                    isOpSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upload  {0} ,StackTrace {1}  message: {2}", localFile, ex.StackTrace, ex.Message);
                isOpSuccess = false;
            }
            return isOpSuccess;
        }
        /// <summary>
        /// Follows the same switch, reconnect and single-attempt sequence as Upload, but does not
        /// check the local path before transferring.
        /// </summary>
        public bool Download(string remoteFile, string localFile, ItemType type)
        {
            Console.WriteLine("Download  {0} ,count {1}", localFile, ++count);
            bool isOpSuccess = true;
            FtpClient Client = null;
            try
            {
                if (currentItemType != type)
                {
                    if (currentItemType != ItemType.None)
                        Disconnect(currentItemType);
                    Start(type);
                    currentItemType = type;
                }
                if (clients.TryGetValue(type, out Client))
                {
                    if (!Client.IsConnected)
                    {
                        Disconnect(type);
                        Start(type);
                    }
                }

                if (Client.IsConnected)
                {
                    try
                    {
                        Console.WriteLine("DownLoad file {0},time", remoteFile);
                        Client.Download(remoteFile, localFile);
                    }
                    catch (Exception)
                    {
                        isOpSuccess = false;
                    }
                }
                else
                {
                    isOpSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Download  {0} ,StackTrace {1}  message: {2}", localFile, ex.StackTrace, ex.Message);
                isOpSuccess = false;
            }
            return isOpSuccess;
        }
        public bool DeleteFile(string file, ItemType type)
        {
            Console.WriteLine("DeleteFile  {0} ", file);
            bool isOpSuccess = true;
            FtpClient Client = null;
            try
            {
                if (currentItemType != type)
                {
                    if (currentItemType != ItemType.None)
                        Disconnect(currentItemType);
                    Start(type);
                    currentItemType = type;
                }
                if (clients.TryGetValue(type, out Client))
                {
                    if (!Client.IsConnected)
                    {
                        Disconnect(type);
                        Start(type);
                    }
                }

                if (Client.IsConnected)
                {
                    // This local count hides the call-tally field. The delete is tried up to three
                    // times, and success sets the counter to 10 to leave the loop. For example,
                    // fail, fail, success gives 1, 2, then 10 and returns true, while three
                    // failures stop at 3 with false.
                    int count = 0;
                    do
                    {
                        count++;
                        isOpSuccess = true;
                        try
                        {
                            Console.WriteLine("DeleteFile file {0},time {1}", file, count);
                            Client.DeleteFile(file);
                        }
                        catch (Exception)
                        {
                            isOpSuccess = false;
                        }
                        if (isOpSuccess)
                            count = 10;
                    } while (count < 3);
                    
                }
                else
                {
                    isOpSuccess = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteFile  {0} ,StackTrace {1}  message: {2}", file, ex.StackTrace, ex.Message);
                isOpSuccess = false;
            }
            return isOpSuccess;
        }
        /// <summary>
        /// Connects, then logs in with the kind's stored credentials. Errors are only printed, so
        /// callers learn of failure by checking IsConnected afterwards. An unknown kind does
        /// nothing.
        /// </summary>
        public void Start(ItemType type)
        {
            Console.WriteLine("connect {0} client", type.ToString());
            if (clients != null)
            {
                try
                {
                    FtpClient ftpClient = null;
                    if (clients.TryGetValue(type, out ftpClient))
                    {
                        ftpClient.Connect();
                        ftpClient.Login();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }            
        }
        /// <summary>
        /// Cancels any download in progress before closing the connection. The client object is
        /// kept, so Start can reconnect it later.
        /// </summary>
        public void Disconnect(ItemType type)
        {
            Console.WriteLine("disconnect {0} client", type.ToString());
            if (clients != null)
            {
                try
                {
                    FtpClient ftpClient = null;
                    if (clients.TryGetValue(type, out ftpClient))
                    {
                        ftpClient.CancelDonwload();
                        ftpClient.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        /// <summary>
        /// Unlike Disconnect, this also disposes the client object, which stays in the dictionary.
        /// </summary>
        public void Stop(ItemType type)
        {
            Console.WriteLine("disconnect {0} client", type.ToString());
            if (clients != null)
            {
                try
                {
                    FtpClient ftpClient = null;
                    if (clients.TryGetValue(type, out ftpClient))
                    {
                        ftpClient.CancelDonwload();
                        ftpClient.Disconnect();
                        ftpClient.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Mirrors empty folders between the server and the kind's local home folder. It has no
        /// result: a failed server listing returns early, and each create or delete error is
        /// ignored.
        /// </summary>
        public void SyncDir(ItemType type)
        {
            FtpClient ftpClient = null;
            if (currentItemType != type)
            {
                if (currentItemType != ItemType.None)
                    Disconnect(currentItemType);
                Start(type);
                currentItemType = type;
            }
            if (clients.TryGetValue(type, out ftpClient))
            {
                if (!ftpClient.IsConnected)
                {
                    Disconnect(type);
                    Start(type);
                }
                List<FtpPathItem> serverDirs;
                try
                {
                     // Only each item's Name is used below, as a path relative to the home folder.
                     serverDirs = ftpClient.GetNullFolds();
                }
                catch (Exception)
                {
                    return;
                }
                List<String> serverDirNames = new List<string>();
                foreach (FtpPathItem item in serverDirs)
                {
                    serverDirNames.Add(item.Name);
                }
                IEnumerable<string> AddDirName;
                IEnumerable<string> DeletedDirName;
                string homeDir = string.Empty;               
                if(homePath.TryGetValue(type,out homeDir))
                {
                    // Gathers the relative paths of empty local folders at any depth under
                    // homeDir. homeDir must exist, because listing a missing folder throws here,
                    // outside any try.
                    var LocalDirList = GetNullDir(homeDir);
                    // Server names missing from the local empty list are created. A name that
                    // exists locally but holds files also lands in this set, and CreateDirectory
                    // leaves an existing folder as it is.
                    AddDirName = serverDirNames.Except<string>(LocalDirList);
                    foreach (string path in AddDirName)
                    {
                        string localDir = homeDir + "//" + path;
                        try
                        {
                            // Skips any server name that would resolve outside the home folder,
                            // such as one climbing up with "..".
                            if (!IsUnderHomeDir(homeDir, localDir))
                                continue;
                            Directory.CreateDirectory(localDir);
                        }
                        catch
                        {
                        }
                    }
                    // Removes local empty folders that the server does not list. Directory.Delete
                    // without the recursive flag removes only empty folders, and any error is
                    // swallowed.
                    DeletedDirName = LocalDirList.Except<string>(serverDirNames);
                    foreach (string path in DeletedDirName)
                    {
                        try
                        {
                            string localDir = homeDir + "//" + path;
                            if (!IsUnderHomeDir(homeDir, localDir))
                                continue;
                            Directory.Delete(localDir);
                        }
                        catch
                        {

                        }
                    }
                }                
            }
        }
        /// <summary>
        /// Resolves both paths and checks, ignoring case, that the target starts with the home path
        /// plus one separator. For example, home C:\Sync gives base C:\Sync\, so C:\Sync\a passes.
        /// C:\SyncOther, C:\Sync itself and C:\Sync\..\x (which resolves to C:\x) all fail.
        /// </summary>
        private static bool IsUnderHomeDir(string homeDir, string target)
        {
            string basePath = Path.GetFullPath(homeDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(target);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Collects every folder at any depth below path that has no files or subfolders, as a path
        /// relative to path. The Substring skips path plus one separator, so path must match
        /// FullName's prefix and have no trailing separator. For example, C:\Home with C:\Home\a\b
        /// yields a\b.
        /// </summary>
        private List<string> GetNullDir(string path)
        {
            List<string> NullDir = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (DirectoryInfo d in dir.GetDirectories("*", SearchOption.AllDirectories))
            {
                if (d.GetFileSystemInfos().Length == 0)
                {
                    NullDir.Add(d.FullName.Substring(path.Length+1));
                }
            }
            return NullDir;
        }
        /// <summary>
        /// Disconnects and disposes every kind's client, ignoring individual failures so one bad
        /// client does not stop the rest.
        /// </summary>
        public void Stop()
        {
            if (clients != null)
            {
                foreach (var item in clients)
                {
                    try
                    {
                        Console.WriteLine("Disconnect {0}", item.Key);
                        item.Value.CancelDonwload();
                        item.Value.Disconnect();
                        item.Value.Dispose();
                    }
                    catch 
                    {                        
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server-side user account with read and write rights, and with upload size and connection
    /// count raised to their type maximums.
    /// </summary>
    public class FTPUser : FtpUser
    {
        public FTPUser(string userName, string password)
            : base(userName)
        {
            base.UserName = userName;
            base.Password = password;
            base.AllowRead = true;
            base.AllowWrite = true;
            base.MaxUploadFileLength = Int64.MaxValue;
            base.MaxConnectionCount = Int32.MaxValue;
        }
    }
}
