namespace SyncViewModel
{
    public enum SyncState { Idle, Setting, Match, Authenticate, Sync }
}
