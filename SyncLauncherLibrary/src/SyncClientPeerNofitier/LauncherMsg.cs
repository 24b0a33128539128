using System.Text;

namespace SyncLauncherLibrary.SyncClientPeerNofitier
{
    /// <summary>
    /// One datagram between the client and the launcher on the server PC: the message type byte,
    /// then the server's MAC address in ASCII.
    /// </summary>
    public class LauncherMsg
    {
        public enum MsgType : byte { Unknown = 0, Startup = 1, Status = 2 }

        public byte MessageType { get; private set; }
        public string MACAddress { get; private set; }

        public LauncherMsg(byte messageType, string macAddress)
        {
            MessageType = messageType;
            MACAddress = macAddress ?? string.Empty;
        }

        public static LauncherMsg Parse(byte[] data, int length)
        {
            if (length < 1)
                return null;
            return new LauncherMsg(data[0], Encoding.ASCII.GetString(data, 1, length - 1));
        }

        public byte[] ToBytes()
        {
            byte[] mac = Encoding.ASCII.GetBytes(MACAddress);
            byte[] data = new byte[mac.Length + 1];
            data[0] = MessageType;
            mac.CopyTo(data, 1);
            return data;
        }

        public static MsgType GetType(byte messageType)
        {
            return messageType == (byte)MsgType.Startup || messageType == (byte)MsgType.Status ? (MsgType)messageType : MsgType.Unknown;
        }
    }
}
