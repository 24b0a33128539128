/*
 * Drives the client side of pairing with a server through a small state machine held in
 * CurMatchState. It starts at MatchInit; ConnectCMD sends an answer to the selected server and
 * moves to Connecting. A pin code from the network then moves it to ShowPinCode, or a 30-second
 * timeout moves it to ServerBusy. RetryCMD resets to MatchInit, and GoToCompleteCMD then
 * CompleteCMD finish by raising MatchCompleteEvent. Network calls go through the shared static
 * WorkSpaceViewModel.clientNetWork.
 */
using SyncModel;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SyncViewModel.Client
{
    public class MatchViewModel : ViewModelBase
    {
        private ObservableCollection<SyncDevice> _preMatchDevices;
        public ClientMatchState _curMatchState;
        public SyncDevice _selectedServer;
        private DispatcherTimer ReconnectTimer = new DispatcherTimer();
        private DispatcherTimer ConnectTimer = new DispatcherTimer();        
        

        public MatchViewModel()
        {
            this.CurMatchState = ClientMatchState.MatchInit;
            // Pin codes from the network arrive here, but the handler acts on them only while the
            // state is Connecting.
            WorkSpaceViewModel.clientNetWork.ReceivePinCodeEvent += clientNetWork_ReceivePinCodeEvent;

            this.ReconnectTimer.Tick += new EventHandler(ReconnectTimer_Tick);
            this.ReconnectTimer.Interval = TimeSpan.FromSeconds(15);
        }
               

        /// <summary>
        /// On each 15-second tick with no server chosen, the device list is emptied and the network
        /// restarted, so stale entries do not stay listed.
        /// </summary>
        private void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            if (this.SelectedServer == null)
            {
                this.PreMatchDevices.Clear();

                WorkSpaceViewModel.clientNetWork.Restart();
            }
        }
        public ObservableCollection<SyncDevice> PreMatchDevices
        {
            get
            {
                // Created on first read, so callers such as GoToRetry can call Clear without a
                // null check.
                if (this._preMatchDevices == null)
                {
                    this._preMatchDevices = new ObservableCollection<SyncDevice>();
                }
                return this._preMatchDevices;
            }
        }
        public ClientMatchState CurMatchState
        {
            get
            {
                return this._curMatchState;
            }
           set
            {
                // Assigning the same state again raises no notification.
                if (this._curMatchState != value)
                {
                    this._curMatchState = value;
                    this.OnPropertyChanged("CurMatchState");
                }
            }
        }

        public SyncDevice SelectedServer
        {
            get
            {
                return this._selectedServer;
            }
            set
            {
                if (this._selectedServer != value)
                {
                    this._selectedServer = value;
                    this.OnPropertyChanged("SelectedServer");
                }
            }
        }

        /// <summary>
        /// Setting this raises no change notification, so the pin-code handler raises PinCode
        /// itself after assigning it.
        /// </summary>
        public string PinCode { get; set; }
        

        public event EventHandler MatchCompleteEvent;

        
        private ICommand _connectCMD;
        private ICommand _retryCMD;
        private ICommand _goToCompleteCMD;
        private ICommand _CompleteCMD;

        public ICommand ConnectCMD
        {
            get
            {
                if (this._connectCMD == null)
                {
                    // GoToConnecting reads SelectedServer.DeviceGUID, so the command stays
                    // disabled until a server is selected.
                    this._connectCMD = new RelayCommand(param => this.GoToConnecting(), param => this.SelectedServer != null);
                }

                return _connectCMD;
            }
        }

        public ICommand RetryCMD
        {
            get
            {
                if (this._retryCMD == null)
                {
                    this._retryCMD = new RelayCommand(param => this.GoToRetry());
                }

                return _retryCMD;
            }
        }

        public ICommand GoToCompleteCMD
        {
            get
            {
                if (this._goToCompleteCMD == null)
                {
                    this._goToCompleteCMD = new RelayCommand(param => this.GoToComplete());
                }

                return _goToCompleteCMD;
            }
        }

        public ICommand CompleteCMD
        {
            get
            {
                if (this._CompleteCMD == null)
                {
                    this._CompleteCMD = new RelayCommand(param => this.CompleteExecute());
                }

                return this._CompleteCMD;
            }
        }

        private void GoToConnecting()
        {
            // The answer is sent on every call, but only a call made in MatchInit changes state
            // and starts the timeout.
            WorkSpaceViewModel.clientNetWork.SendAnswer(this.SelectedServer.DeviceGUID, Environment.MachineName);

            if (CurMatchState == ClientMatchState.MatchInit)
            {
                CurMatchState = ClientMatchState.Connecting;

                // The Tick handler is attached once, however many retry cycles move out of
                // MatchInit.
                this.ConnectTimer.Tick -= new EventHandler(ConnectTimer_Tick);
                this.ConnectTimer.Tick += new EventHandler(ConnectTimer_Tick);
                // The client waits 30 seconds for a pin code before the server is treated as busy.
                this.ConnectTimer.Interval = TimeSpan.FromSeconds(30);
                this.ConnectTimer.Start();
            }
        }

        private void ConnectTimer_Tick(object sender, EventArgs e)
        {
            // Stopped on its first tick, so the timeout fires once per connect attempt.
            this.ConnectTimer.Stop();

            // If the pin code arrived first, the state is no longer Connecting, and ShowPinCode is
            // left unchanged.
            if (this.CurMatchState == ClientMatchState.Connecting)
            {
                this.CurMatchState = ClientMatchState.ServerBusy;
            }
        }

        private void GoToRetry()
        {
            // Clearing the selection disables ConnectCMD again and lets ReconnectTimer's tick act,
            // because that tick only acts when no server is selected.
            this.SelectedServer = null;
            this.PreMatchDevices.Clear();
            WorkSpaceViewModel.clientNetWork.Restart();
            this.CurMatchState = ClientMatchState.MatchInit;            
        }

        private void GoToComplete()
        {
            // This only changes the displayed state; MatchCompleteEvent is raised separately by
            // CompleteCMD.
            this.CurMatchState = ClientMatchState.MatchComplete;
        }

        private void CompleteExecute()
        {
            // With no subscriber the event is null, so completing does nothing.
            if (MatchCompleteEvent != null)
            {
                MatchCompleteEvent(this, new EventArgs());
            }
        }
               
        private void clientNetWork_ReceivePinCodeEvent(object sender, SyncNetWork.PinCodeEventArgs e)
        {
            if (CurMatchState == ClientMatchState.Connecting)
            {
                // Stopping the timer here keeps a later tick from switching to ServerBusy after a
                // pin code has been received.
                ConnectTimer.Stop();
                this.PinCode = e.PinCode;
                this.OnPropertyChanged("PinCode");

                if (CurMatchState == ClientMatchState.Connecting)
                {
                    CurMatchState = ClientMatchState.ShowPinCode;
                }
            }
        }
    }
}
