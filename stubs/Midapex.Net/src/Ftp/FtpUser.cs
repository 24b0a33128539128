// Stand-in for the Midapex FTP library, which is not served: FtpUser is one account of the own
// small FTP server in FtpServer.cs (name, password, rights and home folder).
namespace Midapex.Net.Ftp
{
    public class FtpUser
    {
        public FtpUser(string userName)
        {
            UserName = userName;
            Password = string.Empty;
            AllowRead = true;
            AllowWrite = false;
            MaxUploadFileLength = long.MaxValue;
            MaxConnectionCount = int.MaxValue;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool AllowRead { get; set; }

        public bool AllowWrite { get; set; }

        /// <summary>An upload that grows past this many bytes is stopped, its file removed.</summary>
        public long MaxUploadFileLength { get; set; }

        /// <summary>Only stored.</summary>
        public int MaxConnectionCount { get; set; }

        /// <summary>The folder the user sees as "/"; paths can't leave it.</summary>
        public string HomeDir { get; set; }
    }
}
