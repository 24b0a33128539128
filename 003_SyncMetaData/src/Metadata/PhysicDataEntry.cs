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
        public PhysicDataEntry(string _itemPath, WatcherChangeTypes FileChangedFlage, DateTime _lastModifyTime)
        {
            this._itemPath = _itemPath;
            this.FileChangedFlage = FileChangedFlage;
            this._lastModifyTime = _lastModifyTime;
        }

        /// <summary>
        /// Parses the text written by ToString, split on ':' into path, change flag, time and
        /// detail. Any ':' inside a field shifts the fields that follow it.
        /// </summary>
        public PhysicDataEntry(string dataString)
        {
            string[] strSplit = dataString.Split(':');
            _itemPath = strSplit[0];
            FileChangedFlage = (WatcherChangeTypes)Convert.ToInt32(strSplit[1]);
            _lastModifyTime = DateTime.FromBinary(Convert.ToInt64(strSplit[2]));
            detail = strSplit[3];        
        }

        /// <summary>
        /// Writes path:flag:ticks:detail, the layout the string constructor reads back.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder st=new System.Text.StringBuilder();
            st.Append(_itemPath);
            st.Append(":");
            st.Append(((int)FileChangedFlage).ToString());
            st.Append(":");
            st.Append(_lastModifyTime.Ticks.ToString());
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
