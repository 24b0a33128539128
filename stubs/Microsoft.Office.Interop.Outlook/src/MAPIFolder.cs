// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>One of the two default folders (Contacts or Calendar) of the default store.</summary>
    public class MAPIFolder
    {
        private readonly Application application;
        private readonly OlDefaultFolders folder;

        internal MAPIFolder(Application application, OlDefaultFolders folder)
        {
            this.application = application;
            this.folder = folder;
        }

        /// <summary>The application the folder was opened from.</summary>
        public Application Application
        {
            get { return application; }
        }

        /// <summary>The ID of the store holding the folder, for NameSpace.GetItemFromID.</summary>
        public string StoreID
        {
            get { return OutlookStore.StoreID; }
        }

        /// <summary>The folder's items as they are now.</summary>
        public Items Items
        {
            get { return new Items(folder); }
        }
    }

    /// <summary>
    /// The items of a folder. Each enumeration walks the items saved in the folder at the moment it
    /// starts, in the order they were first saved, so saving or deleting items meanwhile does not
    /// break it. The Contacts folder yields ContactItem objects, the Calendar folder AppointmentItem
    /// objects.
    /// </summary>
    public class Items : IEnumerable
    {
        private readonly OlDefaultFolders folder;

        internal Items(OlDefaultFolders folder)
        {
            this.folder = folder;
        }

        public IEnumerator GetEnumerator()
        {
            return OutlookStore.Snapshot(folder).GetEnumerator();
        }
    }
}
