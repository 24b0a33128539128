/*
 * Connects the base sync task's protocol steps to the shared server network object,
 * WorkSpaceViewModel.serverNetWork. Each sendMx method forwards to the matching network call,
 * tagged with this device's DeviceGUID; knowledge and merge entries are serialized to byte arrays.
 * makeRecieveEventHandler subscribes one set of receive handlers when isSource is true and another
 * when it is false, with M19 in both. Because every instance subscribes to the same shared events,
 * each handler first drops messages whose guid is not this device's, then rebuilds any payload and
 * calls the matching base-class method. updateEntryIndex counts update entries and appears only in
 * log output.
 */
using System;
using System.Linq;
using SyncLauncherLibrary;
using SyncMetaData.Metadata;
using SyncNetWork;

using M3M6M13EventArgs = SyncNetWork.ItemCountEventArgs;
using M5M7M14EventArgs = SyncNetWork.MergeDataEventArgs;
namespace SyncViewModel.Server
{
    public class SyncTaskDeviceServer : SyncTaskDevice
    {
        /// <summary>
        /// Set to 0 when M6 is sent or received and incremented once per M7 in either direction, so
        /// between an M6 and its M8 or M12 it counts the entries handled so far.
        /// </summary>
        private int updateEntryIndex = 0;

        public SyncTaskDeviceServer(SyncModel.SyncDevice sd): base(sd)
        {
        }

        /// <summary>
        /// The source role listens for M2, M3, M4, M5, M11 and M15, and the other role listens for
        /// M1, M4, M6, M7, M12, M13, M14, M20, M31 and M33. Calling this twice without
        /// removeRecieveEventHandler attaches every handler twice, and each message is then
        /// processed twice.
        /// </summary>
        public override void makeRecieveEventHandler(bool isSource)
        {
            Console.WriteLine("makeRecieveEventHandler " + isSource);
            WorkSpaceViewModel.serverNetWork.RecieveM19Event += new EventHandler<BasicEventArgs>(recieveM19);
            if (isSource)
            {
                WorkSpaceViewModel.serverNetWork.RecieveM2Event += new EventHandler<M1M2EventArgs>(recieveM2);
                WorkSpaceViewModel.serverNetWork.RecieveM3Event += new EventHandler<M3M6M13EventArgs>(recieveM3);
                WorkSpaceViewModel.serverNetWork.RecieveM5Event += new EventHandler<M5M7M14EventArgs>(recieveM5);
                WorkSpaceViewModel.serverNetWork.RecieveM11Event += new EventHandler<BasicEventArgs>(recieveM11);
                WorkSpaceViewModel.serverNetWork.RecieveM4Event += new EventHandler<BasicEventArgs>(recieveM4);
                WorkSpaceViewModel.serverNetWork.RecieveM15Event += new EventHandler<M15EventArgs>(recieveM15);
            }
            else
            {
                WorkSpaceViewModel.serverNetWork.RecieveM1Event += new EventHandler<M1M2EventArgs>(recieveM1);
                WorkSpaceViewModel.serverNetWork.RecieveM4Event += new EventHandler<BasicEventArgs>(recieveM4);
                WorkSpaceViewModel.serverNetWork.RecieveM6Event += new EventHandler<M3M6M13EventArgs>(recieveM6);
                WorkSpaceViewModel.serverNetWork.RecieveM7Event += new EventHandler<M5M7M14EventArgs>(recieveM7);
                WorkSpaceViewModel.serverNetWork.RecieveM12Event += new EventHandler<BasicEventArgs>(recieveM12);
                WorkSpaceViewModel.serverNetWork.RecieveM13Event += new EventHandler<M3M6M13EventArgs>(recieveM13);
                WorkSpaceViewModel.serverNetWork.RecieveM14Event += new EventHandler<M5M7M14EventArgs>(recieveM14);
                WorkSpaceViewModel.serverNetWork.RecieveM20Event += new EventHandler<BasicEventArgs>(recieveM20);
                WorkSpaceViewModel.serverNetWork.RecieveM31Event += new EventHandler<BasicEventArgs>(recieveM31);
                WorkSpaceViewModel.serverNetWork.RecieveM33Event += new EventHandler<BasicEventArgs>(recieveM33);
            }
        }

        /// <summary>
        /// A new delegate for the same instance method compares equal to the one added earlier, so
        /// these lines detach the original subscriptions. Pass the same isSource value that was
        /// used to subscribe; otherwise the other role's handlers stay attached and keep receiving
        /// this device's messages.
        /// </summary>
        public override void removeRecieveEventHandler(bool isSource)
        {
            Console.WriteLine("removeRecieveEventHandler " + isSource);
            WorkSpaceViewModel.serverNetWork.RecieveM19Event -= new EventHandler<BasicEventArgs>(recieveM19);
            if (isSource)
            {
                WorkSpaceViewModel.serverNetWork.RecieveM2Event -= new EventHandler<M1M2EventArgs>(recieveM2);
                WorkSpaceViewModel.serverNetWork.RecieveM3Event -= new EventHandler<M3M6M13EventArgs>(recieveM3);
                WorkSpaceViewModel.serverNetWork.RecieveM5Event -= new EventHandler<M5M7M14EventArgs>(recieveM5);
                WorkSpaceViewModel.serverNetWork.RecieveM11Event -= new EventHandler<BasicEventArgs>(recieveM11);
                WorkSpaceViewModel.serverNetWork.RecieveM4Event -= new EventHandler<BasicEventArgs>(recieveM4);
                WorkSpaceViewModel.serverNetWork.RecieveM15Event -= new EventHandler<M15EventArgs>(recieveM15);
            }
            else
            {
                WorkSpaceViewModel.serverNetWork.RecieveM1Event -= new EventHandler<M1M2EventArgs>(recieveM1);
                WorkSpaceViewModel.serverNetWork.RecieveM4Event -= new EventHandler<BasicEventArgs>(recieveM4);
                WorkSpaceViewModel.serverNetWork.RecieveM6Event -= new EventHandler<M3M6M13EventArgs>(recieveM6);
                WorkSpaceViewModel.serverNetWork.RecieveM7Event -= new EventHandler<M5M7M14EventArgs>(recieveM7);
                WorkSpaceViewModel.serverNetWork.RecieveM12Event -= new EventHandler<BasicEventArgs>(recieveM12);
                WorkSpaceViewModel.serverNetWork.RecieveM13Event -= new EventHandler<M3M6M13EventArgs>(recieveM13);
                WorkSpaceViewModel.serverNetWork.RecieveM14Event -= new EventHandler<M5M7M14EventArgs>(recieveM14);
                WorkSpaceViewModel.serverNetWork.RecieveM20Event -= new EventHandler<BasicEventArgs>(recieveM20);
                WorkSpaceViewModel.serverNetWork.RecieveM31Event -= new EventHandler<BasicEventArgs>(recieveM31);
                WorkSpaceViewModel.serverNetWork.RecieveM33Event -= new EventHandler<BasicEventArgs>(recieveM33);
            }
        }

        public override void sendM1(SyncTaskItem item, Knowledge k)
        {
            Console.WriteLine("sendM1 " + DeviceGUID + " Type " + item + " Knowlege :" + k);
            // The knowledge goes out as bytes; recieveM1 and recieveM2 rebuild it with new
            // Knowledge(byte[]).
            WorkSpaceViewModel.serverNetWork.SendM1Message(this.DeviceGUID, item, k.ToByteArray());
        }

        public override void sendM2(SyncTaskItem item, Knowledge k)
        {
            Console.WriteLine("sendM2 " + DeviceGUID + " Type " + item + " Knowlege :" + k);
            WorkSpaceViewModel.serverNetWork.SendM2Message(this.DeviceGUID, item, k.ToByteArray());
        }

        public override void sendM3(SyncTaskItem item, uint count)
        {
            Console.WriteLine("sendM3 " + DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM3Message(this.DeviceGUID, item, count);
        }

        public override void sendM4()
        {
            Console.WriteLine("sendM4 " + DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM4Message(this.DeviceGUID);
        }

        public override void sendM5(MergeDataEntry mde)
        {
            // The merge entry is serialized here, and recieveM5 turns the bytes back into a
            // MergeDataEntry. No log line is written for M5.
            WorkSpaceViewModel.serverNetWork.SendM5Message(this.DeviceGUID, mde.ToByteArray());
        }

        public override void sendM13(SyncTaskItem item, uint count)
        {
            Console.WriteLine("sendM13 " + DeviceGUID + " Item " + item + " Count " + count);
            WorkSpaceViewModel.serverNetWork.SendM13Message(this.DeviceGUID, item, count);
        }

        public override void sendM14(MergeDataEntry mde)
        {
            Console.WriteLine("sendM7 " + DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM14Message(DeviceGUID, mde.ToByteArray());
        }

        public override void sendM15(bool b)
        {
            Console.WriteLine("sendM15 " + DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM15Message(DeviceGUID, b);
        }
        public override void sendM6(SyncTaskItem item, uint count)
        {
            Console.WriteLine("sendM6 " + DeviceGUID + " Item " + item + " Count " + count);
            // The counter is reset before the count goes out, so the M7 entries that follow log
            // indexes from 0.
            this.updateEntryIndex = 0;
            WorkSpaceViewModel.serverNetWork.SendM6Message(DeviceGUID, item, count);
        }

        public override void sendM7(MergeDataEntry mde)
        {
            Console.WriteLine("sendM7 " + DeviceGUID + " Index : " + updateEntryIndex + " FileName " + mde.itemPath + " FileFlag " + mde.FileChangedFlage);
            // The index is logged before it is incremented, so the logged values are zero-based.
            // After sendM6 with a count of 3, three sendM7 calls log 0, 1 and 2, and sendM8 then
            // logs 3.
            updateEntryIndex++;
            WorkSpaceViewModel.serverNetWork.SendM7Message(DeviceGUID, mde.ToByteArray());
        }

        public override void sendM8()
        {
            Console.WriteLine("sendM8 " + DeviceGUID + " Index : " + updateEntryIndex);
            WorkSpaceViewModel.serverNetWork.SendM8Message(DeviceGUID);
        }

        public override void sendM9()
        {
            Console.WriteLine("sendM9 " + DeviceGUID + " Index : " + updateEntryIndex);
            WorkSpaceViewModel.serverNetWork.SendM9Message(DeviceGUID);
        }

        public override void sendM10()
        {
            Console.WriteLine("sendM10 " + DeviceGUID + " Index : " + updateEntryIndex);
            WorkSpaceViewModel.serverNetWork.SendM10Message(DeviceGUID);
        }

        public override void sendM12()
        {
            Console.WriteLine("sendM12 " + DeviceGUID + " Index : " + updateEntryIndex);
            WorkSpaceViewModel.serverNetWork.SendM12Message(DeviceGUID);
        }

        public override void sendM19()
        {
            Console.WriteLine("sendM19 " + DeviceGUID + " Finish Time " + System.DateTime.Now);
            // M19 is sent through SendSyncFinishMessage rather than a numbered SendM19 method.
            WorkSpaceViewModel.serverNetWork.SendSyncFinishMessage(this.DeviceGUID);
        }

        public override void sendM20()
        {
            Console.WriteLine("sendM20" + DeviceGUID);
            WorkSpaceViewModel.serverNetWork.SendM20(DeviceGUID);
        }

        private void recieveM1(object sender, M1M2EventArgs e)
        {
            // The same guid check opens every handler below, so a message addressed to another
            // device is ignored even though this handler was invoked for it.
            if (DeviceGUID == e.guid)
            {
                Knowledge k = new Knowledge(e.Knowledge);
                Console.WriteLine("recieveM1 " + e.guid + " Type " + e.Type + " knowledge " + k);
                this.RecieveSourceKnowledge(e.Type, k);
            }
        }

        private void recieveM2(object sender, M1M2EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                // The byte payload is turned back into a Knowledge object before the base class
                // sees it.
                Knowledge k = new Knowledge(e.Knowledge);
                Console.WriteLine("recieveM2 " + e.guid + " Type " + e.Type + " knowledge " + k);
                this.RecieveDestinationKnowledge(e.Type, k);
            }
        }

        private void recieveM3(object sender, M3M6M13EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM3 " + e.guid + " Type " + e.Type + "  Count " + e.Count);
                // The base class receives the item type together with the number of merge entries
                // the destination will send.
                this.RecieveDestinationMergeTableCount(e.Type, e.Count);

            }
        }

        /// <summary>
        /// M4 is handled in both roles, and what it means depends on curSyncTaskState. While
        /// collecting destination data in the Collect sub-state, it triggers
        /// SendDestinationMergeDataEntry. In MakeSyncTable it triggers SendDestDeleteEntry, and in
        /// SyncEachItem it triggers DestUpdateTableStateOK. Any other state ignores it. The checks
        /// are separate if statements run in order, so a base call that moves the state on to a
        /// later checked state makes that later branch run for the same message.
        /// </summary>
        private void recieveM4(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM4 " + e.guid + " curSyncTaskState " + curSyncTaskState + " CurSyncTaskCollectDataState " + this.CurSyncTaskCollectDataState);
                if (curSyncTaskState == SyncTaskState.CollectDestinationData)
                {
                    if (this.CurSyncTaskCollectDataState == SyncTaskCollectDataState.Collect)
                        this.SendDestinationMergeDataEntry();                    
                }

                if (curSyncTaskState == SyncTaskState.MakeSyncTable)
                {
                    this.SendDestDeleteEntry();
                }

                if (curSyncTaskState == SyncTaskState.SyncEachItem)
                {
                    this.DestUpdateTableStateOK();                    
                }
            }
        }

        private void recieveM5(object sender, M5M7M14EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                // Each M5 carries a single serialized merge entry and is passed on immediately.
                this.RecieveDestinationMergeDataEntry(new MergeDataEntry(e.btMergeDataEntry));
            }
        }

        private void recieveM15(object sender, M15EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM5 " + e.guid);
                // The boolean carried by M15 reports the remote side's delete result to the base
                // class.
                this.RecieveDestDeleteOK(e.IsOK);
            }
        }

        private void recieveM13(object sender, M3M6M13EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM13 " + e.guid + "  Count " + e.Count);
                // This announces how many source delete entries will follow as M14 messages; M20
                // marks the end of them.
                this.RecieveSourceDeleteTableCount(e.Type, e.Count);

            }
        }

        private void recieveM14(object sender, M5M7M14EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM14 " + e.guid);
                // Each delete entry is rebuilt from bytes and passed to the base class one message
                // at a time.
                this.RecieveSourceDeleteEntry(new MergeDataEntry(e.btMergeDataEntry));
            }
        }

        private void recieveM20(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM20 " + e.guid);
                // Signals that all delete entries have been received.
                this.RecieveSourceDeleteTableComplete();
            }
        }

        private void recieveM6(object sender, M3M6M13EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM6 " + e.guid + "  Count " + e.Count);
                // The receiving side resets its counter when the update count arrives, matching
                // what sendM6 does on the sending side.
                this.updateEntryIndex = 0;
                this.RecieveSourceUpdateTableCount(e.Type, e.Count);

            }
        }

        private void recieveM7(object sender, M5M7M14EventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM7 " + e.guid + " Index : " + updateEntryIndex);
                // Incremented after logging, so the logged index of each received entry is
                // zero-based.
                updateEntryIndex++;
                this.RecieveSourceUpdateTableItem(new MergeDataEntry(e.btMergeDataEntry));
            }
        }

        private void recieveM11(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM11 " + e.guid);
                // M11 is subscribed only in the source role and reports that the other side has
                // finished executing an update item.
                this.DestUpdateItemExecuteComplete();
            }
        }

        private void recieveM12(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM12 " + e.guid + " Index : " + updateEntryIndex);
                // The logged index at this point equals the number of M7 entries received since
                // the last M6.
                this.RecieveSourceUpdateTableItemComplete();
            }
        }

        private void recieveM31(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM31" + e.guid);
                // M31 and M33 are subscribed only in the non-source role and hand remote delete
                // and upload requests to the base class.
                this.ReceiveRemoteDeleteFileRequest();
            }
        }

        private void recieveM33(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM33" + e.guid);
                this.ReceiveRemoteUploadFileRequest();
            }
        }

        private void recieveM19(object sender, BasicEventArgs e)
        {
            if (DeviceGUID == e.guid)
            {
                Console.WriteLine("recieveM19 " + e.guid + " Finish Time " + System.DateTime.Now);
                // Handled in both roles; the console line records the local time at which
                // completion was received.
                this.RecieveSyncComplete();
            }
        }        
    }
}
