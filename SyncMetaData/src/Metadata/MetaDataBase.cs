/*
 * Holds one watched location's item metadata in three dictionaries that share ulong keys, plus a
 * path index and peer knowledge, and saves or loads the whole object as folder\name.MetaData with
 * BinaryFormatter. Reading goes through MetaDataBinder, which admits only the types listed in
 * admitted. A missing file loads as an empty store. A write failure is only reported to the
 * console.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace SyncMetaData.Metadata
{
    [Serializable]
    public class MetaDataBase
    {
        #region 属性

        //item索引
        private ulong _curIndex;

        public DateTime LastSyncMaxTick { get; set; }

        public DateTime maxTick { get; set; }

        /// <summary>
        /// Reset to 0 by DataSource.ClearMetadata together with the dictionaries.
        /// </summary>
        public ulong CurIndex
        {
            get { return _curIndex; }
            set { _curIndex = value; }
        }

        //replica知识  Knowledge
        public Dictionary<int, DateTime> otherKnowledge = new Dictionary<int, DateTime>();

        //元数据储存
        public Dictionary<ulong, MetaItemEntry> _MetaDataStore = new Dictionary<ulong, MetaItemEntry>();

        //文件数据储存
        public Dictionary<ulong, PhysicDataEntry> _PhysicDataStore = new Dictionary<ulong, PhysicDataEntry>();

        //在这个系统里面，文件换名称,如果不这样存储以guid存储。 meta中的guid一不变而文件的换了名称，就会导致检测到换了名称的文件就认定是个新文件
        public Dictionary<string, ulong> _PhysicDataMap = new Dictionary<string, ulong>();

        #endregion

        #region 方法
        /// <summary>
        /// 删除元数据xml文件
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="storeName"></param>
        public void DeleteStore(string folderPath, string storeName)
        {
            // A missing file is ignored, and a failed delete is silently swallowed.
            string fileName = folderPath + @"\" + storeName + ".MetaData";

            if (File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// 存储元数据
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="storeName"></param>
        public void WriteStoreToFile(string folderPath, string storeName)
        {
            string StorageFileName = folderPath + @"\" + storeName + ".MetaData";

            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            try
            {
                // FileMode.Create replaces any existing file, so each write stores the full
                // current state.
                using (FileStream fileStream = new FileStream(StorageFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    formatter.Serialize(fileStream, this);
                    fileStream.Close();
                }

            }
            catch (Exception)
            {
                // The error is only printed. The caller carries on, and the file may hold the
                // previous state or a partial one.
                Console.WriteLine("Write To File Fail!");
            }
        }

        /// <summary>
        /// 读取元数据
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="storeName"></param>
        /// <returns></returns>
        public static MetaDataBase ReadStoreFromFile(string folderPath, string storeName)
        {
            MetaDataBase result;
            string StorageFileName = folderPath + @"\" + storeName + ".MetaData";
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // Every type named in the stream passes through the binder before it is created.
            formatter.Binder = new MetaDataBinder();

            // If there is no file, the store is a new empty one. A file that exists but cannot be
            // read throws to the caller, which DataSource.ASyncUpdate catches.
            if (File.Exists(StorageFileName))
            {
                using (FileStream fileStream = new FileStream(StorageFileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // The as cast yields null if the stream holds some other admitted type at its
                    // root.
                    result = formatter.Deserialize(fileStream) as MetaDataBase;
                }
                return result;
            }
            return new MetaDataBase();
        }

        #endregion
    }

    /// <summary>
    /// Admits only the types that a metadata file holds: the metadata classes, the dictionaries,
    /// pairs and comparers that hold them, and the values inside. Any other type stops the read
    /// with a SerializationException.
    /// </summary>
    sealed class MetaDataBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Each open generic definition here is paired with a check of its type arguments in
        /// Admits. The comparer entry is the runtime type of EqualityComparer&lt;int&gt;.Default,
        /// made generic, which is needed because a dictionary stores its comparer when it is
        /// serialized.
        /// </summary>
        static readonly Type[] admitted = { typeof(MetaDataBase), typeof(MetaItemEntry), typeof(PhysicDataEntry), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
            EqualityComparer<int>.Default.GetType().GetGenericTypeDefinition(), typeof(int), typeof(ulong), typeof(string), typeof(DateTime), typeof(Guid), typeof(WatcherChangeTypes) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and that is refused the same
            // way as a type outside the list.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !Admits(type))
                throw new System.Runtime.Serialization.SerializationException("Not a metadata type: " + typeName);
            return type;
        }

        static bool Admits(Type type)
        {
            // Arrays are judged by their element type. Example: KeyValuePair<string, ulong>[] is
            // admitted because KeyValuePair<,>, string and ulong are all in the list.
            if (type.IsArray)
                return Admits(type.GetElementType());
            // A generic type passes only if its definition and every argument pass.
            // Dictionary<ulong, PhysicDataEntry> is admitted, while Dictionary<ulong, object> is
            // not.
            if (type.IsGenericType)
                return Array.IndexOf(admitted, type.GetGenericTypeDefinition()) >= 0 && Array.TrueForAll(type.GetGenericArguments(), Admits);
            return Array.IndexOf(admitted, type) >= 0;
        }
    }
}
