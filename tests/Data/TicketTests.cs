/*
 * Covers the ticket store end to end. It adds a ticket, attaches a document path, lists the ticket
 * with the driver's name and plate joined in, and deletes it. It also tests the lookups that tie a
 * car and a moment to the driver, car or lease in charge, including leases already moved to the
 * archive. Each test starts from an emptied database.
 */
using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class TicketTests
    {
        /// <summary>
        /// A fixed midnight that the tests offset by hours, days and years.
        /// </summary>
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public TicketTests() { Db.ClearAll(); }

        [Fact]
        public void Tickets_are_added_listed_given_a_document_and_deleted()
        {
            var tickets = Db.Store().Tickets;
            int car = Db.Car("AB123"), driver = Db.Driver("Ana", "Diaz");
            int id = tickets.Add(new Ticket { CarId = car, DriverId = driver, TicketNumber = "N-1", TicketType = "Parking", TicketDateTime = Mon.AddHours(9.5), Place = "Main St" });
            tickets.SetDocumentPath(id, "Tickets/N-1.pdf");

            Ticket t = tickets.GetAll().Single();
            Assert.Equal("N-1", t.TicketNumber);
            Assert.Equal(Mon.AddHours(9.5), t.TicketDateTime);
            Assert.Equal("Ana Diaz", t.DriverName);
            Assert.Equal("AB123", t.PlateNo);
            Assert.Equal("Tickets/N-1.pdf", t.DocumentPath);

            Assert.True(tickets.Delete(id));
            Assert.Empty(tickets.GetAll());
        }

        [Fact]
        public void The_driver_who_had_the_car_is_found_in_current_and_archived_leases()
        {
            var store = Db.Store();
            int car = Db.Car("AB123"), ana = Db.Driver("Ana", "Diaz"), bo = Db.Driver("Bo", "Li");
            int old = Db.Lease(car, ana, Mon.AddYears(-1), Mon.AddYears(-1).AddDays(20));
            // Archiving what is due before six months back moves the year-old lease out of the
            // current leases, so the lookups that follow must search the archive as well.
            store.LeaseArchive.ArchiveDue(Mon.AddMonths(-6));
            int now = store.Leases.Add(new Lease { CarId = car, DriverId = bo, LeaseRate = 300m, StartDate = Mon, EndDate = Mon.AddDays(30), StartTime = new TimeSpan(12, 0, 0) });

            DriverAtTime then = store.Tickets.DriverLeasing(car, Mon.AddYears(-1).AddDays(3));
            Assert.Equal(ana, then.DriverId);
            Assert.Equal(old, then.LeaseId);
            Assert.Equal(bo, store.Tickets.DriverLeasing(car, Mon.AddDays(2)).DriverId);
            // Ten in the morning is on the new lease's first day but before its noon start time,
            // so the car still counts as with the earlier driver and the answer is flagged Parked.
            DriverAtTime parked = store.Tickets.DriverLeasing(car, Mon.AddHours(10));          // before the new lease's start time
            Assert.Equal(ana, parked.DriverId);
            Assert.True(parked.Parked);
            Assert.Equal(car, store.Tickets.CarLeasedBy(ana, Mon.AddYears(-1).AddDays(3)));
            // Ana has no lease covering Mon, so no car is found for her.
            Assert.Null(store.Tickets.CarLeasedBy(ana, Mon));
            // LeaseFor needs both driver and car to match a lease covering the moment; five days
            // in falls within Bo's thirty-day lease.
            Assert.Equal(now, store.Tickets.LeaseFor(bo, car, Mon.AddDays(5)));
        }
    }
}
