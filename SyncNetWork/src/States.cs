/*
 * Decides whether a command may follow the current one and, when it may, advances the caller's
 * state to it. CompareState builds one transition table on its first call and keeps it for the
 * rest of the process; each later call runs a fixed series of special checks before falling back
 * to the table. TCPSession calls it under its lock for every packet sent or received, passing its
 * own current-command field by reference, so both directions advance one shared state. A rejected
 * command leaves the state unchanged.
 */
namespace SyncNetWork
{
    /// <summary>
    /// 命令状态有限状态机
    /// 状态名称为双方标志位
    /// 第一个字符为本机标志位
    /// 第二个字符为对方标志位
    /// </summary>
    public class States
    {
        /// <summary>
        /// Transition table, created on the first CompareState call and never rebuilt or cleared
        /// afterward.
        /// </summary>
        private static State _states;

        /// <summary>
        /// 比较指令是否符合状态机
        /// </summary>
        /// <param name="currentState"></param>
        /// <param name="nextState"></param>
        /// <returns></returns>
        public static bool CompareState(ref Commands currentState, Commands nextState)
        {
            // Each pair reads as (last command, command allowed next), and a command can have
            // several successors; for example, ServerAck may be followed by ClientConfirm or
            // ClientSecondPhase.
            if (_states == null)
            {
                _states = new State();
                _states.Add(Commands.ClientInitial, Commands.ServerAck);
                _states.Add(Commands.ClientAck, Commands.ServerAck);
                _states.Add(Commands.ClientConfirm, Commands.ServerConfirm);
                _states.Add(Commands.ClientSecondPhase, Commands.ServerSecondPhase);
                _states.Add(Commands.ClientReady, Commands.ServerRetry);
                _states.Add(Commands.ClientRetry, Commands.ClientReady);
                _states.Add(Commands.ClientFinal, Commands.ServerReady);

                _states.Add(Commands.ServerInitial, Commands.ClientAck);
                _states.Add(Commands.ServerAck, Commands.ClientConfirm);
                _states.Add(Commands.ServerAck, Commands.ClientSecondPhase);
                _states.Add(Commands.ServerConfirm, Commands.ServerConfirm);
                _states.Add(Commands.ServerConfirm, Commands.ServerStep);
                _states.Add(Commands.ServerStep, Commands.ServerSecondPhase);
                _states.Add(Commands.ServerStep, Commands.ClientReady);
                _states.Add(Commands.ServerStep, Commands.ServerFinal);
                _states.Add(Commands.ServerSecondPhase, Commands.ClientReady);
                _states.Add(Commands.ServerSecondPhase, Commands.ServerFinal);
                _states.Add(Commands.ServerRetry, Commands.ClientRetry);
                _states.Add(Commands.ServerFinal, Commands.ClientFinal);

                //已认证
                _states.Add(Commands.ClientReady, Commands.ClientReady);
                _states.Add(Commands.ClientRetry, Commands.ServerReady);
                _states.Add(Commands.ServerFinal, Commands.ServerFinal);
                _states.Add(Commands.ServerReady, Commands.SyncStart);
                _states.Add(Commands.ServerReady, Commands.Authenticate);

                //同步
                _states.Add(Commands.SyncStart, Commands.SyncData);
                // Sync chain: SyncStart, SyncData, SyncAck, then SyncHub, which branches into the
                // upload, metadata, preview, idle and pause paths; Authenticate ends the sync
                // phase and leads back to ClientReady or ServerFinal.
                _states.Add(Commands.SyncData, Commands.SyncAck);
                _states.Add(Commands.SyncAck, Commands.SyncHub);
                _states.Add(Commands.SyncHub, Commands.SyncStart);
                _states.Add(Commands.SyncHub, Commands.SyncPause);
                _states.Add(Commands.SyncHub, Commands.SyncIdle);
                _states.Add(Commands.SyncHub, Commands.SyncUpload);
                _states.Add(Commands.SyncHub, Commands.SyncIdle);

                _states.Add(Commands.SyncHub, Commands.SyncMetadata);
                _states.Add(Commands.SyncHub, Commands.SyncPreview);

                _states.Add(Commands.SyncHub, Commands.Authenticate);//结束
                _states.Add(Commands.SyncPause, Commands.SyncStart);
                _states.Add(Commands.SyncPause, Commands.SyncPause);
                _states.Add(Commands.SyncPause, Commands.SyncIdle);
                _states.Add(Commands.SyncPause, Commands.SyncMetadata);
                _states.Add(Commands.SyncIdle, Commands.SyncHub);
                // File operations run SyncUpload, then SyncUploadChunk, SyncDeleteRequest or
                // SyncDownload, then SyncComplete and SyncVerify, then back to SyncUpload,
                // SyncIdle, Finish or Authenticate.
                _states.Add(Commands.SyncUpload, Commands.SyncUpload);
                _states.Add(Commands.SyncUpload, Commands.SyncUploadChunk);
                _states.Add(Commands.SyncUpload, Commands.SyncDeleteRequest);
                _states.Add(Commands.SyncUpload, Commands.SyncDownload);
                _states.Add(Commands.SyncUpload, Commands.SyncVerify);
                _states.Add(Commands.SyncUploadChunk, Commands.SyncComplete);
                _states.Add(Commands.SyncDeleteRequest, Commands.SyncComplete);
                _states.Add(Commands.SyncDownload, Commands.SyncComplete);
                _states.Add(Commands.SyncComplete, Commands.SyncVerify);
                _states.Add(Commands.SyncVerify, Commands.SyncIdle);
                _states.Add(Commands.SyncVerify, Commands.SyncUpload);
                _states.Add(Commands.SyncVerify, Commands.Authenticate);
                _states.Add(Commands.SyncVerify, Commands.Finish);
                _states.Add(Commands.SyncMetadata, Commands.SyncHub);
                _states.Add(Commands.SyncMetadata, Commands.SyncCommit);
                _states.Add(Commands.SyncPreview, Commands.SyncMetadata);
                _states.Add(Commands.SyncPreview, Commands.SyncPreview);
                _states.Add(Commands.SyncPreview, Commands.SyncCommit);
                _states.Add(Commands.SyncPreview, Commands.Abort);
                _states.Add(Commands.SyncCommit, Commands.SyncIdle);
                _states.Add(Commands.Authenticate,Commands.ClientReady);
                _states.Add(Commands.Authenticate,Commands.ServerFinal);
                _states.Add(Commands.Abort, Commands.SyncCommit);
                _states.Add(Commands.Finish, Commands.SyncUpload);
                _states.Add(Commands.Finish, Commands.SyncIdle);
                _states.Add(Commands.Finish, Commands.Authenticate);
                
            }

            // Reset is accepted from any state and becomes the new state.
            if (nextState == Commands.Reset)
            {
                currentState = nextState;
                return true;
            }

            // From Reset, only ClientReady, ServerFinal and ClientConfirm resume directly. The
            // table has no Reset entry, so any other command is accepted only if one of the
            // special checks below lets it through.
            if(currentState == Commands.Reset)
            {
                if(nextState == Commands.ClientReady || nextState == Commands.ServerFinal || nextState == Commands.ClientConfirm )
                {
                    currentState = nextState;
                    return true;
                }
            }


            // Alive passes in either position. Because the state then becomes Alive, the command
            // after a heartbeat passes whatever it is: SyncUpload, then Alive, then SyncMetadata
            // is accepted, although the table has no SyncUpload to SyncMetadata pair.
            if (nextState == Commands.Alive || currentState == Commands.Alive)
            {
                currentState = nextState;
                return true;
            }

            // && binds tighter than ||, so this reads as (SyncPause, ClientReady) or (SyncPause,
            // ServerRetry).
            if (currentState == Commands.SyncPause && nextState == Commands.ClientReady || currentState == Commands.SyncPause && nextState == Commands.ServerRetry)
            {
                currentState = nextState;
                return true;
            }

            // These two pairs return true without changing the state, so it stays ClientReady or
            // Reset and the next command is still checked against that.
            if (currentState == Commands.ClientReady && nextState == Commands.SyncPause || currentState == Commands.Reset && nextState == Commands.SyncPause)
            {
                //认证已经重置到认证指令
                return true; 
            }


            // Cancel, ServerShutdown, Notify, Query, Reply and ErrorReport behave like Alive: each
            // passes in either position and takes over the state, so the command that follows any
            // of them is accepted too.
            if (nextState == Commands.Cancel || currentState == Commands.Cancel)
            {
                currentState = nextState;
                return true;
            }

            if (nextState == Commands.ServerShutdown || currentState == Commands.ServerShutdown)
            {
                currentState = nextState;
                return true;
            }

            if (nextState == Commands.Notify || currentState == Commands.Notify)
            {
                currentState = nextState;
                return true;
            }

            if (nextState == Commands.Query || currentState == Commands.Query)
            {
                currentState = nextState;
                return true;
            }

            if (nextState == Commands.Reply || currentState == Commands.Reply)
            {
                currentState = nextState;
                return true;
            }

            if (nextState == Commands.ErrorReport || currentState == Commands.ErrorReport)
            {
                currentState = nextState;
                return true;
            }

            // Only here does the table decide. For example, with state ClientConfirm and next
            // ServerConfirm a table entry matches, so the state becomes ServerConfirm; any pair
            // matched neither here nor above is rejected.
            if (_states.Contain(currentState, nextState))
            {
                currentState = nextState;
                return true;
            }
            // On false the referenced state is left untouched, so a rejected command does not move
            // the sequence.
            return false;
        }
     

    }
}
