/*
 * Lists the client's pairing stages; WaitingMatch is an alias of MatchInit.
 */
using SyncNetWork;
using SyncNetWork.Client;
using SyncModel;

namespace SyncViewModel.Client
{
    public enum ClientMatchState { MatchInit , Connecting , ShowPinCode , ServerBusy , ShowGroupName , MatchComplete, WaitingMatch = MatchInit  }
}
