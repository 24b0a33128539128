using MultiLanguage;

namespace SyncModel
{
    /// <summary>
    /// Error ids that the server sends to its clients; the receiver turns each back into text
    /// with (QueryData)ErrorID.
    /// </summary>
    public enum ErrorMessageGroup
    {
        SERVER_NODE_OFF_LINE = DataProvider.QueryData.OtherClientSessionLost,
        SERVER_NODE_TIME_OUT = DataProvider.QueryData.OtherClientTimeOut,
        SERVER_IGNORE_SYNC = DataProvider.QueryData.ConfigUncompletedServer,
        SERVER_SYNCSPACE_BUSED = DataProvider.QueryData.ServerBusy,
        CLIENT_LEAVE_GROUP = DataProvider.QueryData.SyncCancleByServer
    }

    /// <summary>
    /// Error ids that a client sends to the server, read back the same way.
    /// </summary>
    public enum ErrorMessage
    {
        S_CheckServerOSVersionError = DataProvider.QueryData.ConfigUncompletedClient,
        C_ClientNotReady = DataProvider.QueryData.ClientBusy
    }
}
