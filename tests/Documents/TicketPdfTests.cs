/*
 * Fills the ticket letter template from one ticket's driver and issuer fields, together with a
 * fixed letter date. It writes the PDF bytes to a new uniquely named file, then reads the text
 * back to check that the heading, name, ticket number, city line and date are all in the letter.
 */
using System;
using System.IO;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class TicketPdfTests
    {
        [Fact]
        public void A_ticket_letter_is_made_from_the_template()
        {
            Program.SetFolderNames();
            var ticket = new Ticket
            {
                TicketNumber = "70412293", DriverName = "Maria Lopez", DriversLicenseNo = "L123-4567-8901",
                DriverAddress = "12 Elm Street", DriverCity = "Evanston", DriverState = "IL", DriverZipCode = "60201",
                IssuedBy = "Village of Oak Park",
            };
            string path = Path.Combine(MadeFiles.Folder, Guid.NewGuid().ToString("N") + ".pdf");
            Directory.CreateDirectory(MadeFiles.Folder);

            File.WriteAllBytes(path, TicketPdf.Create(ticket, TicketPdf.TemplatePath(), new DateTime(2026, 3, 20)));

            string text = TicketReader.ReadText(path, 1, true);
            Assert.Contains("Ticket Number is", text);
            Assert.Contains("Maria Lopez", text);
            Assert.Contains("70412293", text);
            // City, state and ZIP must come out joined on one line as city, comma, state, space,
            // ZIP.
            Assert.Contains("Evanston, IL 60201", text);
            Assert.Contains("March 20, 2026", text);
        }
    }
}
