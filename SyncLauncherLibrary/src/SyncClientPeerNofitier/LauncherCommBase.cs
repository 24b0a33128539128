/*
 * Passes each received LauncherMsg to OnMsgReceived subscribers, on the thread that calls
 * RaiseMsgReceived.
 */
namespace SyncLauncherLibrary.SyncClientPeerNofitier
{
    public abstract class LauncherCommBase
    {
        public delegate void dlg_OnMsgReceived(LauncherMsg msg);
        public event dlg_OnMsgReceived OnMsgReceived;

        protected void RaiseMsgReceived(LauncherMsg msg)
        {
            if (OnMsgReceived != null)
                OnMsgReceived(msg);
        }
    }
}
