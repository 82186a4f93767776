/*
 * Checks the ticket reader on generated files. The same ticket text, rendered once as a PDF and
 * once as a picture, must give the same details. A three-page PDF must split into two tickets,
 * with the middle page kept with the first. A file that is not a PDF must raise the reader's own
 * exception, and plates must compare equal however they are spaced, cased or hyphenated.
 */
using System;
using System.IO;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class TicketReaderTests
    {
        static readonly string[] Ticket =
        {
            "VILLAGE OF OAK PARK",
            "PARKING VIOLATION NOTICE",
            "Ticket No. 70412293",
            "License Plate: ABC 1234",
            "Date: 03/14/2026",
            "Time: 2:35 PM",
            "Location: 1200 Madison St, Oak Park",
            "Violation: Parking in a no parking zone",
        };

        /// <summary>
        /// This is the expected reading of Ticket. The plate loses its space, 2:35 PM becomes
        /// 14:35, the issuer is recased from capitals, and the violation line is classed as a
        /// parking ticket.
        /// </summary>
        static void AssertRead(TicketDetails read)
        {
            Assert.Equal("70412293", read.TicketNumber);
            Assert.Equal("ABC1234", read.PlateNumber);
            // True because the read plate is in the list of known plates that the test passes in.
            Assert.True(read.PlateMatchesACar);
            Assert.Equal(new DateTime(2026, 3, 14), read.Date);
            Assert.Equal(new TimeSpan(14, 35, 0), read.Time);
            Assert.Equal("Village of Oak Park", read.Issuer);
            Assert.Equal("Parking", read.TicketType);
        }

        [Fact]
        public void A_ticket_is_read_from_a_pdf()
        {
            // The first known plate does not match, so the match has to come from the second
            // entry.
            var found = TicketReader.ReadTickets(MadeFiles.Pdf(Ticket), new[] { "XYZ9876", "ABC1234" }, null);

            Assert.Single(found);
            AssertRead(found[0].Details);
            Assert.Equal(1, found[0].Pages[0].Number);
        }

        [Fact]
        public void A_ticket_is_read_from_a_picture()
        {
            var found = TicketReader.ReadTickets(MadeFiles.Picture(Ticket), new[] { "ABC1234" }, null);

            AssertRead(Assert.Single(found).Details);
        }

        [Fact]
        public void A_pdf_with_two_tickets_gives_two()
        {
            // The three pages are a ticket, a page with no ticket number and a second ticket. The
            // middle page has to join the first ticket, which gives it two pages.
            string path = MadeFiles.Pdf(
                new[] { "CITY OF EVANSTON", "Citation No. 55120871", "Plate: 76381HH", "Date: 11/02/2025  Time: 08:10 AM" },
                new[] { "Page 2 of the citation: how to pay" },
                new[] { "CITY OF EVANSTON", "Citation No. 55120904", "Plate: 76381HH", "Date: 11/03/2025  Time: 09:45 AM" });

            // No known plates are passed, so neither ticket's plate can match a car.
            var found = TicketReader.ReadTickets(path, new string[0], null);

            Assert.Equal(2, found.Count);
            Assert.Equal("55120871", found[0].Details.TicketNumber);
            Assert.Equal(2, found[0].Pages.Count);
            Assert.Equal("55120904", found[1].Details.TicketNumber);
            Assert.Equal(new DateTime(2025, 11, 3), found[1].Details.Date);
            Assert.Equal("76381HH", found[1].Details.PlateNumber);
            Assert.False(found[1].Details.PlateMatchesACar);
        }

        [Fact]
        public void A_file_that_is_no_pdf_gives_a_ticket_reader_error()
        {
            string path = Path.Combine(MadeFiles.Folder, Guid.NewGuid().ToString("N") + ".pdf");
            Directory.CreateDirectory(MadeFiles.Folder);
            File.WriteAllText(path, "not a PDF");

            // Text that is not a PDF must surface as TicketReaderException, not as the PDF
            // library's own error.
            Assert.Throws<TicketReaderException>(() => TicketReader.ReadText(path, 4, true));
        }

        [Theory]
        [InlineData("ABC 1234", "abc-1234", true)]
        [InlineData("7O1L", "7011", true)]
        [InlineData("ABC1234", "ABC1235", false)]
        [InlineData("", "", false)]
        public void Plates_match_whatever_way_they_are_written(string car, string read, bool same)
        {
            Assert.Equal(same, TicketReader.SamePlate(car, read));
        }
    }
}
