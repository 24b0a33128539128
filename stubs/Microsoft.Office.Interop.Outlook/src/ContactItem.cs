// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// A contact. It comes from a vCard through NameSpace.OpenSharedItem and goes into the default
    /// Contacts folder on Save. The stand-in models only the name it is filed as (the card's FN);
    /// every other property of the card is kept as it was read and written back by SaveAs.
    /// </summary>
    public class ContactItem
    {
        private readonly ItemState state = new ItemState(OlDefaultFolders.olFolderContacts);
        private readonly string version;
        private readonly string fileAs;
        private readonly VLine nameLine;
        private readonly List<VLine> otherLines;

        private ContactItem(string version, string fileAs, VLine nameLine, List<VLine> otherLines)
        {
            this.version = version;
            this.fileAs = fileAs;
            this.nameLine = nameLine;
            this.otherLines = otherLines;
        }

        /// <summary>Null until the first Save; then 32 upper-case hex digits, fixed for the item's life.</summary>
        public string EntryID
        {
            get { return state.EntryID; }
        }

        /// <summary>Set by every Save; 1 January 4501 ("None") before the first.</summary>
        public DateTime LastModificationTime
        {
            get { return state.LastModificationTime; }
        }

        /// <summary>The name the contact is filed under: the card's FN, or else "Family, Given" from N.</summary>
        public string FileAs
        {
            get { return fileAs; }
        }

        public void Save()
        {
            OutlookStore.Save(this, state);
        }

        public void Delete()
        {
            OutlookStore.Delete(this, state);
        }

        /// <summary>Writes the contact as a vCard (olVCard only), replacing an existing file.</summary>
        public void SaveAs(string Path, OlSaveAsType Type)
        {
            if (Type != OlSaveAsType.olVCard)
            {
                throw new COMException("A contact can't be saved as " + Type + ".", OutlookStore.E_INVALIDARG);
            }
            bool oldVersion = IsOldVersion;
            var lines = new List<string> { "BEGIN:VCARD", "VERSION:" + version };
            // N comes first, then FN, as Outlook writes them
            if (nameLine != null)
            {
                lines.AddRange(nameLine.Raw);
            }
            else
            {
                string name = fileAs ?? string.Empty;
                int comma = name.IndexOf(", ", StringComparison.Ordinal);
                string n = comma >= 0
                    ? SharedFile.Escape(name.Substring(0, comma), oldVersion) + ";" + SharedFile.Escape(name.Substring(comma + 2), oldVersion)
                    : SharedFile.Escape(name, oldVersion);
                lines.Add(SharedFile.EscapedProperty("N", n, oldVersion));
            }
            lines.Add(SharedFile.Property("FN", fileAs, oldVersion));
            foreach (VLine line in otherLines)
            {
                lines.AddRange(line.Raw);
            }
            if (state.LastModificationTime != ItemState.NoDate)
            {
                lines.Add("REV:" + SharedFile.FormatTime(state.LastModificationTime));
            }
            lines.Add("END:VCARD");
            SharedFile.Write(Path, lines);
        }

        private bool IsOldVersion
        {
            get { return version.StartsWith("2.", StringComparison.Ordinal) || version.StartsWith("1.", StringComparison.Ordinal); }
        }

        /// <summary>A new unsaved contact from the properties of one vCard.</summary>
        internal static ContactItem FromCard(List<VLine> card)
        {
            string version = "2.1";
            foreach (VLine line in card)
            {
                if (line.Name == "VERSION") { version = line.RawValue.Trim(); break; }
            }
            bool oldVersion = version.StartsWith("2.", StringComparison.Ordinal) || version.StartsWith("1.", StringComparison.Ordinal);

            string fn = null;
            string derived = null;
            VLine nameLine = null;
            var others = new List<VLine>();
            int depth = 0;
            foreach (VLine line in card)
            {
                // a card nested in this one (an AGENT) is kept whole
                if (depth > 0 || line.Name == "BEGIN" || line.Name == "END")
                {
                    if (line.Name == "BEGIN") depth++;
                    if (line.Name == "END") depth--;
                    others.Add(line);
                    continue;
                }
                switch (line.Name)
                {
                    case "VERSION":
                    case "REV":
                        break;
                    case "FN":
                        if (fn == null) fn = line.Value(oldVersion);
                        break;
                    case "N":
                        if (nameLine == null)
                        {
                            nameLine = line;
                            derived = NameFromN(SharedFile.Components(line.Value(oldVersion, false), oldVersion));
                        }
                        else
                        {
                            others.Add(line);
                        }
                        break;
                    default:
                        others.Add(line);
                        break;
                }
            }
            string fileAs = !string.IsNullOrEmpty(fn) ? fn : (derived ?? string.Empty);
            return new ContactItem(version, fileAs, nameLine, others);
        }

        /// <summary>"Family, Given" from the components Family;Given;Middle;Prefix;Suffix of N.</summary>
        private static string NameFromN(List<string> parts)
        {
            string family = parts[0].Trim();
            string given = parts.Count > 1 ? parts[1].Trim() : string.Empty;
            if (family.Length > 0 && given.Length > 0) return family + ", " + given;
            return family.Length > 0 ? family : given;
        }
    }
}
