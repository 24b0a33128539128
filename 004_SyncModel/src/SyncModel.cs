namespace SyncModel
{
    public enum SyncPolicy { OnTime, OnServer, OnClient, AskMe };

    public enum PlatformType { DoNetClient = 0xC0, DoNetServer = 0x40, Android = 0x80 ,DoNetClientMSIAIO=0xD0,DoNetClientMSINB=0xE0,DoNetClientPELRAVELTable=0xF0,
    DoNetClientAIO = 0x90, DoNetClientNB = 0xA0, DoNetClientTable = 0xB0};
}
