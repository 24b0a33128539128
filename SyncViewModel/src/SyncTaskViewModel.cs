/*
 * Aliases SyncNetWork.ItemType as SyncTaskItem across the project, and defines the stages of a
 * sync task and of its data collection.
 */
global using SyncTaskItem = SyncNetWork.ItemType;
using SyncModel;
using System.Globalization;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Xml.Serialization;
using SyncNetWork;
using SyncMetaData;

namespace SyncViewModel
{
    public enum SyncTaskState { None, CollectDestinationData, MakeSyncTable, SyncEachItem, SyncComplete }
    public enum SyncTaskCollectDataState { Idle, Collect, Complete };
}
