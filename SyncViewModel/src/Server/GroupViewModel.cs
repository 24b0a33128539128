/*
 * Wraps one SyncGroup for data binding: the constructor copies the group's name and devices into
 * DeviceViewModel items, then subscribes to the group's add and delete events so that Devices
 * follows the model. The delete command only asks the group to remove a device. The list entry is
 * removed later, in the DeviceDeleted handler, which also calls DeleteDevice on
 * WorkSpaceViewModel.serverNetWork. Sync selection is read from each item's IsSelectedForSync
 * flag. Two events pass the setting-state choice and the prepare-sync request on to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using SyncModel;
using SyncModel.Server;


namespace SyncViewModel.Server
{
    //group's ViewModel
    public class GroupViewModel : ViewModelBase
    {
        /// <summary>
        /// Created on first read, so the Devices getter never returns null.
        /// </summary>
        ObservableCollection<DeviceViewModel> _devices;
        public ObservableCollection<DeviceViewModel> Devices
        {
            get
            {
                if (_devices == null)
                {
                    _devices = new ObservableCollection<DeviceViewModel>();
                }
                return _devices;
            }
        }

        private SyncGroup _syncGroup;
        public SyncGroup syncGroup
        {
            get { return _syncGroup; }
            set
            {
                _syncGroup = value;
                OnPropertyChanged("syncGroup");
            }

        }
        private String _groupName;
        public event EventHandler ChangeToSettingStateHandler;

        public String GroupName
        {
            get { return _groupName; }
            set { _groupName = value; OnPropertyChanged("GroupName"); }
        }

        public SyncState _curSyncServerState;
        public SyncState CurSyncServerState
        {
            get { return _curSyncServerState; }
            set
            {
                
                _curSyncServerState = value;
                OnPropertyChanged("CurSyncServerState");
            }
        }

        /// <summary>
        /// The current devices are copied before the events are subscribed. GroupName is copied
        /// once here and is not refreshed from sg afterwards.
        /// </summary>
        public GroupViewModel(SyncGroup sg)
        {
            this.syncGroup = sg;
            GroupName = sg.GroupName;
            foreach (var d in sg.GetDevices())
            {
                Devices.Add(new DeviceViewModel(d));
            }

            sg.DeviceDeleted += new EventHandler<DeviceEventArgs>(sg_DeviceDeleted);
            sg.DeviceAdded += new EventHandler<DeviceEventArgs>(sg_DeviceAdded);

            
        }

        private ICommand _delDevice;
        public ICommand DelDeviceCommand
        {
            get
            {
                if (_delDevice == null)
                {
                    // The command parameter is passed through unchanged, and DeleteDevice expects
                    // it to be a SyncDevice.
                    _delDevice = new RelayCommand(param => this.DeleteDevice(param));
                }
                return _delDevice;
            }
        }
        private ICommand _stateChange;
        public ICommand StateChangeCommand
        {
            get
            {
                if (_stateChange == null)
                {
                    _stateChange = new RelayCommand(param => this.SettingStateChanged(param));
                }
                return _stateChange;
            }
        }
        void DeleteDevice(object param)
        {
            // Devices is not changed here; it is updated only when the group raises DeviceDeleted.
            SyncDevice device = param as SyncDevice;
            if (syncGroup.ContainDevice(device))
            {
                syncGroup.DeleteDevice(device);
            }
        }
        void sg_DeviceAdded(object sender, DeviceEventArgs e)
        {
            Devices.Add(new DeviceViewModel(e.Device));
            OnPropertyChanged("Devices");
        }
        void sg_DeviceDeleted(object sender, DeviceEventArgs e)
        {
            // Items are matched by Equals on the wrapped SyncDevice. A device with no matching
            // item is ignored, and the network is not called for it.
            var dvm = Devices.FirstOrDefault(m => m.syncDevice.Equals(e.Device));
            if (dvm != null)
            {
                // The network removal is keyed by the device GUID and runs before the item leaves
                // Devices.
                WorkSpaceViewModel.serverNetWork.DeleteDevice(e.Device.DeviceGUID);

                Devices.Remove(dvm);
                OnPropertyChanged("Devices");

            }
        }

        void SettingStateChanged(object param)
        {
           
               
                // Convert.ToBoolean accepts a bool or a string such as "True". The result is sent
                // as the event's sender rather than inside EventArgs, so handlers must read sender
                // as a bool.
                bool settingChosen = Convert.ToBoolean(param);
                if (ChangeToSettingStateHandler != null)
                    ChangeToSettingStateHandler(settingChosen, new EventArgs());

        }


        /// <summary>
        /// Returns true as soon as one device is marked, and false when Devices is empty.
        /// </summary>
        public bool hasSyncDeviceSelected
        {
            get
            {
                foreach (DeviceViewModel device in Devices)
                {
                    if (device.IsSelectedForSync)
                        return true;
                }

                return false;
            }
        }

        


        /// <summary>
        /// Builds a new collection on each call, in Devices order. Adding to or removing from it
        /// does not change the group.
        /// </summary>
        public ObservableCollection<SyncDevice> getSyncDeviceSelected()
        {
            ObservableCollection<SyncDevice> devices = new ObservableCollection<SyncDevice>();
            foreach (DeviceViewModel device in Devices)
            {
                
                if (device.IsSelectedForSync)
                {
                    devices.Add(device.syncDevice);
                }
            }

            return devices;
        }




        public event dlg_OnPrepareSync OnPrepareSync;
        public delegate void dlg_OnPrepareSync();
        /// <summary>
        /// Raises OnPrepareSync with no arguments, and does nothing when no handler is attached.
        /// </summary>
        public void PrepareSync()
        {
 
            if (OnPrepareSync != null)
            {
                OnPrepareSync();
            }
        }

    }

    
}
