/*
 * Carries the outcome of an authentication step to event handlers. It always holds a guid, a
 * version byte and a machine type, plus whichever of pairing state, computer name, server name or
 * success flag the chosen constructor fills.
 */
using System;

namespace SyncNetWork
{
    public class AuthEventArgs : EventArgs
    {
        /// <summary>
        /// Sets the computer name and pairing flag, so ServerName stays null and AuthSucces stays
        /// false.
        /// </summary>
        public AuthEventArgs(Guid AuthGuid, byte VersionNumber, bool isServerPaired, short MachineType,string computerName)
        {
            this.AuthGuid = AuthGuid;
            this.VersionNumber = VersionNumber;
            this.MachineType = MachineType;
            this.IsServerPaired = isServerPaired;
            this.ComputerName = computerName;
        }

        /// <summary>
        /// Sets the server name and pairing flag, so ComputerName stays null and AuthSucces stays
        /// false.
        /// </summary>
        public AuthEventArgs(Guid AuthGuid, byte VersionNumber, short MachineType, string ServerName, bool isServerPaired)
        {
            this.AuthGuid = AuthGuid;
            this.VersionNumber = VersionNumber;
            this.MachineType = MachineType;
            this.ServerName = ServerName;
            this.IsServerPaired = isServerPaired;
        }

        /// <summary>
        /// Only the success flag is set here, so both name properties are null and IsServerPaired
        /// is false.
        /// </summary>
        public AuthEventArgs(Guid AuthGuid, byte VersionNumber, short MachineType, bool authSuccess)
        {
            this.AuthGuid = AuthGuid;
            this.VersionNumber = VersionNumber;
            this.MachineType = MachineType;
            this.AuthSucces = authSuccess;
        }

        public Guid AuthGuid { get; private set; }
        public byte VersionNumber { get; private set; }
        public short MachineType { get; private set; }
        public bool AuthSucces { get; private set; }
        public string ServerName { get; private set; }
        public bool IsServerPaired { get; private set; }
        public string ComputerName { get; private set; }
    }
}
