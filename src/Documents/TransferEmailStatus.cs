/*
 * The emailing status of each ticket-transfer PDF, kept per user beside the program's other files
 * in the application data folder. A sent file lies in the Sent folder under the transfer folder;
 * MarkSent moves it there and MarkNotSent moves it back to the folder it came from. Load, change
 * and Save the whole list; a missing or unreadable file reads as no records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace OBLEBEX.Documents
{
    internal sealed class TransferEmailRecord
    {
        /// <summary>Full path of the PDF, changed when the file moves.</summary>
        public string File { get; set; }
        /// <summary>Shown in the Status column; it starts with Sent, Draft or Opened for those states.</summary>
        public string StatusText { get; set; }
        /// <summary>The Gmail draft waiting to be sent, if any.</summary>
        public string DraftId { get; set; }
        /// <summary>When the message was opened in Outlook, in UTC, and with which subject.</summary>
        public DateTime? OutlookOpened { get; set; }
        public string OutlookSubject { get; set; }
        /// <summary>Where the file was before it was moved into Sent.</summary>
        public string From { get; set; }
    }

    internal static class TransferEmailStatus
    {
        static string StorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "ObleBex", "transfer-emails.json"); }
        }

        static string SentFolder()
        {
            return Path.Combine(TicketTransferFile.Folder(), "Sent");
        }

        public static List<TransferEmailRecord> Load()
        {
            try
            {
                if (!System.IO.File.Exists(StorePath)) return new List<TransferEmailRecord>();
                return new JavaScriptSerializer().Deserialize<List<TransferEmailRecord>>(System.IO.File.ReadAllText(StorePath, Encoding.UTF8))
                       ?? new List<TransferEmailRecord>();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return new List<TransferEmailRecord>();
            }
        }

        public static void Save(List<TransferEmailRecord> records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            System.IO.File.WriteAllText(StorePath, new JavaScriptSerializer().Serialize(records), Encoding.UTF8);
        }

        public static bool IsInSentFolder(string path)
        {
            string sent = Path.GetFullPath(SentFolder()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(sent, StringComparison.OrdinalIgnoreCase);
        }

        public static TransferEmailRecord Find(List<TransferEmailRecord> records, string path)
        {
            return records.FirstOrDefault(r => string.Equals(r.File, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The files of the records whose email shows among the sent subjects: the same subject as
        /// opened, or a subject holding the file's ticket number.
        /// </summary>
        public static IEnumerable<string> SentFromOutlook(List<TransferEmailRecord> records, List<string> sentSubjects,
                                                          Func<string, string> ticketNumberOf)
        {
            foreach (TransferEmailRecord r in records)
            {
                string number = ticketNumberOf(r.File);
                if (sentSubjects.Any(s => string.Equals(s.Trim(), (r.OutlookSubject ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                                       || (!string.IsNullOrWhiteSpace(number) && s.IndexOf(number, StringComparison.OrdinalIgnoreCase) >= 0)))
                    yield return r.File;
            }
        }

        /// <summary>Moves the file into the Sent folder (a free name there) and records it as sent.</summary>
        public static void MarkSent(List<TransferEmailRecord> records, string path)
        {
            TransferEmailRecord record = Find(records, path) ?? new TransferEmailRecord { File = path };
            if (!IsInSentFolder(path))
            {
                record.From = Path.GetFullPath(path);
                record.File = Move(path, Path.Combine(SentFolder(), Path.GetFileName(path)));
            }
            record.StatusText = "Sent " + DateTime.Now.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture);
            record.DraftId = null;
            record.OutlookOpened = null;
            if (!records.Contains(record)) records.Add(record);
        }

        /// <summary>
        /// Moves the file out of the Sent folder, back to where it came from (or into the day
        /// folder of its date), and records it as not emailed.
        /// </summary>
        public static void MarkNotSent(List<TransferEmailRecord> records, string path)
        {
            TransferEmailRecord record = Find(records, path) ?? new TransferEmailRecord { File = path };
            if (IsInSentFolder(path))
            {
                string back = record.From ?? Path.Combine(TicketTransferFile.Folder(),
                    System.IO.File.GetLastWriteTime(path).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Path.GetFileName(path));
                record.File = Move(path, back);
                record.From = null;
            }
            record.StatusText = "Not emailed";
            record.DraftId = null;
            record.OutlookOpened = null;
            if (!records.Contains(record)) records.Add(record);
        }

        /// <summary>Moves the file to the wanted path, or with " 2", " 3" and so on after its name while that is taken.</summary>
        static string Move(string path, string wanted)
        {
            string folder = Path.GetDirectoryName(wanted);
            Directory.CreateDirectory(folder);
            string target = wanted;
            for (int n = 2; System.IO.File.Exists(target); n++)
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(wanted) + " " + n + Path.GetExtension(wanted));
            System.IO.File.Move(path, target);
            return target;
        }
    }
}
