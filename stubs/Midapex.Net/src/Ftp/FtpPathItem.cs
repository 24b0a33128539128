// Stand-in for the Midapex FTP library, which is not served: FtpPathItem is one entry that
// FtpClient.GetNullFolds hands back, built from FluentFTP's listings.
namespace Midapex.Net.Ftp
{
    public class FtpPathItem
    {
        internal FtpPathItem(string name)
        {
            Name = name;
        }

        /// <summary>Path relative to the user's home folder, parts joined with a backslash.</summary>
        public string Name { get; private set; }
    }
}
