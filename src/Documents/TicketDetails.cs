/*
 * Data holders with no behaviour: a FoundTicket ties the TicketDetails read from a scanned file to
 * the ScannedPage list it came from, and each page keeps its text and its JPEG bytes.
 */
using System;
using System.Collections.Generic;

namespace OBLEBEX.Documents
{
    internal sealed class TicketDetails
    {
        public string TicketNumber { get; set; }
        public string PlateNumber { get; set; }
        public bool PlateMatchesACar { get; set; }
        public string Place { get; set; }
        public string City { get; set; }
        public string Issuer { get; set; }
        public string TicketType { get; set; }
        /// <summary>
        /// Null when no value is set; Date and Time are held separately, so either one can be
        /// missing on its own.
        /// </summary>
        public DateTime? Date { get; set; }
        public TimeSpan? Time { get; set; }
        public string Text { get; set; }
    }

    // One ticket found in a scanned file, with its pages.
    internal sealed class FoundTicket
    {
        public TicketDetails Details { get; set; }
        public List<ScannedPage> Pages { get; set; }
        public string Source { get; set; }       // the file that was scanned
        public string CopyPath { get; set; }
    }

    // One page of a scanned file: its number, its text, and the page as JPEG bytes.
    internal sealed class ScannedPage
    {
        public int Number { get; set; }
        public string Text { get; set; }
        public byte[] Jpeg { get; set; }
    }
}
