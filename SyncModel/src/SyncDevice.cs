using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using MultiLanguage;

namespace SyncModel
{
	/// <summary>
	/// represent a sync device  
	/// </summary>
	public class SyncDevice : INotifyPropertyChanged
	{
		#region data private fields
		/// <summary>
		/// Each sync time stays at DateTime.MinValue until it is assigned.
		/// </summary>
		private DateTime _contactSyncTime;
		private DateTime _calendarSyncTime;
		private DateTime _myFavoriteSyncTime;
		private DateTime _musicSyncTime;
		private DateTime _photoSyncTime;
		private DateTime _videoSyncTime;
		private DateTime _syncFolderSyncTime;
		private string _computerName;
		/// <summary>
		/// Assigning this field directly raises no PropertyChanged. Go through LastSyncTime so
		/// bound views refresh.
		/// </summary>
		public DateTime _lastSyncTime;
		private bool _isOnline;
		/// <summary>
		/// The text is translated once, when the device is constructed. A later change of language
		/// does not update an existing device.
		/// </summary>
		private readonly string lastSyncTimeText = DataProvider.GetTranslatedStr(DataProvider.QueryData.NeverSynced);



		#endregion
		#region init functions

		/// <summary>
		/// generate a new device and set a property to the device  
		/// </summary>
		/// <param name="guid">identify a device</param>
		/// <param name="platType">the plat Type</param>
		/// <returns>return the new device</returns>
		public static SyncDevice CreateDevice(Guid guid, PlatformType platType)
		{
			// DeviceGUID and PlatformTy can only be set here, so a device's equality and hash
			// inputs stay fixed once it is inside a dictionary or hash set.
			var device = new SyncDevice
							 {
								 DeviceGUID = guid,
								 PlatformTy = platType
							 };
			return device;
		}

		/// <summary>
		/// update the corresponding sync time 
		/// </summary>
		public void UpdateSyncTime(int syncTaskItem, DateTime dt)
		{
			// The index-to-content-type mapping must match GetSyncTimeBySyncTaskItem. An index
			// outside 0 to 6 is ignored without any error.
			switch (syncTaskItem)
			{
				case 0:
					this.ContactSyncTime = dt;
					break;
				case 1:
					this.CalendarSyncTime = dt;
					break;
				case 2:
					this.MyFavoriteSyncTime = dt;
					break;
				case 3:
					this.MusicSyncTime= dt;
					break;
				case 4:
					this.PhotoSyncTime = dt;
					break;
				case 5:
					this.VideoSyncTime = dt;
					break;
				case 6:
					this.SyncFolderSyncTime = dt;
					break;
			}
		}


		/// <summary>
		/// used by the WinForm program to display the sync time 
		/// </summary>
		public DateTime GetSyncTimeBySyncTaskItem(int syncTaskItem)
		{
			switch (syncTaskItem)
			{
				case 0:
					return this.ContactSyncTime;
				case 1:
					return this.CalendarSyncTime;
				case 2:
					return this.MyFavoriteSyncTime;
				case 3:
					return this.MusicSyncTime;
				case 4:
					return this.PhotoSyncTime;
				case 5:
					return this.VideoSyncTime;
				case 6:
					return this.SyncFolderSyncTime;
				// An unknown index returns DateTime.MinValue, the same value an item that was
				// never synced has.
				default:
					return default(DateTime);
			}
		}


		/// <summary>
		/// Protected so that outside code builds devices through CreateDevice, which sets the
		/// identity.
		/// </summary>
		protected SyncDevice() {}

		#region sync time
		public DateTime ContactSyncTime
		{
			get
			{
				return _contactSyncTime;
			}
			set
			{
				// Each setter raises PropertyChanged even when the new value equals the old one.
				_contactSyncTime = value;
				OnPropertyChanged("ContactSyncTime");
			}
		}

		public DateTime CalendarSyncTime
		{
			get
			{
				return _calendarSyncTime;
			}
			set
			{
				_calendarSyncTime = value;
				OnPropertyChanged("CalendarSyncTime");
			}
		}

		public DateTime MyFavoriteSyncTime
		{
			get
			{
				return _myFavoriteSyncTime;
			}
			set
			{
				_myFavoriteSyncTime = value;
				OnPropertyChanged("MyFavoriteSyncTime");
			}
		}

		public DateTime MusicSyncTime
		{
			get
			{
				return _musicSyncTime;
			}
			set
			{
				_musicSyncTime = value;
				OnPropertyChanged("MusicSyncTime");
			}
		}

		public DateTime PhotoSyncTime
		{
			get
			{
				return _photoSyncTime;
			}
			set
			{
				_photoSyncTime = value;
				OnPropertyChanged("PhotoSyncTime");
			}
		}

		public DateTime VideoSyncTime
		{
			get
			{
				return _videoSyncTime;
			}
			set
			{
				_videoSyncTime = value;
				OnPropertyChanged("VideoSyncTime");
			}
		}

		public DateTime SyncFolderSyncTime
		{
			get
			{
				return _syncFolderSyncTime;
			}
			set
			{
				_syncFolderSyncTime = value;
				OnPropertyChanged("SyncFolderSyncTime");
			}
		}
		#endregion

		/// <summary>
		/// the computer name,used to identify the computer which the device is attached 
		/// </summary>
		public string ComputerName
		{
			get
			{
				return _computerName;
			}
			set
			{
				_computerName = value;
				OnPropertyChanged("ComputerName");
			}
		}


		/// <summary>
		/// the guid to identify a device
		/// </summary>
		public Guid DeviceGUID { get; private set; }

		/// <summary>
		/// the device platform type
		/// </summary>
		public PlatformType PlatformTy { get; private set; }

		/// <summary>
		/// last sync time,update it after sync complete.
		/// used by the winform program to display the last sync time
		/// </summary>
		public DateTime LastSyncTime
		{
			get
			{

				return _lastSyncTime;
			}
			set
			{
				_lastSyncTime = value;
				OnPropertyChanged("LastSyncTime");
			}
		}
		/// <summary>
		/// the translated "never synced" text,used by the winform program
		/// </summary>
		public string LastSyncTimeText
		{
			get
			{
				return lastSyncTimeText;
			}
		}

		/// <summary>
		/// used to judge if the device is attached to the pc
		/// </summary>
		public string MachineName { get; set; }

		/// <summary>
		/// whether the device is attached to pc
		/// </summary>
		public bool IsOnline
		{
			get
			{
				return _isOnline;
			}
			set
			{
				_isOnline = value;
				OnPropertyChanged("IsOnline");
			}
		}
		#endregion
		#region Common functions
		/// <summary>
		/// judge if a device is equal with another device
		/// </summary>
		public override bool Equals(object obj)
		{

			//if obj is null or obj is not of type device,return false
			if (obj == null || obj.GetType() != this.GetType())
			{
				return false;
			}
			//define equal if and only if obj.DeviceGUID equals DeviceGUID and obj.PlatformTy equals PlatformTy
			return (DeviceGUID == (obj as SyncDevice).DeviceGUID) && (PlatformTy == (obj as SyncDevice).PlatformTy);
		}

		/// <summary>
		/// same as above
		/// </summary>
		public bool Equals(SyncDevice device)
		{

			//throw exception if device is null
			if (device == null)
			{
				// Unlike the object overload, which returns false for null, this overload throws.
				throw new ArgumentNullException("device");
			}
			//define equal if and only if device.DeviceGUID equals DeviceGUID and obj.PlatformTy equals PlatformTy
			return DeviceGUID == device.DeviceGUID && PlatformTy == device.PlatformTy;
		}


		/// <summary>
		/// return the DeviceGUID and PlatformTy
		/// </summary>
		public override string ToString()
		{
			return ("GUID : " + DeviceGUID+" PlatformType : "+PlatformTy);
		}


		/// <summary>
		/// override GetHashCode to keep the uniqueness of SyncDevice
		/// </summary>
		public override int GetHashCode()
		{
			// Hashes only the GUID, while Equals also compares PlatformTy. Devices that are equal
			// always share a GUID, so equal devices always hash alike. Any field added to the hash
			// must also be part of equality.
			return DeviceGUID.GetHashCode();
		}
		#endregion

		#region databinding related
		/// <summary>
		/// Checks that this object has a public property
		/// with the specified name. This 
		/// method does not exist in a Release build.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		public void VerifyPropertyName(string propertyName)
		{
			// Verify that the property name matches a real,  
			// public, instance property on this object.
			if (TypeDescriptor.GetProperties(this)[propertyName] == null)
			{
				string msg = "Invalid property name: " + propertyName;

				// ThrowOnInvalidPropertyName is false unless a subclass overrides it. Otherwise a
				// bad name is only detected and never reported.
				if (this.ThrowOnInvalidPropertyName)
				{
					throw new Exception(msg);
				}
			}

		}

		/// <summary>
		/// Returns whether an exception is thrown
		/// when an invalid property name is passed to the VerifyPropertyName method.
		/// The default value is false.
		/// </summary>
		protected virtual bool ThrowOnInvalidPropertyName { get; private set; }


		/// <summary>
		/// Raised when a property on this object has a new value.
		/// </summary>

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises this object's PropertyChanged event.
		/// </summary>
		/// <param name="propertyName">The property that has a new value.</param>

		protected virtual void OnPropertyChanged(string propertyName)
		{
			// This call is removed from non-DEBUG builds. Each name passed here must match its
			// property name exactly, or bound views will not refresh.
			this.VerifyPropertyName(propertyName);

			// The local copy keeps a handler that unsubscribes on another thread between the check
			// and the call from causing a null dereference.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				var e = new PropertyChangedEventArgs(propertyName);
				handler(this, e);
			}
		}
		#endregion

	}
}
