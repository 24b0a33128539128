// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// The Outlook application. Every instance works on the same process-wide store, as every
    /// Application object on a machine talks to the one running Outlook.
    /// </summary>
    public class Application
    {
        private readonly NameSpace session;

        public Application()
        {
            session = new NameSpace(this);
        }

        /// <summary>The MAPI session of this application.</summary>
        public NameSpace Session
        {
            get { return session; }
        }

        /// <summary>Only "MAPI" is a namespace, as in Outlook.</summary>
        public NameSpace GetNamespace(string Type)
        {
            if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("The namespace \"" + Type + "\" is not supported; only \"MAPI\" is.", OutlookStore.E_INVALIDARG);
            }
            return session;
        }
    }

    /// <summary>The MAPI namespace: default folders, items by EntryID, and shared (vCard/vCal) files.</summary>
    public class NameSpace
    {
        private readonly Application application;

        internal NameSpace(Application application)
        {
            this.application = application;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            if (FolderType != OlDefaultFolders.olFolderContacts && FolderType != OlDefaultFolders.olFolderCalendar)
            {
                throw new COMException("There is no default folder " + FolderType + ".", OutlookStore.E_INVALIDARG);
            }
            return new MAPIFolder(application, FolderType);
        }

        /// <summary>
        /// The saved item with this EntryID (a ContactItem or an AppointmentItem). Returns dynamic,
        /// as with embedded interop types, so callers assign it without a cast. An unknown EntryID
        /// or a store ID other than the default store's throws a COMException, as in Outlook.
        /// </summary>
        public dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            return OutlookStore.GetItemFromID(EntryIDItem, EntryIDStore);
        }

        /// <summary>
        /// Opens a vCard (.vcf) or vCalendar/iCalendar (.vcs, .ics) file as a NEW, unsaved
        /// ContactItem or AppointmentItem. It has no EntryID and is in no folder until Save puts it
        /// into the default Contacts or Calendar folder. Returns dynamic, as with embedded interop
        /// types.
        /// </summary>
        public dynamic OpenSharedItem(string Path)
        {
            if (Path == null || !File.Exists(Path))
            {
                throw new COMException("Cannot open the file \"" + Path + "\".", OutlookStore.E_FAIL);
            }
            return SharedFile.Open(Path);
        }
    }
}
