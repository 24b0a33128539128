// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// What every item carries besides its own fields: its EntryID (null until the first Save), its
    /// last modification time, the folder Save puts it into, and whether it was deleted.
    /// </summary>
    internal sealed class ItemState
    {
        /// <summary>Outlook shows "None" (1 January 4501) as the time of an item never saved.</summary>
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        internal readonly OlDefaultFolders Folder;
        internal string EntryID;
        internal DateTime LastModificationTime = NoDate;
        internal bool Deleted;

        internal ItemState(OlDefaultFolders folder)
        {
            Folder = folder;
        }
    }

    /// <summary>
    /// The one store of this process (Outlook is one host per machine): the default Contacts and
    /// Calendar folders' saved items, and an index by EntryID. Every Application sees the same items.
    /// Nothing is written to disk; the store starts empty in every process.
    /// </summary>
    internal static class OutlookStore
    {
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);

        /// <summary>The default store's ID: 32 upper-case hex digits, fixed for the process.</summary>
        internal static readonly string StoreID = Guid.NewGuid().ToString("N").ToUpperInvariant();

        private static readonly object sync = new object();
        private static readonly List<object> contacts = new List<object>();
        private static readonly List<object> appointments = new List<object>();
        private static readonly Dictionary<string, object> byEntryID = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private static List<object> FolderList(OlDefaultFolders folder)
        {
            return folder == OlDefaultFolders.olFolderContacts ? contacts : appointments;
        }

        internal static object[] Snapshot(OlDefaultFolders folder)
        {
            lock (sync)
            {
                return FolderList(folder).ToArray();
            }
        }

        internal static object GetItemFromID(string entryID, object storeID)
        {
            lock (sync)
            {
                if (storeID != null && !(storeID is System.Reflection.Missing))
                {
                    string store = storeID as string;
                    if (store == null || !string.Equals(store, StoreID, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new COMException("The store \"" + storeID + "\" could not be found.", MAPI_E_NOT_FOUND);
                    }
                }
                object item;
                if (entryID == null || !byEntryID.TryGetValue(entryID, out item))
                {
                    throw new COMException("The item with EntryID \"" + entryID + "\" could not be found.", MAPI_E_NOT_FOUND);
                }
                return item;
            }
        }

        /// <summary>
        /// Puts a new item into its default folder with a fresh EntryID (32 upper-case hex digits,
        /// safe in a file name), or, for an item already there, records the save. Either way the
        /// last modification time becomes now, and it always moves forward.
        /// </summary>
        internal static void Save(object item, ItemState state)
        {
            lock (sync)
            {
                if (state.Deleted)
                {
                    throw new COMException("The item has been moved or deleted.", MAPI_E_NOT_FOUND);
                }
                DateTime now = DateTime.Now;
                if (state.EntryID == null)
                {
                    string entryID;
                    do
                    {
                        entryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    }
                    while (byEntryID.ContainsKey(entryID));

                    state.EntryID = entryID;
                    state.LastModificationTime = now;
                    byEntryID.Add(entryID, item);
                    FolderList(state.Folder).Add(item);
                }
                else
                {
                    state.LastModificationTime = now > state.LastModificationTime ? now : state.LastModificationTime.AddTicks(1);
                }
            }
        }

        /// <summary>Removes the item from its folder. A deleted item can't be saved or deleted again.</summary>
        internal static void Delete(object item, ItemState state)
        {
            lock (sync)
            {
                if (state.Deleted)
                {
                    throw new COMException("The item has been moved or deleted.", MAPI_E_NOT_FOUND);
                }
                state.Deleted = true;
                if (state.EntryID != null)
                {
                    byEntryID.Remove(state.EntryID);
                    FolderList(state.Folder).Remove(item);
                }
            }
        }
    }
}
