// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// An appointment. It comes from a vCalendar (or iCalendar) event through
    /// NameSpace.OpenSharedItem and goes into the default Calendar folder on Save. The stand-in
    /// models the subject, start and end (both taken to be in this machine's time zone); every other
    /// property of the event is kept as it was read and written back by SaveAs.
    /// </summary>
    public class AppointmentItem
    {
        private readonly ItemState state = new ItemState(OlDefaultFolders.olFolderCalendar);
        private readonly string version;
        private readonly string subject;
        private readonly DateTime startUtc;
        private readonly DateTime endUtc;
        private readonly List<VLine> otherLines;

        private AppointmentItem(string version, string subject, DateTime startUtc, DateTime endUtc, List<VLine> otherLines)
        {
            this.version = version;
            this.subject = subject;
            this.startUtc = startUtc;
            this.endUtc = endUtc;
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

        public string Subject
        {
            get { return subject; }
        }

        /// <summary>The start in the start time zone, which is this machine's.</summary>
        public DateTime StartInStartTimeZone
        {
            get { return TimeZoneInfo.ConvertTimeFromUtc(startUtc, TimeZoneInfo.Local); }
        }

        /// <summary>The end in the end time zone, which is this machine's.</summary>
        public DateTime EndInEndTimeZone
        {
            get { return TimeZoneInfo.ConvertTimeFromUtc(endUtc, TimeZoneInfo.Local); }
        }

        public void Save()
        {
            OutlookStore.Save(this, state);
        }

        public void Delete()
        {
            OutlookStore.Delete(this, state);
        }

        /// <summary>
        /// Writes the appointment as a vCalendar file (olVCal only; the file keeps the version it
        /// was read in, 1.0 as Outlook writes it), replacing an existing file. Times are in UTC.
        /// </summary>
        public void SaveAs(string Path, OlSaveAsType Type)
        {
            if (Type != OlSaveAsType.olVCal)
            {
                throw new COMException("An appointment can't be saved as " + Type + ".", OutlookStore.E_INVALIDARG);
            }
            bool oldVersion = version.StartsWith("1.", StringComparison.Ordinal);
            var lines = new List<string>
            {
                "BEGIN:VCALENDAR",
                "PRODID:-//SyncPrograms//Outlook stand-in//EN",
                "VERSION:" + version,
                "BEGIN:VEVENT",
                "DTSTART:" + SharedFile.FormatTime(startUtc),
                "DTEND:" + SharedFile.FormatTime(endUtc),
                SharedFile.Property("SUMMARY", subject, oldVersion),
            };
            foreach (VLine line in otherLines)
            {
                lines.AddRange(line.Raw);
            }
            if (state.LastModificationTime != ItemState.NoDate)
            {
                lines.Add("LAST-MODIFIED:" + SharedFile.FormatTime(state.LastModificationTime));
            }
            lines.Add("END:VEVENT");
            lines.Add("END:VCALENDAR");
            SharedFile.Write(Path, lines);
        }

        /// <summary>
        /// A new unsaved appointment from the properties of one event. Without DTEND the end is
        /// DTSTART plus DURATION, or the next day for an all-day date, or the start itself.
        /// </summary>
        internal static AppointmentItem FromEvent(string version, List<VLine> evt)
        {
            bool oldVersion = version.StartsWith("1.", StringComparison.Ordinal);
            string subject = string.Empty;
            DateTime? start = null;
            DateTime? end = null;
            TimeSpan? duration = null;
            bool allDay = false;
            var others = new List<VLine>();
            int depth = 0;
            foreach (VLine line in evt)
            {
                // components inside the event (such as an alarm) are kept whole
                if (depth > 0 || line.Name == "BEGIN" || line.Name == "END")
                {
                    if (line.Name == "BEGIN") depth++;
                    if (line.Name == "END") depth--;
                    others.Add(line);
                    continue;
                }
                bool dateOnly;
                switch (line.Name)
                {
                    case "DTSTART":
                        start = SharedFile.ParseTime(line, out dateOnly);
                        allDay = dateOnly;
                        break;
                    case "DTEND":
                        end = SharedFile.ParseTime(line, out dateOnly);
                        break;
                    case "DURATION":
                        duration = SharedFile.ParseDuration(line.RawValue);
                        break;
                    case "SUMMARY":
                        subject = line.Value(oldVersion);
                        break;
                    case "LAST-MODIFIED":
                        break;
                    default:
                        others.Add(line);
                        break;
                }
            }
            if (start == null)
            {
                throw new COMException("The event has no start (DTSTART).", OutlookStore.E_FAIL);
            }
            DateTime endUtc = end ?? (duration.HasValue ? start.Value + duration.Value : allDay ? start.Value.AddDays(1) : start.Value);
            return new AppointmentItem(version, subject, start.Value, endUtc, others);
        }
    }
}
