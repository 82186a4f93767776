/*
 * Tests the bookkeeping for emailed ticket-transfer PDFs and the Outlook sender. The first test
 * points the documents folder and the XDG config folder at a fresh temp folder, then restores both
 * afterwards. It checks that marking a dated PDF sent moves it into Sent under a free name and
 * records the status, and that marking it not sent moves it back. The other tests check which
 * records Outlook sent-item subjects account for, and that a failed send surfaces as
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class EmailTests
    {
        [Fact]
        public void A_transfer_file_marked_sent_and_not_sent_moves_there_and_back()
        {
            string temp = Path.Combine(Path.GetTempPath(), "oblebex-mail-" + Guid.NewGuid().ToString("N"));
            // The old values are saved so the finally block can restore them; otherwise later
            // tests in the same process would see the temp paths.
            string oldDocuments = Environment.GetEnvironmentVariable("OBLEBEX_DOCUMENTS");
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The transfer folder and the per-user status file both go under the temp folder.
            Environment.SetEnvironmentVariable("OBLEBEX_DOCUMENTS", temp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
            try
            {
                string root = TicketTransferFile.Folder();
                string day = Path.Combine(root, "2026-01-05");
                Directory.CreateDirectory(day);
                Directory.CreateDirectory(Path.Combine(root, "Sent"));
                string pdf = Path.Combine(day, "123 Smith.pdf");
                File.WriteAllText(pdf, "new");
                // A file with the same name already sits in Sent, so the move has to find a free
                // name, which turns out to be "123 Smith 2.pdf".
                File.WriteAllText(Path.Combine(root, "Sent", "123 Smith.pdf"), "sent before");

                List<TransferEmailRecord> records = TransferEmailStatus.Load();
                TransferEmailStatus.MarkSent(records, pdf);
                TransferEmailStatus.Save(records);

                string sent = Path.Combine(root, "Sent", "123 Smith 2.pdf");
                Assert.False(File.Exists(pdf));
                Assert.Equal("new", File.ReadAllText(sent));
                Assert.True(TransferEmailStatus.IsInSentFolder(sent));
                // Reloading from the status file shows that Save persisted the sent status, not
                // just the in-memory list.
                records = TransferEmailStatus.Load();
                Assert.StartsWith("Sent ", TransferEmailStatus.Find(records, sent).StatusText);

                TransferEmailStatus.MarkNotSent(records, sent);
                TransferEmailStatus.Save(records);

                // Marking not sent returns the file to its original day folder with its content
                // intact, and the status reverts to "Not emailed".
                Assert.Equal("new", File.ReadAllText(pdf));
                Assert.False(TransferEmailStatus.IsInSentFolder(pdf));
                Assert.Equal("Not emailed", TransferEmailStatus.Find(TransferEmailStatus.Load(), pdf).StatusText);
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBLEBEX_DOCUMENTS", oldDocuments);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                // Deletes the temp folder along with the moved files and the status file.
                Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void Outlook_sent_items_match_by_subject_or_ticket_number()
        {
            var records = new List<TransferEmailRecord>
            {
                new TransferEmailRecord { File = "/t/111 A.pdf", OutlookSubject = "Ticket transfer" },
                new TransferEmailRecord { File = "/t/222 B.pdf", OutlookSubject = "Ticket 222" },
                new TransferEmailRecord { File = "/t/333 C.pdf", OutlookSubject = "Ticket 333" },
            };
            // The first subject differs from record 111's only in case and a trailing space, so
            // subjects match ignoring both. "RE: notice 222" matches no subject but contains 222,
            // the number the given function takes from the file name before the first space.
            // Record 333 matches neither and is left out.
            var sent = TransferEmailStatus.SentFromOutlook(records, new List<string> { "ticket transfer ", "RE: notice 222" },
                                                           f => Path.GetFileNameWithoutExtension(f).Split(' ')[0]);
            Assert.Equal(new[] { "/t/111 A.pdf", "/t/222 B.pdf" }, sent);
        }

        [Fact]
        public void Send_reports_an_unreachable_Outlook_as_InvalidOperationException()
        {
            // The attachment doesn't exist, so even a working Outlook stops before sending.
            Assert.Throws<InvalidOperationException>(() =>
                OutlookMail.Send("driver@example.com", "Invoice 1", "Hi", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf")));
        }
    }
}
