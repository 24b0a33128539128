/*
 * Sends requests to the launcher and a Wake-on-LAN packet as UDP datagrams to the broadcast
 * address. One background thread reads every reply on the same socket and raises it as a
 * LauncherMsg through OnMsgReceived. Init must come first, because it creates the socket. Before
 * Init, Send's catch drops every send. Dispose closes the socket, which ends the receive loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SyncLauncherLibrary.SyncClientPeerNofitier
{
    /// <summary>
    /// The client's side of the UDP exchange with the launcher on the server PC: requests go out
    /// as broadcasts to the launcher's port, replies come back as LauncherMsg.
    /// </summary>
    public class LauncherComm : LauncherCommBase, IDisposable
    {
        public const int LauncherPort = 8099;
        const int WakeOnLanPort = 9;

        UdpClient udp;
        Thread receiver;
        IPAddress broadcastIP = NetworkInterfaceHelper.GetBroadcastAddress();

        public void Init()
        {
            // Port 0 lets the system choose a free local port, and replies arrive on that port.
            udp = new UdpClient(0);
            udp.EnableBroadcast = true;
            // As a background thread it does not keep the process alive on exit.
            receiver = new Thread(Receive) { IsBackground = true };
            receiver.Start();
        }

        public void UpdateBroadcastIP()
        {
            string ip = NetworkInterfaceHelper.GetBroadcastIP();
            // With no setting and no usable adapter, it falls back to 255.255.255.255.
            broadcastIP = string.IsNullOrEmpty(ip) ? NetworkInterfaceHelper.GetBroadcastAddress() : IPAddress.Parse(ip);
        }

        public void RequestServerStartup()
        {
            // The datagram is the type byte followed by the stored MAC in ASCII. An empty MAC
            // gives a one-byte datagram.
            Send(new LauncherMsg((byte)LauncherMsg.MsgType.Startup, SettingHelper.GetMacAddress()).ToBytes(), LauncherPort);
        }

        public void RequestStatus()
        {
            Send(new LauncherMsg((byte)LauncherMsg.MsgType.Status, SettingHelper.GetMacAddress()).ToBytes(), LauncherPort);
        }

        /// <summary>
        /// Sends a Wake-on-LAN magic packet for the stored MAC address: six 0xFF bytes, then the
        /// MAC sixteen times.
        /// </summary>
        public void WakeupServer()
        {
            string mac = SettingHelper.GetMacAddress().Replace(":", "").Replace("-", "");
            // Stripping ':' and '-' turns "00-11-22-33-44-55" into 12 hex digits. Any other
            // length, including no stored MAC, sends nothing.
            if (mac.Length != 12)
                return;
            // 6 + 16 × 6 = 102 bytes.
            byte[] packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++)
                packet[i] = 0xFF;
            for (int i = 6; i < packet.Length; i++)
                packet[i] = Convert.ToByte(mac.Substring(((i - 6) % 6) * 2, 2), 16);
            Send(packet, WakeOnLanPort);
        }

        void Send(byte[] data, int port)
        {
            try
            {
                udp.Send(data, data.Length, new IPEndPoint(broadcastIP, port));
            }
            catch (Exception)
            {
            }
        }

        void Receive()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    byte[] data = udp.Receive(ref remote);
                    // Parse returns null only for an empty datagram.
                    LauncherMsg msg = LauncherMsg.Parse(data, data.Length);
                    if (msg != null)
                        RaiseMsgReceived(msg);
                }
                catch (ObjectDisposedException)
                {
                    // Close from Dispose ends the thread here.
                    return;
                }
                catch (SocketException)
                {
                    // The thread ends only when the client has no socket. Otherwise the error is
                    // skipped and receiving goes on.
                    if (udp.Client == null)
                        return;
                }
            }
        }

        public void Dispose()
        {
            if (udp != null)
                udp.Close();
        }
    }
}
