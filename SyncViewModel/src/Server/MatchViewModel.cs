/*
 * Drives the server's device-pairing screen. CreatePinCode builds a four-digit PIN from a
 * cryptographic random source and raises the PinCode change notification. CurMatchState holds the
 * pairing step and notifies bound views only when the value changes. CancelCMD raises cancelEvent
 * for whoever listens, and GotoGroupCMD moves the state from PIN entry to group entry and does
 * nothing in any other state.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using MultiLanguage;
using SyncNetWork;
using SyncLauncherLibrary;

namespace SyncViewModel.Server
{
    public class MatchViewModel : ViewModelBase
    {
        public ServerMatchState _curMatchState;

        public SyncModel.SyncDevice syncDevice { get; set; }
        public string PinCode { get; set; }
        public ServerMatchState CurMatchState
        {
            get { return _curMatchState;  }
            set
            {
                if (_curMatchState != value)
                {
                    _curMatchState = value;
                    OnPropertyChanged("CurMatchState");
                }
            }
        }

        public MatchViewModel()
        {
            CurMatchState = ServerMatchState.None;
        }

        public event EventHandler cancelEvent;
        ICommand _cancelCMD;
        public ICommand CancelCMD
        {
            // Each command is created on first access and then reused, so bindings always receive
            // the same instance.
            get { return _cancelCMD ?? (_cancelCMD = new RelayCommand(param => DoCancel())); }
        }

        ICommand _goToGroupCMD;
        public ICommand GotoGroupCMD
        {
            get { return _goToGroupCMD ?? (_goToGroupCMD = new RelayCommand(param => GotoGroup())); }
        }

        public void CreatePinCode()
        {
            // Each digit comes from one byte. Bytes 250–255 are redrawn so that 0–249 map evenly
            // to the ten digits, 25 values each; a byte of 137, for example, gives the digit 7.
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                PinCode = string.Empty;
                for (int i = 0; i < 4; i++)
                {
                    do
                    {
                        rand.GetBytes(buffer);
                    } while (buffer[0] >= 250);
                    PinCode += (buffer[0] % 10).ToString();
                }
            }

            OnPropertyChanged("PinCode");
        }

        void DoCancel()
        {
            if (cancelEvent != null)
                cancelEvent(this, new EventArgs());
        }

        void GotoGroup()
        {
            // Only the InputPinCode step can advance here; in any other state the command leaves
            // CurMatchState unchanged.
            if (CurMatchState == ServerMatchState.InputPinCode)
                CurMatchState = ServerMatchState.InputGroup;
        }
    }
}
