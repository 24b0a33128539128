/*
 * Enums for sync policies and device platforms.
 */
namespace SyncModel
{
    /// <summary>
    /// Members are numbered 0 to 5 in this order (OnTime is 0, AskMe is 3). Saved config files hold
    /// these numbers, so reordering changes their meaning.
    /// </summary>
    public enum SyncPolicy { OnTime, OnServer, OnClient, AskMe, LocalPriority, ServerPriority };

    public enum PlatformType { DoNetClient = 0xC0, DoNetServer = 0x40, Android = 0x80 ,DoNetClientMSIAIO=0xD0,DoNetClientMSINB=0xE0,DoNetClientPELRAVELTable=0xF0,
    DoNetClientAIO = 0x90, DoNetClientNB = 0xA0, DoNetClientTable = 0xB0,
    NetworkBackupToMobile = 0x70, AIOphone = 0x81, NotebookPBDui = 0xC1, NotebookTouch = 0xC2, AIOTouch = 0xC3, AIOTouchDuo = 0xC4,
    NotebookPBD = 0xC5, Notebook = 0xC6, NotebookPBDuiNoWIFI = 0xC7};
}
