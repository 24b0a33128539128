/*
 * Stores allowed command pairs as a list of StateTransition values and answers whether a given
 * pair is in it; States fills one instance and queries it for every command it checks.
 */
using System.Collections;

namespace SyncNetWork
{
    /// <summary>
    /// 状态机
    /// </summary>
    public class State:CollectionBase
    {
        public  State()
        {

        }

        public  void Add(Commands currentCmd,Commands nextCmd)
        {
            List.Add(new StateTransition(currentCmd,nextCmd));
        }

        /// <summary>
        /// 比较指令是否符合状态
        /// </summary>
        /// <param name="currentState"></param>
        /// <param name="nextState"></param>
        /// <returns></returns>
        public bool Contain(Commands currentState, Commands nextState)
        {
            // Lookup is a linear scan that matches a stored transition when both command fields
            // are equal, because struct equality compares field values.
            return InnerList.Contains(new StateTransition(currentState, nextState));
        }
    }

    /// <summary>
    /// 命令结构
    /// </summary>
    public struct StateTransition
    {
       public Commands currentCmd;
       public Commands nextCmd;
       public StateTransition(Commands currentCmd, Commands nextCmd)
       {
           this.currentCmd = currentCmd;
           this.nextCmd = nextCmd;
       }
    }

}
