using System;
using System.Runtime.InteropServices;

namespace SyncLauncherLibrary
{
    /// <summary>
    /// Posts a command to the launcher program's window, found by its title.
    /// </summary>
    public static class MsgSender
    {
        public enum CmdType { EnterSyncWizard = 0x0401, CHANGE_MACADDRESS, SYNC_START }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void PostMsgToWindow(string windowTitle, int cmd, int param)
        {
            try
            {
                IntPtr hWnd = FindWindow(null, windowTitle);
                if (hWnd != IntPtr.Zero)
                    PostMessage(hWnd, cmd, new IntPtr(param), IntPtr.Zero);
            }
            catch (Exception)
            {
                // No user32 (not Windows): there is no launcher window to tell.
            }
        }
    }
}
