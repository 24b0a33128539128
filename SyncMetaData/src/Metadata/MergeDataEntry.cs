/*
 * Joins an item's sync identity (a MetaItemEntry) with its file state (a PhysicDataEntry) and the
 * device id of the sender, and turns the whole into UTF-8 "device*meta*physical" text for
 * transfer. Most properties read straight through to one of the two parts. Equals compares every
 * field except detail.
 */
using SyncMetaData.Metadata;
using System;
using System.IO;
using System.Text;

namespace SyncMetaData.Metadata
{
    [Serializable]
    public class MergeDataEntry
    {

        #region 构造函数
        /// <summary>
        /// Builds new MetaItemEntry and PhysicDataEntry objects from the given values.
        /// </summary>
        public MergeDataEntry(Guid guid, DateTime replicaTickes, int replicaId, DateTime createTickes, int createId, string itemPath, WatcherChangeTypes changeFlag, DateTime lastModifyTime, int deviceShortID)
        {
            metaItem = new MetaItemEntry(guid, replicaTickes, replicaId, createTickes, createId);
            physicData = new PhysicDataEntry(itemPath, changeFlag, lastModifyTime);

            this.deviceShortID = deviceShortID;
        }

        /// <summary>
        /// Copies each field out of the given parts, so the new entry does not share m or p.
        /// </summary>
        public MergeDataEntry(MetaItemEntry m, PhysicDataEntry p, int deviceShortID)
            : this(m._guid, m.replicaTickes, m.replicaId, m.createTickes, m.createId, p._itemPath, p.FileChangedFlage, p._lastModifyTime, deviceShortID)
        {

        }
        /// <summary>
        /// Reads the form written by ToByteArray. It decodes UTF-8 and splits on '*', taking the
        /// device id, meta text and physical text from pieces 0, 1 and 2.
        /// </summary>
        public MergeDataEntry(byte[] mergeData)
        {

            string body = Encoding.UTF8.GetString(mergeData);
            string[] split = body.Split(new char[] { '*' });
            //判断是否有更新数据产生
            foreach (string s in split)
            {
                // Every non-empty piece makes the loop parse pieces 0 to 2 again. If there is no
                // non-empty piece, metaItem and physicData stay null.
                if (s != string.Empty)
                {
                    //拆解出同步数据
                    this.deviceShortID = Convert.ToInt32(split[0]);
                    this.metaItem = new MetaItemEntry(split[1]);
                    this.physicData = new PhysicDataEntry(split[2]);
                }
            }
        }

        #endregion

        #region 属性

        /// <summary>
        /// guid
        /// </summary>
        public Guid guid { get { return metaItem._guid; } }

        /// <summary>
        /// 替代Tick
        /// </summary>
        public DateTime replicaTickes { get { return metaItem.replicaTickes; } }

        /// <summary>
        /// 替代Id
        /// </summary>
        public int replicaId { get { return metaItem.replicaId; } }

        /// <summary>
        /// 创建Tick
        /// </summary>
        public DateTime createTickes { get { return metaItem.createTickes; } }

        /// <summary>
        /// 创建Id
        /// </summary>
        public int createId { get { return metaItem.createId; } }

        /// <summary>
        /// 项目路径
        /// </summary>
        public string itemPath { get { return physicData._itemPath; } }

        /// <summary>
        /// 文件修改状态
        /// </summary>
        public WatcherChangeTypes FileChangedFlage { get { return physicData.FileChangedFlage; } }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime lastModifyTime { get { return physicData._lastModifyTime; } }


        #endregion

        #region 方法
        /// <summary>
        /// 重绘ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder metaDataStr = new StringBuilder();


            // A '*' between the three parts is what the byte constructor splits on. MetaItemEntry
            // uses ':' inside its own part.
            metaDataStr.Append(this.deviceShortID.ToString());
            metaDataStr.Append("*");
            metaDataStr.Append(this.metaItem.ToString());
            metaDataStr.Append("*");
            metaDataStr.Append(this.physicData.ToString());
            return metaDataStr.ToString();
        }

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(this.ToString());
        }

        /// <summary>
        /// 比较两个updateData是否相等
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool Equals(MergeDataEntry obj)
        {
            // Compares fields one after another and stops at the first difference. itemPath is
            // compared by ordinal, so case counts. obj must not be null.
            if (this.deviceShortID.Equals(obj.deviceShortID))
            {
                if (this.guid.Equals(obj.guid))
                {
                    if (this.replicaTickes.Equals(obj.replicaTickes))
                    {
                        if (this.replicaId.Equals(obj.replicaId))
                        {
                            if (this.createTickes.Equals(obj.createTickes))
                            {
                                if (this.createId.Equals(obj.createId))
                                {
                                    if (this.itemPath.Equals(obj.itemPath))
                                    {
                                        if (this.FileChangedFlage.Equals(obj.FileChangedFlage))
                                        {
                                            if (this.lastModifyTime.Equals(obj.lastModifyTime))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region 冲突文件详情
        /// <summary>
        /// Reads and writes the wrapped PhysicDataEntry directly, so the value sits in that object,
        /// not in this one.
        /// </summary>
        public string detail { get { return this.physicData.detail; } set { this.physicData.detail = value; } }
        //文件详情

        #endregion 冲突文件详情
        private MetaItemEntry metaItem;
        private PhysicDataEntry physicData;
        /// <summary>
        /// Id of the device the entry comes from. UpdateMetadata compares it with the local id to
        /// pick out entries this device sent out itself.
        /// </summary>
        public int deviceShortID;

    }
}
