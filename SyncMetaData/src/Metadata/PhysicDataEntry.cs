using System;
using System.IO;

namespace SyncMetaData.Metadata
{
    /// <summary>
    /// 某个元数据条目的当前实体信息
    /// </summary>
    [Serializable]
    public class PhysicDataEntry
    {
        /// <summary>
        /// 操作信息
        /// </summary>
        public string detail = string.Empty;

        /// <summary>
        /// 元数据相应实行的物理路径信息
        /// </summary>
        public string _itemPath;

        /// <summary>
        /// 变动类型
        /// </summary>
        public WatcherChangeTypes FileChangedFlage;

        /// <summary>
        /// 最后修改时间UTC
        /// </summary>
        public DateTime _lastModifyTime;

        /// <summary>
        /// Builds an entry from an item identifier, its change kind and its last modification time;
        /// the detail text starts empty.
        /// </summary>
        public PhysicDataEntry(string itemPath, WatcherChangeTypes changeFlag, DateTime lastModifyTime)
        {
            this._itemPath = itemPath;
            this.FileChangedFlage = changeFlag;
            this._lastModifyTime = lastModifyTime;
        }

        /// <summary>
        /// Parses the text written by ToString, split on ':' into path, change flag, time and
        /// detail. A drive letter's ':' stays in the path, and the detail, last, keeps any ':' of
        /// its own.
        /// </summary>
        public PhysicDataEntry(string dataString)
        {
            int drive = dataString.Length > 2 && dataString[1] == ':' && dataString[2] == '\\' ? 2 : 0;
            string[] strSplit = dataString.Substring(drive).Split(new[] { ':' }, 4);
            _itemPath = dataString.Substring(0, drive) + strSplit[0];
            FileChangedFlage = (WatcherChangeTypes)Convert.ToInt32(strSplit[1]);
            _lastModifyTime = DateTime.FromBinary(Convert.ToInt64(strSplit[2]));
            detail = strSplit[3];        
        }

        /// <summary>
        /// Writes path:flag:time:detail, the time in ToBinary form, the layout the string
        /// constructor reads back.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder st=new System.Text.StringBuilder();
            st.Append(_itemPath);
            st.Append(":");
            st.Append(((int)FileChangedFlage).ToString());
            st.Append(":");
            st.Append(_lastModifyTime.ToBinary().ToString());
            st.Append(":");
            st.Append(detail);
            return st.ToString();
        }

        /// <summary>
        /// Tab-separated, readable form of the same four fields for logging.
        /// </summary>
        public string DebugToString()
        { 
            return this._itemPath+"\t"+FileChangedFlage.ToString()+"\t"+_lastModifyTime.ToString()+"\t"+detail;
        }
    }
}
