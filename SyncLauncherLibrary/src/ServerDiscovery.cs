/*
 * Finds a launcher server over a LauncherComm link and then keeps watching it, running the whole
 * sequence on one background thread. Run first asks for a startup reply for about two seconds; if
 * none comes, it sends wake-up requests for five seconds and then searches for about 128 seconds,
 * raising OnDiscoveryTimeout if the server stays silent. Once the server answers, it asks for
 * status every five seconds until stopped or until 30 seconds pass without a reply, which also
 * raises the event. Replies arrive on the communicator's callback, which sets flags that the
 * polling loops read and clear. Start begins the thread, Stop aborts it, and Close also disposes
 * the communicator.
 */
using SyncLauncherLibrary.SyncClientPeerNofitier;
using System;
using System.Threading;

namespace SyncLauncherLibrary
{
    public class ServerDiscovery
    {
        /// <summary>
        /// Static, so all instances share it; incoming messages count only when their MAC equals
        /// this value, and it is re-read in the constructor and on each Start.
        /// </summary>
        public static string MACAddress = string.Empty;
        public static string ClientDeviceName = string.Empty;

        public delegate void dlg_DiscoveryTimeOut();
        /// <summary>
        /// Raised on the discovery thread, not the caller's, both when the search finds no server
        /// and when status replies stop.
        /// </summary>
        public event dlg_DiscoveryTimeOut OnDiscoveryTimeout;

        volatile object lockObj = new object();
        /// <summary>
        /// Set by the message callback and read by the polling loops on the discovery thread; the
        /// Set and Clear helpers change them under lockStatusObj.
        /// </summary>
        bool IsStatusResp = false;
        bool IsStartupResp = false;
        volatile object lockStatusObj = new object(), lockStartupObj = new object();


        //Thread
        Thread TrdNotifier;
        /// <summary>
        /// Stop sets this to false, but only the status loop checks it, so the earlier waits end
        /// only when the thread is aborted or their count runs out.
        /// </summary>
        bool IsRunning = true;

        public ServerDiscovery()
        {
            MACAddress = SettingHelper.GetMacAddress();
            Communicator.Init();
            Communicator.OnMsgReceived += new LauncherCommBase.dlg_OnMsgReceived(Communicator_OnMsgReceived);
        }   

        /// <summary>
        /// A field initializer runs before the constructor body, so Communicator already exists
        /// when Init is called.
        /// </summary>
        LauncherComm Communicator = new LauncherComm();

        public void Start()
        {
            // Ends any running thread first, so two discovery threads never poll and clear the
            // same flags at once.
            StopTrdDiscovery();

            // Refreshes the broadcast address and MAC so a changed network is picked up before the
            // new search.
            Communicator.UpdateBroadcastIP();
            MACAddress = SettingHelper.GetMacAddress();

            StartTrdDiscovery();
        }

        public void Stop()
        {
            StopTrdDiscovery();
        }

        public void Close()
        {
            StopTrdDiscovery();
            Communicator.Dispose();
        }

        private void Run()
        {
            try
            {      
                if (!CheckServerExist())
                {
                    TryWakeUpServer();
      
                    // When the long search also fails, Run returns here and never starts status
                    // polling.
                    if (!DiscoveryServer())
                    {
                        Console.WriteLine("Timeout");
                        if (OnDiscoveryTimeout != null)
                            OnDiscoveryTimeout();

                        return;
                    }
                }

                CheckLauncherStatus();
            }
            catch (ThreadAbortException)
            {

            }
            catch (Exception)
            {

            }
           
            Console.WriteLine("Stopped");
        }

        private void StartTrdDiscovery()
        {
            IsRunning = true;
            TrdNotifier = new Thread(new ThreadStart(this.Run));
            TrdNotifier.Start();
        }

        private void StopTrdDiscovery()
        {
            IsRunning = false;
            if (TrdNotifier != null && TrdNotifier.IsAlive)
            {
                try
                {
                    // The abort surfaces in Run as ThreadAbortException, which Run catches so the
                    // thread ends without an unhandled error.
                    TrdNotifier.Abort();
                }
                catch (Exception)
                {

                }
                finally
                {
                    TrdNotifier = null;
                }
            }
        }

        private bool CheckServerExist()
        {
            int sleepUnit = 1000;
            int noResponseMax = 2000;
            // 2000 / 1000 gives two requests, so this first check lasts about two seconds.
            int maxTimeout = noResponseMax / sleepUnit;

            ClearStartupResp();
            for (int i = 0; i < maxTimeout; i++)
            {
                Communicator.RequestServerStartup();
                Thread.Sleep(sleepUnit);
                if (IsStartupResp)
                    return true;
            }

            return false;
        }

        private void TryWakeUpServer()
        {
            int sleepUnit = 1000;
            int noResponseMax = 5000;
            // Five wake-up sends, one per second; no reply is checked during them.
            int maxTimeout = noResponseMax / sleepUnit;

            for (int i = 0; i < maxTimeout; i++)
            {
                Communicator.WakeupServer();
                System.Threading.Thread.Sleep(sleepUnit);
            }         
        }

        private bool DiscoveryServer()
        {
            int sleepUnit = 8000;
            int noResponseMax = 120000;
            // 120000 / 8000 gives 15 requests. With the extra 8 s wait before the loop, the search
            // lasts about 128 s before it gives up.
            int maxTimeout = noResponseMax / sleepUnit;

            ClearStartupResp();
            System.Threading.Thread.Sleep(sleepUnit);
            for (int i = 0; i < maxTimeout; i++)
            {
                Communicator.RequestServerStartup();                
                Thread.Sleep(sleepUnit);
                if (IsStartupResp)
                    return true;
            }

            return false;
        }

        private void CheckLauncherStatus()
        {
            int sleepUnit = 5000;
            int noResponseMax = 30000;
            int maxTimeout = noResponseMax / sleepUnit;
                        
            // Milliseconds since the last status reply; with 5000 ms steps it reaches 30000 after
            // six silent rounds, about 30 s.
            int noResponseTime = 0;
            bool isTimeout = false;

            ClearStatusResp();
            while (IsRunning)
            {
                Communicator.RequestStatus();
                System.Threading.Thread.Sleep(sleepUnit);
                
                if (!IsStatusResp)
                {
                    noResponseTime += sleepUnit;
                    Console.WriteLine("noResponseTime:" + noResponseTime + ", " + DateTime.Now.ToString());
                    if (noResponseTime >= noResponseMax)
                    {
                        isTimeout = true;
                        break;
                    }
                }
                else
                {
                    // Clearing the flag after each reply means the next round counts as answered
                    // only if a fresh reply arrives.
                    ClearStatusResp();
                    noResponseTime = 0;
                }
                
            }

            if (isTimeout)
            {
                Console.WriteLine("Timeout");
                if (OnDiscoveryTimeout != null)
                    OnDiscoveryTimeout();
            }

        }

        private void SetStartupResp()
        {
            // The unlocked check skips taking the lock when the flag already holds the wanted
            // value.
            if (IsStartupResp)
                return;

            lock (lockStatusObj)
            {
                IsStartupResp = true;
            }
        }

        private void ClearStartupResp()
        {
            if (!IsStartupResp)
                return;

            lock (lockStatusObj)
            {
                IsStartupResp = false;
            }
        }

        private void SetStatusResp()
        {
            if (IsStatusResp)
                return;

            lock (lockStatusObj)
            {
                IsStatusResp = true;
            }
        }

        private void ClearStatusResp()
        {
            if (!IsStatusResp)
                return;

            lock (lockStatusObj)
            {
                IsStatusResp = false;
            }
        }

        void Communicator_OnMsgReceived(LauncherMsg msg)
        {
            // Messages with no MAC or meant for another device are dropped, so replies to other
            // clients never satisfy this client's polling.
            if (string.IsNullOrEmpty(msg.MACAddress) || msg.MACAddress != MACAddress)
                return;

            LauncherMsg.MsgType type = LauncherMsg.GetType(msg.MessageType);

            if (type == LauncherMsg.MsgType.Startup)
            {
                SetStartupResp();

                Console.WriteLine("SetStartupResp");
            }
            else if (type == LauncherMsg.MsgType.Status)
            {
                SetStatusResp();

                Console.WriteLine("SetStatusResp");
            }
        }
    }
}
