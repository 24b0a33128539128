/*
 * Connects one sync device to the client side of a sync protocol whose messages are numbered M1 to
 * M34. The base workflow calls the sendM methods, which tag each message with DeviceGUID and hand
 * it to WorkSpaceViewModel.clientNetWork, turning Knowledge and MergeDataEntry objects into byte
 * arrays first. Incoming messages come back as events on that same network object.
 * makeRecieveEventHandler subscribes a set of handlers chosen by role; each handler drops messages
 * for other devices, rebuilds the payload object and passes it to an inherited step.
 * removeRecieveEventHandler must get the same isSource flag so that it detaches exactly what was
 * attached.
 */
using SyncLauncherLibrary;
using SyncMetaData.Metadata;
using SyncModel;
using SyncNetWork;
using System;

using M3M6M13EventArgs = SyncNetWork.ItemCountEventArgs;
using M5M7M14EventArgs = SyncNetWork.MergeDataEventArgs;
namespace SyncViewModel.Client {
	/// <summary>
	/// The protocol state (curSyncTaskState, CurSyncTaskCollectDataState) and the Recieve and Send
	/// steps called here are inherited; this class only maps them to network messages.
	/// </summary>
	public class SyncTaskDeviceClient : SyncTaskDevice {
		/// <summary>
		/// Only recieveM7 increments this counter. On an instance subscribed as source, recieveM7
		/// is never attached, so after sendM6 the sendM7 and sendM12 log lines keep showing 0.
		/// </summary>
		private int updateEntryIndex;

		/// <summary>
		/// No handlers are attached here, so makeRecieveEventHandler must run before any message
		/// for this device can be handled.
		/// </summary>
		public SyncTaskDeviceClient(SyncDevice sd) : base(sd) {

		}

		/// <summary>
		/// This and the following policies are only stored by this class; nothing in this file
		/// reads them.
		/// </summary>
		public SyncPolicy ContactPolicy {
			get;
			set;
		}

		public SyncPolicy CalendarPolicy {
			get;
			set;
		}

		public SyncPolicy MyFavoritePolicy {
			get;
			set;
		}

		public SyncPolicy MusicPolicy {
			get;
			set;
		}

		public SyncPolicy PhotoPolicy {
			get;
			set;
		}

		public SyncPolicy VideoPolicy {
			get;
			set;
		}

		public SyncPolicy SyncFolderPolicy {
			get;
			set;
		}

		/// <summary>
		/// The source role listens for the destination's replies: M2 knowledge, M3 count, M5
		/// entries, M15 delete result, and M21, M32 and M34. The destination role listens for the
		/// source's M1 knowledge, the update table (M6, M7, M12), the delete table (M13, M14, M20)
		/// and the per-item M8, M9 and M10. Both roles listen for M4 and M19. Calling this twice
		/// with the same flag subscribes twice, so each message would be handled twice.
		/// </summary>
		public override void makeRecieveEventHandler(bool isSource) {
			Console.WriteLine("makeRecieveEventHandler " + isSource);
			// M19 is attached for either role, so whichever side receives it runs the completion
			// step.
			WorkSpaceViewModel.clientNetWork.RecieveM19Event += new EventHandler<BasicEventArgs>(recieveM19);
			if(isSource) {
				WorkSpaceViewModel.clientNetWork.RecieveM2Event += new EventHandler<M1M2EventArgs>(recieveM2);
				WorkSpaceViewModel.clientNetWork.RecieveM3Event += new EventHandler<M3M6M13EventArgs>(recieveM3);
				WorkSpaceViewModel.clientNetWork.RecieveM5Event += new EventHandler<M5M7M14EventArgs>(recieveM5);
				WorkSpaceViewModel.clientNetWork.RecieveM4Event += new EventHandler<BasicEventArgs>(recieveM4);
				WorkSpaceViewModel.clientNetWork.RecieveM15Event += new EventHandler<M15EventArgs>(recieveM15);
				WorkSpaceViewModel.clientNetWork.RecieveM21Event += new EventHandler<BasicEventArgs>(recieveM21);
				WorkSpaceViewModel.clientNetWork.RecieveM32Event += new EventHandler<BasicEventArgs>(recieveM32);
				WorkSpaceViewModel.clientNetWork.RecieveM34Event += new EventHandler<BasicEventArgs>(recieveM34);
			} else {
				WorkSpaceViewModel.clientNetWork.RecieveM1Event += new EventHandler<M1M2EventArgs>(recieveM1);
				WorkSpaceViewModel.clientNetWork.RecieveM4Event += new EventHandler<BasicEventArgs>(recieveM4);
				WorkSpaceViewModel.clientNetWork.RecieveM6Event += new EventHandler<M3M6M13EventArgs>(recieveM6);
				WorkSpaceViewModel.clientNetWork.RecieveM7Event += new EventHandler<M5M7M14EventArgs>(recieveM7);
				WorkSpaceViewModel.clientNetWork.RecieveM12Event += new EventHandler<BasicEventArgs>(recieveM12);
				WorkSpaceViewModel.clientNetWork.RecieveM8Event += new EventHandler<BasicEventArgs>(recieveM8);
				WorkSpaceViewModel.clientNetWork.RecieveM9Event += new EventHandler<BasicEventArgs>(recieveM9);
				WorkSpaceViewModel.clientNetWork.RecieveM10Event += new EventHandler<BasicEventArgs>(recieveM10);
				WorkSpaceViewModel.clientNetWork.RecieveM13Event += new EventHandler<M3M6M13EventArgs>(recieveM13);
				WorkSpaceViewModel.clientNetWork.RecieveM14Event += new EventHandler<M5M7M14EventArgs>(recieveM14);
				WorkSpaceViewModel.clientNetWork.RecieveM20Event += new EventHandler<BasicEventArgs>(recieveM20);
			}
		}

		/// <summary>
		/// Removal works because a new delegate over the same instance method compares equal to the
		/// one that was added. If the flag differs from the one used to subscribe, the other role's
		/// handlers stay attached.
		/// </summary>
		public override void removeRecieveEventHandler(bool isSource) {
			Console.WriteLine("removeRecieveEventHandler " + isSource);
			WorkSpaceViewModel.clientNetWork.RecieveM19Event -= new EventHandler<BasicEventArgs>(recieveM19);
			if(isSource) {
				WorkSpaceViewModel.clientNetWork.RecieveM2Event -= new EventHandler<M1M2EventArgs>(recieveM2);
				WorkSpaceViewModel.clientNetWork.RecieveM3Event -= new EventHandler<M3M6M13EventArgs>(recieveM3);
				WorkSpaceViewModel.clientNetWork.RecieveM5Event -= new EventHandler<M5M7M14EventArgs>(recieveM5);
				WorkSpaceViewModel.clientNetWork.RecieveM4Event -= new EventHandler<BasicEventArgs>(recieveM4);
				WorkSpaceViewModel.clientNetWork.RecieveM15Event -= new EventHandler<M15EventArgs>(recieveM15);
				WorkSpaceViewModel.clientNetWork.RecieveM21Event -= new EventHandler<BasicEventArgs>(recieveM21);
				WorkSpaceViewModel.clientNetWork.RecieveM32Event -= new EventHandler<BasicEventArgs>(recieveM32);
				WorkSpaceViewModel.clientNetWork.RecieveM34Event -= new EventHandler<BasicEventArgs>(recieveM34);
			} else {
				WorkSpaceViewModel.clientNetWork.RecieveM1Event -= new EventHandler<M1M2EventArgs>(recieveM1);
				WorkSpaceViewModel.clientNetWork.RecieveM4Event -= new EventHandler<BasicEventArgs>(recieveM4);
				WorkSpaceViewModel.clientNetWork.RecieveM6Event -= new EventHandler<M3M6M13EventArgs>(recieveM6);
				WorkSpaceViewModel.clientNetWork.RecieveM7Event -= new EventHandler<M5M7M14EventArgs>(recieveM7);
				WorkSpaceViewModel.clientNetWork.RecieveM12Event -= new EventHandler<BasicEventArgs>(recieveM12);
				WorkSpaceViewModel.clientNetWork.RecieveM8Event -= new EventHandler<BasicEventArgs>(recieveM8);
				WorkSpaceViewModel.clientNetWork.RecieveM9Event -= new EventHandler<BasicEventArgs>(recieveM9);
				WorkSpaceViewModel.clientNetWork.RecieveM10Event -= new EventHandler<BasicEventArgs>(recieveM10);
				WorkSpaceViewModel.clientNetWork.RecieveM13Event -= new EventHandler<M3M6M13EventArgs>(recieveM13);
				WorkSpaceViewModel.clientNetWork.RecieveM14Event -= new EventHandler<M5M7M14EventArgs>(recieveM14);
				WorkSpaceViewModel.clientNetWork.RecieveM20Event -= new EventHandler<BasicEventArgs>(recieveM20);
			}
		}

		// 向服务器发送M1
		public override void sendM1(SyncTaskItem item, Knowledge k) {
			Console.WriteLine("sendM1 " + DeviceGUID + " Type " + item + " Knowledge " + k);
			// Knowledge goes on the wire as bytes, and recieveM1 and recieveM2 rebuild it with new
			// Knowledge(byte[]).
			WorkSpaceViewModel.clientNetWork.SendM1Message(DeviceGUID, item, k.ToByteArray());
		}

		// 向服务器发送M2
		public override void sendM2(SyncTaskItem item, Knowledge k) {
			Console.WriteLine("sendM2 " + DeviceGUID + " Type " + item + " Knowledge " + k);
			WorkSpaceViewModel.clientNetWork.SendM2Message(DeviceGUID, item, k.ToByteArray());
		}

		// 向服务器发送M3
		public override void sendM3(SyncTaskItem item, uint count) {
			Console.WriteLine("sendM3 " + DeviceGUID + " Type " + item + " Count " + count);
			WorkSpaceViewModel.clientNetWork.SendM3Message(DeviceGUID, item, count);
		}

		// 向服务器发送M4
		public override void sendM4() {
			Console.WriteLine("sendM4 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM4Message(DeviceGUID);
		}

		// 向服务器发送M5
		public override void sendM5(MergeDataEntry mde) {
			// The entry is serialized here, and recieveM5, recieveM7 and recieveM14 turn such
			// bytes back into a MergeDataEntry.
			WorkSpaceViewModel.clientNetWork.SendM5Message(DeviceGUID, mde.ToByteArray());
		}

		// 向服务器发送M13
		public override void sendM13(SyncTaskItem item, uint count) {
			Console.WriteLine("sendM13 " + DeviceGUID + " Item " + item + " Count " + count);
			WorkSpaceViewModel.clientNetWork.SendM13Message(DeviceGUID, item, count);
		}

		// 向服务器发送M14
		public override void sendM14(MergeDataEntry mde) {
			Console.WriteLine("sendM7 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM14Message(DeviceGUID, mde.ToByteArray());
		}

		// 向服务器发送M15
		public override void sendM15(bool b) {
			Console.WriteLine("sendM15 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM15Message(DeviceGUID, b);
		}

		// 向服务器发送M20
		public override void sendM20() {
			Console.WriteLine("sendM20" + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM20(DeviceGUID);
		}

		// 向服务器发送M6
		public override void sendM6(SyncTaskItem item, uint count) {
			Console.WriteLine("sendM6 " + DeviceGUID + " Type " + item + " Count " + count);
			// updateEntryIndex only feeds the log lines for M7 and M12; it is reset here when a new
			// update table is announced.
			updateEntryIndex = 0;
			WorkSpaceViewModel.clientNetWork.SendM6Message(DeviceGUID, item, count);
		}

		// 向服务器发送M7
		public override void sendM7(MergeDataEntry mde) {
			Console.WriteLine("sendM7 " + DeviceGUID + " Index : " + updateEntryIndex + " FileName " + mde.itemPath + " FileFlag " + mde.FileChangedFlage);
			WorkSpaceViewModel.clientNetWork.SendM7Message(DeviceGUID, mde.ToByteArray());
		}

		// 向服务器发送M11
		public override void sendM11() {
			Console.WriteLine("sendM11 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM11Message(DeviceGUID);
		}

		// 向服务器发送M12
		public override void sendM12() {
			Console.WriteLine("sendM12 " + DeviceGUID + " Index : " + updateEntryIndex);
			WorkSpaceViewModel.clientNetWork.SendM12Message(DeviceGUID);
		}

		// 向服务器发送M19
		public override void sendM19() {
			Console.WriteLine("sendM19 " + DeviceGUID + " Finish Time " + DateTime.Now);
			// M19 goes through SendSyncFinishMessage, not through a method named after the message
			// number.
			WorkSpaceViewModel.clientNetWork.SendSyncFinishMessage(DeviceGUID);
		}

		// 向服务器发送M31
		public override void sendM31() {
			Console.WriteLine("sendM31 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM31Message(DeviceGUID);
		}

		// 向服务器发送M33
		public override void sendM33() {
			Console.WriteLine("sendM33 " + DeviceGUID);
			WorkSpaceViewModel.clientNetWork.SendM33Message(DeviceGUID);
		}

		// 接受到服务器发送过来的knowledge
		private void recieveM1(object sender, M1M2EventArgs e) {
			// Every device client subscribes to the same clientNetWork events, so each handler
			// first compares the message guid with DeviceGUID and ignores messages meant for other
			// devices.
			if(DeviceGUID == e.guid) {
				Knowledge k = new Knowledge(e.Knowledge);
				Console.WriteLine("recieveM1 " + e.guid + " Type " + e.Type + " knowledge " + k);
				RecieveSourceKnowledge(e.Type, k);
			}
		}

		// 接受到服务器发送过来的knowledge
		private void recieveM2(object sender, M1M2EventArgs e) {
			if(DeviceGUID == e.guid) {
				Knowledge k = new Knowledge(e.Knowledge);
				Console.WriteLine("recieveM2 " + e.guid + " Type " + e.Type + " knowledge " + k);
				RecieveDestinationKnowledge(e.Type, k);
			}
		}

		// 从服务器接受到M3
		private void recieveM3(object sender, M3M6M13EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieve3 " + e.guid + " Count " + e.Count);
				RecieveDestinationMergeTableCount(e.Type, e.Count);
			}
		}

		// 从服务器端接受到M4
		private void recieveM4(object sender, BasicEventArgs e) {
			if(DeviceGUID != e.guid) {
				return;
			}
			Console.WriteLine("recieveM4 " + e.guid + " curSyncTaskState " + curSyncTaskState + " CurSyncTaskCollectDataState " + CurSyncTaskCollectDataState);
			// The three checks are separate ifs, and each reads curSyncTaskState afresh. If a step
			// called by an earlier branch moves the state on, a later branch can also run for the
			// same M4. In CollectDestinationData with Collect, M4 sends the next destination merge
			// entry; in MakeSyncTable it sends the next delete entry; in SyncEachItem it calls
			// DestUpdateTableStateOK.
			if(curSyncTaskState == SyncTaskState.CollectDestinationData && CurSyncTaskCollectDataState == SyncTaskCollectDataState.Collect) {
				SendDestinationMergeDataEntry();
			}
			if(curSyncTaskState == SyncTaskState.MakeSyncTable) {
				SendDestDeleteEntry();
			}
			if(curSyncTaskState == SyncTaskState.SyncEachItem) {
				DestUpdateTableStateOK();
			}
		}

		// 从服务器端接受到M5
		private void recieveM5(object sender, M5M7M14EventArgs e) {
			if(DeviceGUID == e.guid) {
				// The bytes are rebuilt into a MergeDataEntry before the inherited step sees them,
				// mirroring the ToByteArray call in the send methods.
				RecieveDestinationMergeDataEntry(new MergeDataEntry(e.btMergeDataEntry));
			}
		}

		private void recieveM15(object sender, M15EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM5 " + e.guid);
				// IsOK carries the boolean the sender passed to sendM15.
				RecieveDestDeleteOK(e.IsOK);
			}
		}

		private void recieveM13(object sender, M3M6M13EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM13 " + e.guid + "  Count " + e.Count);
				// The count arrives before the M14 entries and the closing M20, which reach
				// RecieveSourceDeleteEntry and RecieveSourceDeleteTableComplete.
				RecieveSourceDeleteTableCount(e.Type, e.Count);
			}
		}

		private void recieveM14(object sender, M5M7M14EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM14 " + e.guid);
				RecieveSourceDeleteEntry(new MergeDataEntry(e.btMergeDataEntry));
			}
		}

		private void recieveM20(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM20 " + e.guid);
				RecieveSourceDeleteTableComplete();
			}
		}

		// 从服务器端接受到M6
		private void recieveM6(object sender, M3M6M13EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM6 " + e.guid + "  Count " + e.Count);
				// The counter is reset here as well as in sendM6, so the log indexes start at 0
				// for each new update table this side receives.
				updateEntryIndex = 0;
				RecieveSourceUpdateTableCount(e.Type, e.Count);
			}
		}

		// 从服务器端接受到M7
		private void recieveM7(object sender, M5M7M14EventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM7 " + e.guid + " Index : " + updateEntryIndex);
				// The index is logged before it is incremented, so it is the entry's position. For
				// example, after M6 three M7 messages log 0, 1 and 2.
				updateEntryIndex++;
				RecieveSourceUpdateTableItem(new MergeDataEntry(e.btMergeDataEntry));
			}
		}

		private void recieveM12(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				// The logged index is the number of M7 entries received since M6; it is 3 after
				// three entries.
				Console.WriteLine("recieveM12" + e.guid + " Index : " + updateEntryIndex);
				RecieveSourceUpdateTableItemComplete();
			}
		}

		/// <summary>
		/// M32 and M34, like M21, are handled only in the source role.
		/// </summary>
		private void recieveM32(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM32" + e.guid);
				ReceiveRemoteDeleteFileCompleted();
			}
		}

		private void recieveM34(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM34" + e.guid);
				ReceiveUploadFilePrepared();
			}
		}

		/// <summary>
		/// M8, M9 and M10 each only trigger an inherited step and carry no payload beyond the guid.
		/// </summary>
		private void recieveM8(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM8" + e.guid);
				RecieveUpdateItemFTPDownload();
			}
		}

		private void recieveM9(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM9" + e.guid);
				RecieveUpdateItemFTPUpload();
			}
		}

		private void recieveM10(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM10" + e.guid);
				RecieveUpdateItemDelete();
			}
		}

		private void recieveM19(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM19" + e.guid + " Finish Time " + DateTime.Now);
				RecieveSyncComplete();
			}
		}

		private void recieveM21(object sender, BasicEventArgs e) {
			if(DeviceGUID == e.guid) {
				Console.WriteLine("recieveM21" + e.guid);
				RecieveServerUpdateTableItemComplete();
			}
		}
	}
}
