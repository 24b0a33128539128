namespace SyncNetWork
{
    /// <summary>
    /// 命令指令表
    /// 客户端:班车端 ,服务端:座机端
    /// </summary>
    public enum Commands
    {
        #region Client
        /// <summary>
        /// 设置通信之前的公钥:(班车端)发送公钥(UDP)
        /// Type(2)+Length(2)+key(X)(服务器公钥)
        /// </summary>
        ClientInitial = 1,

        /// <summary>
        /// (班车端)获取服务端的公钥(TCP)
        /// Type(2)+Length(2)
        /// </summary>
        ClientAck = 2,

        /// <summary>
        /// (班车端)发送双方公钥连接请求(TCP)
        /// Type(2)+Length(2)+MD5+本机公钥+对方公钥
        /// </summary>
        ClientConfirm = 3,

        /// <summary>
        /// 发送修改连接方式请求:(班车端)发送修改连接方式的请求(TCP)
        /// Type(2)+Length(2)+MD5+本机公钥+对方公钥
        /// </summary>
        ClientSecondPhase = 4,

        /// <summary>
        /// 验证钥匙:发送钥匙(TCP)
        /// Type(2)+Length(2)+ key(X)(班车公匙)
        /// </summary>
        ClientReady = 5,

        /// <summary>
        /// 班车端发送修改连接方式的确认信息
        /// Type(2)+Length(2)
        /// </summary>
        ClientRetry = 6,
        /// <summary>
        /// 班车端发送验证账户请求
        /// </summary>
        ClientFinal = 7,

        #endregion

        #region Server
        /// <summary>
        /// 发送公钥:(座机端)回复密钥(UDP)
        /// Type(2)+Length(2)+key(X)(服务器公钥)
        /// </summary>
        ServerInitial = 8,

        /// <summary>
        /// 发送公钥:(座机端)回复密钥请求(TCP)
        /// Type(2)+Length(2)+key(X)(服务器公钥)
        /// </summary>
        ServerAck = 9,

        /// <summary>
        /// 发送连接方式确认:座机端回复连接请求结果(TCP)
        /// Type(2)+Length(2)
        /// </summary>
        ServerConfirm = 10,

        /// <summary>
        /// 允许修改连接方式
        /// </summary>
        ServerStep = 11,

        /// <summary>
        /// UDP连接成功
        /// </summary>
        ServerSecondPhase = 12,

        /// <summary>
        /// 发送验证钥匙结果:座机端发送验证钥匙结果(TCP)
        /// Type(2)+Length(2)
        /// </summary>
        ServerReady = 13,

        /// <summary>
        /// 发送修改连接方式的结果(TCP)
        /// Type(2)+Length(2)
        /// </summary>
        ServerRetry = 14,

        /// <summary>
        /// 发送是否获取连接信息
        /// </summary>
        ServerFinal = 15,


        #endregion
        /// <summary>
        /// 维持TCP
        /// </summary>
        SyncStart = 16,
        SyncData = 17,
        /// <summary>
        /// 同步请求
        /// </summary>
        SyncAck = 18,
        /// <summary>
        /// 批复可以同步
        /// </summary>
        SyncHub = 19,
        /// <summary>
        /// 开始/继续同步回包
        /// </summary>
        SyncPause = 20,
        /// <summary>
        /// 开始/继续同步
        /// </summary>
        SyncIdle = 21,
        SyncUpload = 22,
        SyncUploadChunk = 23,
        /// <summary>
        /// 发送客户端同步信息
        /// </summary>
        SyncDeleteRequest = 24,
        /// <summary>
        /// 发送客户端删除信息
        /// </summary>
        SyncDownload = 25,
        SyncComplete = 26,
        /// <summary>
        /// 发送数据完成
        /// </summary>
        SyncVerify = 27,
        SyncMetadata = 28,
        SyncPreview = 29,
        /// <summary>
        /// 批复客户端同步完成
        /// </summary>
        SyncCommit = 30,
        /// <summary>
        /// 获取连接信息
        /// </summary>
        Cancel = 31,
        /// <summary>
        /// 发送错误信息
        /// </summary>
        Authenticate = 32,
        /// <summary>
        /// 获取当前状态
        /// </summary>
        Abort = 33,
        /// <summary>
        /// 同步任务中断
        /// </summary>
        Finish = 34,

        Notify = 49,
        Query = 50,
        Reply = 51,
        ErrorReport = 52,

        ServerShutdown = 81,
        /// <summary>
        /// 重置
        /// </summary>
        Reset = 255,
        /// <summary>
        /// 发送心跳
        /// </summary>
        Alive = 254,
    }

    public enum MachineStatesType
    {
        Idle = 0,
        Match = 1,
        Authenticate = 2,
        Sync = 3
    }

    /// <summary>
    /// One kind of synced content, also known as WatcherType (SyncMetaData, whose names name the
    /// metadata files) and SyncTaskItem (SyncViewModel). The values are the index of SyncDevice's
    /// sync times.
    /// </summary>
    public enum ItemType
    {
        Contact = 0,
        Calendar = 1,
        MyFavorite = 2,
        Music = 3,
        Picture = 4,
        Video = 5,
        Document = 6,
        None = 7
    }

    public enum FileOPMode
    {
        Upload = 0,
        DownLoad = 1,
        Delete = 2,
    }
}
