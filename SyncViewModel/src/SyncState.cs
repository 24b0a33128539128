/*
 * Server sync phases; Init, Initailize and None are aliases of Idle.
 */
namespace SyncViewModel
{
    public enum SyncState { Idle, Setting, Match, Authenticate, Sync, Init = Idle, Initailize = Idle, None = Idle }
}
