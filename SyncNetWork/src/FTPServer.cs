/*
 * Sets up an FtpServer with one user per entry of the path map and later starts or stops it. Each
 * login is the base account plus the entry key cast to int, and every user shares one password and
 * a limit of 20 connections. The anonymous user's home is set to the application base directory.
 */
using System;
using System.Collections.Generic;
using Midapex.Net.Ftp;

namespace SyncNetWork
{
    public class FTPServer
    {
        public FtpServer ftpServer;
        public FTPServer(string account, string password, Dictionary<object, string> path)
        {
            ftpServer = new FtpServer();
            FTPUser ftpUser = null;
            string acc;
            foreach (KeyValuePair<object, string> pair in path)
            {
                // The key is unboxed to int, so it must hold an int or an int-based enum value.
                // For base account "acct" and key 3, the login is "acct3".
                acc = account + (int)pair.Key;
                Console.WriteLine("Type : " + pair.Key.ToString() + " Account : " + acc);
                ftpUser = new FTPUser(acc, password); // path.key = itemtype
                ftpUser.HomeDir = pair.Value;
                ftpUser.MaxConnectionCount = 20;
                ftpServer.AddUser(ftpUser);
            }            
            ftpServer.Capacity = 100;
            ftpServer.HeartBeatPeriod = 180000;
            ftpServer.AnonymousUser.HomeDir = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Start()
        {
            ftpServer.Start();
        }

        public void Stop()
        {
            // Dispose runs even when Stop throws, and any exception from Stop is swallowed.
            try
            {
                ftpServer.Stop();
            }
            catch
            {
            }
            finally
            {
                ftpServer.Dispose();
            }
        }
    }
}
