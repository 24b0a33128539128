// Plain stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): Outlook is a
// host program that is not here, so this holds the default Contacts and Calendar folders' items in
// memory. Only the members that SyncMetaData calls are provided.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// One property of a vCard or vCalendar file, unfolded. Raw keeps the physical lines as they
    /// were, so properties the stand-in does not model are written back unchanged by SaveAs.
    /// </summary>
    internal sealed class VLine
    {
        internal readonly List<string> Raw = new List<string>();
        internal string Text;
        internal string Name = string.Empty;
        internal readonly List<string> Params = new List<string>();
        internal string RawValue = string.Empty;

        internal bool IsQuotedPrintable
        {
            get { return HasParam("ENCODING=QUOTED-PRINTABLE") || HasParam("QUOTED-PRINTABLE"); }
        }

        internal bool HasParam(string param)
        {
            foreach (string p in Params)
            {
                if (string.Equals(p, param, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal string ParamValue(string key)
        {
            foreach (string p in Params)
            {
                int eq = p.IndexOf('=');
                if (eq > 0 && string.Equals(p.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                {
                    return p.Substring(eq + 1).Trim('"');
                }
            }
            return null;
        }

        /// <summary>Splits "group.NAME;PARAM;KEY=VALUE:value" (a ':' inside quotes does not end the name part).</summary>
        internal void Split()
        {
            bool quoted = false;
            int colon = -1;
            for (int i = 0; i < Text.Length; i++)
            {
                if (Text[i] == '"') quoted = !quoted;
                else if (Text[i] == ':' && !quoted) { colon = i; break; }
            }
            string head = colon < 0 ? Text : Text.Substring(0, colon);
            RawValue = colon < 0 ? string.Empty : Text.Substring(colon + 1);
            string[] parts = head.Split(';');
            string name = parts[0].Trim();
            int dot = name.LastIndexOf('.');
            Name = (dot >= 0 ? name.Substring(dot + 1) : name).ToUpperInvariant();
            Params.Clear();
            for (int i = 1; i < parts.Length; i++)
            {
                Params.Add(parts[i].Trim());
            }
        }

        /// <summary>The text value: quoted-printable and its charset decoded, escapes undone unless
        /// unescape is false (for structured values, split first).</summary>
        internal string Value(bool oldVersion, bool unescape = true)
        {
            string value = RawValue;
            if (IsQuotedPrintable)
            {
                Encoding encoding = Encoding.UTF8;
                string charset = ParamValue("CHARSET");
                if (!string.IsNullOrEmpty(charset))
                {
                    try { encoding = Encoding.GetEncoding(charset); }
                    catch (ArgumentException) { }
                }
                value = encoding.GetString(SharedFile.DecodeQuotedPrintable(value));
            }
            return unescape ? SharedFile.Unescape(value, oldVersion) : value;
        }
    }

    /// <summary>Reading and writing the vCard 2.1/3.0 and vCalendar 1.0/iCalendar 2.0 files of SaveAs and OpenSharedItem.</summary>
    internal static class SharedFile
    {
        internal const string TimeFormat = "yyyyMMdd'T'HHmmss'Z'";

        /// <summary>
        /// Opens the file as a new unsaved item: a ContactItem for a vCard, an AppointmentItem for the
        /// first event of a vCalendar or iCalendar file.
        /// </summary>
        internal static object Open(string path)
        {
            List<VLine> lines = Read(path);
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Name != "BEGIN")
                {
                    continue;
                }
                string kind = lines[i].RawValue.Trim().ToUpperInvariant();
                if (kind == "VCARD")
                {
                    return ContactItem.FromCard(Block(lines, i));
                }
                if (kind == "VCALENDAR")
                {
                    List<VLine> calendar = Block(lines, i);
                    string version = null;
                    for (int j = 0; j < calendar.Count; j++)
                    {
                        if (calendar[j].Name == "VERSION" && version == null)
                        {
                            version = calendar[j].RawValue.Trim();
                        }
                        if (calendar[j].Name == "BEGIN" && calendar[j].RawValue.Trim().ToUpperInvariant() == "VEVENT")
                        {
                            return AppointmentItem.FromEvent(version ?? "1.0", Block(calendar, j));
                        }
                    }
                    break;
                }
            }
            throw new COMException("The file \"" + path + "\" holds no contact (vCard) and no appointment (vCalendar event).", OutlookStore.E_FAIL);
        }

        /// <summary>The properties between BEGIN at index start and its matching END, both excluded.</summary>
        internal static List<VLine> Block(List<VLine> lines, int start)
        {
            var block = new List<VLine>();
            int depth = 0;
            for (int i = start + 1; i < lines.Count; i++)
            {
                if (lines[i].Name == "BEGIN") depth++;
                if (lines[i].Name == "END")
                {
                    if (depth == 0) break;
                    depth--;
                }
                block.Add(lines[i]);
            }
            return block;
        }

        /// <summary>Reads the file and unfolds it: a line starting with a space or tab continues the
        /// one before, and so does the line after a quoted-printable soft break ("=" at the end).</summary>
        internal static List<VLine> Read(string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            string[] physical = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var lines = new List<VLine>();
            VLine current = null;
            foreach (string p in physical)
            {
                if (current != null && current.IsQuotedPrintable && current.Text.EndsWith("=", StringComparison.Ordinal))
                {
                    current.Raw.Add(p);
                    current.Text = current.Text.Substring(0, current.Text.Length - 1) + p;
                    current.Split();
                    continue;
                }
                if (current != null && p.Length > 0 && (p[0] == ' ' || p[0] == '\t'))
                {
                    current.Raw.Add(p);
                    current.Text += p.Substring(1);
                    current.Split();
                    continue;
                }
                if (p.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }
                current = new VLine { Text = p };
                current.Raw.Add(p);
                current.Split();
                lines.Add(current);
            }
            return lines;
        }

        internal static void Write(string path, List<string> lines)
        {
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// One text property. vCard 2.1 and vCalendar 1.0 (oldVersion) escape ';' and carry anything
        /// beyond printable ASCII as quoted-printable UTF-8, as Outlook does; the newer versions use
        /// backslash escapes in plain UTF-8.
        /// </summary>
        internal static string Property(string name, string value, bool oldVersion)
        {
            return EscapedProperty(name, Escape(value, oldVersion), oldVersion);
        }

        /// <summary>The escapes of one text value (or one component of a structured value such as N).</summary>
        internal static string Escape(string value, bool oldVersion)
        {
            value = value ?? string.Empty;
            if (oldVersion)
            {
                return value.Replace(";", "\\;");
            }
            return value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        /// <summary>A property whose value is escaped already.</summary>
        internal static string EscapedProperty(string name, string escaped, bool oldVersion)
        {
            bool plain = true;
            foreach (char c in escaped)
            {
                if (c < 0x20 || c > 0x7E) { plain = false; break; }
            }
            if (!oldVersion || (plain && !escaped.EndsWith(" ", StringComparison.Ordinal)))
            {
                return name + ":" + escaped;
            }
            var sb = new StringBuilder(name + ";ENCODING=QUOTED-PRINTABLE;CHARSET=UTF-8:");
            int lineLength = sb.Length;
            byte[] bytes = Encoding.UTF8.GetBytes(escaped);
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                string token = (b >= 33 && b <= 126 && b != (byte)'=') || (b == (byte)' ' && i < bytes.Length - 1)
                    ? ((char)b).ToString()
                    : "=" + b.ToString("X2");
                if (lineLength + token.Length > 75)
                {
                    sb.Append("=\r\n");
                    lineLength = 0;
                }
                sb.Append(token);
                lineLength += token.Length;
            }
            return sb.ToString();
        }

        /// <summary>The components of a structured value (such as N), split on unescaped ';' and each unescaped.</summary>
        internal static List<string> Components(string decoded, bool oldVersion)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < decoded.Length; i++)
            {
                if (decoded[i] == '\\' && i + 1 < decoded.Length)
                {
                    current.Append(decoded, i, 2);
                    i++;
                }
                else if (decoded[i] == ';')
                {
                    parts.Add(Unescape(current.ToString(), oldVersion));
                    current.Clear();
                }
                else
                {
                    current.Append(decoded[i]);
                }
            }
            parts.Add(Unescape(current.ToString(), oldVersion));
            return parts;
        }

        internal static byte[] DecodeQuotedPrintable(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '=' && i + 2 < value.Length && IsHex(value[i + 1]) && IsHex(value[i + 2]))
                {
                    bytes.Add(byte.Parse(value.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 2;
                }
                else if (c == '=' && i == value.Length - 1)
                {
                    // a soft break left at the very end
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString()));
                }
            }
            return bytes.ToArray();
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        internal static string Unescape(string value, bool oldVersion)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char n = value[i + 1];
                    if (n == ';') { sb.Append(';'); i++; continue; }
                    if (!oldVersion)
                    {
                        if (n == '\\' || n == ',') { sb.Append(n); i++; continue; }
                        if (n == 'n' || n == 'N') { sb.Append("\r\n"); i++; continue; }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A DTSTART/DTEND value as UTC: "...Z" is UTC, a date alone (dateOnly) is local midnight, a
        /// time without Z is in the TZID zone when this machine knows it and local otherwise.
        /// </summary>
        internal static DateTime ParseTime(VLine line, out bool dateOnly)
        {
            string v = line.RawValue.Trim();
            dateOnly = false;
            TimeZoneInfo zone = TimeZoneInfo.Local;
            string tzid = line.ParamValue("TZID");
            if (!string.IsNullOrEmpty(tzid))
            {
                try { zone = TimeZoneInfo.FindSystemTimeZoneById(tzid); }
                catch (Exception) { zone = TimeZoneInfo.Local; }
            }
            string[] formats = { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" };
            bool utc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc) v = v.Substring(0, v.Length - 1);
            DateTime t;
            if (!DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                throw new COMException("The time \"" + line.RawValue + "\" can't be read.", OutlookStore.E_FAIL);
            }
            dateOnly = v.Length == 8;
            if (utc)
            {
                return DateTime.SpecifyKind(t, DateTimeKind.Utc);
            }
            t = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
            try
            {
                return TimeZoneInfo.ConvertTimeToUtc(t, zone);
            }
            catch (ArgumentException)
            {
                // a local time skipped by a daylight-saving change
                return DateTime.SpecifyKind(t - zone.BaseUtcOffset, DateTimeKind.Utc);
            }
        }

        /// <summary>An iCalendar DURATION such as "PT1H30M", "P1D" or "-P1W".</summary>
        internal static TimeSpan? ParseDuration(string value)
        {
            Match m = Regex.Match(value.Trim(), @"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            Func<int, int> n = g => m.Groups[g].Success ? int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : 0;
            var span = new TimeSpan(n(2) * 7 + n(3), n(4), n(5), n(6));
            return m.Groups[1].Value == "-" ? -span : span;
        }

        internal static string FormatTime(DateTime utc)
        {
            return utc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
        }
    }
}
