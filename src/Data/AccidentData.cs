/*
 * Holds plain data for the accident and ticket screens, a ticket with its driver and car details
 * and a driver's lease at a given time. No queries or rules are defined here.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    internal sealed class Ticket
    {
        public int TicketId { get; set; }
        public int DriverId { get; set; }
        public int CarId { get; set; }
        public string TicketNumber { get; set; }
        public string TicketType { get; set; }
        public DateTime TicketDateTime { get; set; }
        public string Place { get; set; }
        public string DocumentPath { get; set; }
        public string IssuedBy { get; set; }

        /// <summary>
        /// These fields describe the ticket's driver and car for display, next to the ids above.
        /// </summary>
        public string DriverName { get; set; }
        public string CarText { get; set; }
        public string PlateNo { get; set; }
        public string CarYear { get; set; }
        public string CarMake { get; set; }
        public string CarModel { get; set; }
        public string CarColor { get; set; }
        public string CarVin { get; set; }
        public string DriverAddress { get; set; }
        public string DriverCity { get; set; }
        public string DriverState { get; set; }
        public string DriverZipCode { get; set; }
        public string DriverPhone { get; set; }
        public string DriversLicenseNo { get; set; }
    }

    internal sealed class DriverAtTime
    {
        public int DriverId { get; set; }
        public int LeaseId { get; set; }
        public DateTime LeaseStart { get; set; }
        public DateTime LeaseEnd { get; set; }
        /// <summary>
        /// Null when no time is recorded.
        /// </summary>
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? ReturnTime { get; set; }
        public bool Parked { get; set; }
        /// <summary>
        /// Getter-only and created with the object, so it is never null. Callers add to it instead
        /// of replacing it.
        /// </summary>
        public List<DriverAtTime> SameDay { get; } = new List<DriverAtTime>();
    }
}
