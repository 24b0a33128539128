global using WatcherType = SyncNetWork.ItemType;
using SyncMetaData.Metadata;
using System.Collections.ObjectModel;

namespace SyncMetaData
{
    public abstract class DataBase
    {
        #region 属性
    
        public bool isError;
        public ushort errorID;
        public string errorMessage;
        /// <summary>
        /// 元数据存贮对象
        /// </summary>
        public PELRAVELMetaDataStore data;
        /// <summary>
        /// 文件和文件夹同步管理对象
        /// </summary>
        public Watcher watcher;
        /// <summary>
        /// 是文件还是文件夹
        /// </summary>
        public WatcherType watchType;
        #endregion 属性

        #region 抽象方法
        /// <summary>
        /// 开始监控文件或文件夹
        /// </summary>
        public abstract void BeginWatcher();

        public abstract void EndWatcher();

        /// <summary>
        /// 获取要更新的文件集合
        /// </summary>
        /// <param name="peerKnowledge"></param>
        /// <returns></returns>
        public abstract ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge);

        /// <summary>
        /// 获取要更新的文件集合并返回更新后要更新的域
        /// </summary>
        /// <param name="peerKnowledge"></param>
        /// <param name="newKnowledge"></param>
        /// <returns></returns>
        public abstract ObservableCollection<MergeDataEntry> GetUpdateItems(Knowledge peerKnowledge, ref Knowledge newKnowledge);

        /// <summary>
        /// 获取知识
        /// </summary>
        /// <returns></returns>
        public abstract Knowledge GetKnowledge();

        /// <summary>
        /// 检查文件是否被使用
        /// </summary>
        /// <returns></returns>
        public abstract bool IsFileInUse();

        /// <summary>
        /// 更新本地文件
        /// </summary>
        /// <param name="mergeData"></param>
        public abstract void UpdateMetadata(MergeDataEntry mergeData);
        #endregion 抽象方法

        #region 个人定义
        public delegate void UpdateInfo(string collectionInfo);
        #endregion 个人定义

    }
}
