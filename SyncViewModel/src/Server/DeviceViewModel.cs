/*
 * Wraps a SyncDevice for display and selection, copying its platform type once and deriving from
 * its last sync time whether it has ever synced. It listens to the device's property changes so
 * that the sync-history flag follows LastSyncTime and a device that goes offline is deselected.
 */
using System;
using SyncModel;
using System.ComponentModel;

namespace SyncViewModel.Server
{
    public class DeviceViewModel:ViewModelBase
    {
        public SyncDevice syncDevice { get; set; }
        private SyncModel.PlatformType _platformTy;
        
        public SyncModel.PlatformType PlatformTy
        {
            get { return _platformTy; }
            private set
            {
                _platformTy = value;
                OnPropertyChanged("PlatformTy");
            }
        }
        private bool _hasSyncBefore;
        public bool HasSyncBefore
        {
            get { return _hasSyncBefore; }
            set
            {
                _hasSyncBefore = value;
                OnPropertyChanged("HasSyncBefore");
            }
        }
        private bool _isSelectedForSync;

        public bool IsSelectedForSync
        {
            get { return _isSelectedForSync; }
            set { _isSelectedForSync = value;
            OnPropertyChanged("IsSelectedForSync");
            }
        }

        public DeviceViewModel(SyncDevice sd)
        {
            syncDevice = sd;
            sd.PropertyChanged += new PropertyChangedEventHandler(sd_PropertyChanged);
            PlatformTy = sd.PlatformTy;
            // DateTime.MinValue is taken to mean the device has never synced; any other time sets
            // the flag.
            HasSyncBefore = (sd.LastSyncTime == DateTime.MinValue ? false : true);
        }

        void sd_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to offline clears the selection; coming back online leaves it false
            // until it is set again.
            if (e.PropertyName == "IsOnline" && !syncDevice.IsOnline)
                IsSelectedForSync = false;

            if (e.PropertyName == "LastSyncTime")
                HasSyncBefore = (syncDevice.LastSyncTime == DateTime.MinValue ? false : true);
        }

    }
}
