// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>The default folders the callers open; the values are Outlook's.</summary>
    public enum OlDefaultFolders
    {
        olFolderCalendar = 9,
        olFolderContacts = 10,
    }

    /// <summary>The SaveAs formats the callers use; the values are Outlook's.</summary>
    public enum OlSaveAsType
    {
        olVCard = 6,
        olVCal = 7,
    }
}
