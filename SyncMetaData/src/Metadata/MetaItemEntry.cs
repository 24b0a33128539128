/*
 * Carries an item's sync identity: a guid, the device and time of the last replica change, and the
 * device and time of creation. The identity converts to and from
 * "guid:replicaTicks:replicaId:createTicks:createId" text and also has a tab-separated debug form.
 */
using System;
using System.Text;

namespace SyncMetaData.Metadata
{
    [Serializable]
    public class MetaItemEntry
    {
        /// <summary>
        /// Only the constructors set the guid and the creation fields. The replica fields stay
        /// writable.
        /// </summary>
        public Guid _guid { get; private set; }//全局统一ID
        public DateTime replicaTickes { get; set; }//替代tickes
        public int replicaId { get; set; }//复制源也就是设备Id//enplica
        public DateTime createTickes { get; private set; }
        public int createId { get;  private set; }//创建id

        /// <summary>
        /// 创建一个新的元素
        /// </summary>
        /// <param name="_deviceShortId">设备shortId</param>
        /// <param name="tickes">创建时间的Tick</param>
        public MetaItemEntry(int deviceShortId, DateTime tickes)
        {
            // A new item starts with the same device and time for both its replica and its
            // creation, and gets a fresh guid.
            this.replicaTickes = tickes;
            this.replicaId = deviceShortId;
            this.createTickes = tickes;
            this.createId = deviceShortId;
            //在使用guid之前需保证高清时钟的正确性和没有倒回
            this._guid = Guid.NewGuid();
        }

        /// <summary>
        /// 用已经存在的数据新建一个实体
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="replicaTickes"></param>
        /// <param name="replicaId"></param>
        /// <param name="createTickes"></param>
        /// <param name="createId"></param>
        public MetaItemEntry(Guid guid, DateTime replicaTickes, int replicaId, DateTime createTickes, int createId)
        {
            this.replicaTickes = replicaTickes;
            this.replicaId = replicaId;
            this.createTickes = createTickes;
            this.createId = createId;
            this._guid = guid;
        }

        /// <summary>
        /// Expects exactly what ToString writes. A guid's text uses hyphens, not colons, so
        /// splitting on ':' gives 5 pieces. Too few pieces throw IndexOutOfRangeException, and bad
        /// numbers throw FormatException.
        /// </summary>
        public MetaItemEntry(string metaString)
        {

            string[] split = metaString.Split(new char[] { ':' });
            this._guid = Guid.Parse(split[0]);
            // FromBinary on plain ticks gives Kind Unspecified, so the round trip keeps the tick
            // count but not the Kind.
            this.replicaTickes = DateTime.FromBinary(Convert.ToInt64(split[1]));
            this.replicaId = Convert.ToInt32(split[2]);
            this.createTickes = DateTime.FromBinary(Convert.ToInt64(split[3]));
            this.createId = Convert.ToInt32(split[4]);
        }

        /// <summary>
        /// 重绘ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder itemStr = new StringBuilder();
            itemStr.Append(_guid.ToString());
            itemStr.Append(":");
            itemStr.Append(this.replicaTickes.Ticks.ToString());
            itemStr.Append(":");
            itemStr.Append(this.replicaId.ToString());
            itemStr.Append(":");
            itemStr.Append(this.createTickes.Ticks.ToString());
            itemStr.Append(":");
            itemStr.Append(this.createId.ToString());
            return itemStr.ToString();
        }

        public string DebugToString()
        {
            // Shows each time both as raw ticks and as readable text, separated by tabs, and is
            // not meant to be parsed back.
            return _guid.ToString() + "\t" + replicaTickes.Ticks.ToString() + "\t" + replicaTickes.ToString()
                 + "\t" + replicaId.ToString() + "\t" + createTickes.Ticks.ToString() + "\t" + createTickes.ToString() + "\t"
                 + createId.ToString();

        }

    }
}
