using SyncModel;
using System.Globalization;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using Microsoft.Synchronization;
using System.Xml.Serialization;
using SyncNetWork;
using SyncMetaData;

namespace SyncViewModel
{
    public enum SyncTaskState { None, CollectDestinationData, MakeSyncTable, SyncEachItem, SyncComplete }
    public enum SyncTaskItem { Contact, Calendar, MyFavorites, Music, Picture, Video, Document, None };
    public enum SyncTaskCollectDataState { Idle, Collect, Complete };
}
