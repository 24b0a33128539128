/*
 * Matching states, declared from None (value 0) to MatchComplete.
 */
namespace SyncViewModel.Server
{
    public enum ServerMatchState { None, InputPinCode, InputGroup, MatchSetting, MatchComplete }
}
