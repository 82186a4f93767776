/*
 * Tests the lease repository. It covers adding, reading, updating and listing leases, and refusing
 * overlapping bookings of one car. It also covers deleting a lease with its links and car status
 * listings. Date checks show that one lease may end on the same day another starts on the same
 * car, but the leases may not overlap by more.
 */
using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class LeaseTests
    {
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public LeaseTests() { Db.ClearAll(); }

        [Fact]
        public void A_lease_is_added_read_updated_and_listed()
        {
            var leases = Db.Store().Leases;
            int car = Db.Car("AB123"), driver = Db.Driver("Ana", "Diaz");
            int id = leases.Add(new Lease
            {
                CarId = car, DriverId = driver, LeaseRate = 350.5m, StartDate = Mon, EndDate = Mon.AddDays(27),
                StartTime = new TimeSpan(9, 30, 0), StartMileage = "12000", NoDeductibleFee = 25m
            });
            Lease lease = leases.Get(id);
            Assert.Equal(350.5m, lease.LeaseRate);
            Assert.Equal(Mon.AddDays(27), lease.EndDate);
            Assert.Equal(new TimeSpan(9, 30, 0), lease.StartTime);
            Assert.Null(lease.ReturnTime);
            Assert.Equal(25m, lease.NoDeductibleFee);
            // The lease's start mileage is also written to the car's Mileage.
            Assert.Equal("12000", Db.Scalar("SELECT Mileage FROM dbo.Cars WHERE CarId = " + car));

            lease.LeaseRate = 400m; lease.ReturnTime = new TimeSpan(17, 0, 0);
            leases.Update(lease);
            // SetLeaseRate runs after Update, so the list shows 410, not the 400 just saved.
            leases.SetLeaseRate(id, 410m);
            LeaseListRow row = leases.GetLeases().Single();
            Assert.Equal(410m, row.Lease.LeaseRate);
            Assert.Equal(new TimeSpan(17, 0, 0), row.Lease.ReturnTime);
            Assert.Contains("Ana Diaz", row.DriverText);
        }

        [Fact]
        public void A_car_already_booked_for_those_days_is_refused()
        {
            var leases = Db.Store().Leases;
            int car = Db.Car("AB123"), ana = Db.Driver("Ana", "Diaz"), bo = Db.Driver("Bo", "Li");
            Db.Lease(car, ana, Mon, Mon.AddDays(13));
            // The first booking runs to day 13, so a second lease starting on day 7 overlaps it
            // and is refused. The message names the plate and the current driver.
            var ex = Assert.Throws<InvalidOperationException>(() => Db.Lease(car, bo, Mon.AddDays(7), Mon.AddDays(20)));
            Assert.StartsWith("AB123 is still leased to Ana Diaz", ex.Message);

            // The new lease starts on the last day of the first one, and this is accepted.
            int later = Db.Lease(car, bo, Mon.AddDays(13), Mon.AddDays(20));               // starts the day the first ends
            // A start on day 10 would overlap the first lease's days 10 to 13.
            Assert.Throws<InvalidOperationException>(() => leases.SetDates(later, Mon.AddDays(10), Mon.AddDays(20), null, null));
            // Moving the start to day 14 is allowed. The call returns 0 here and saves the new end
            // date.
            Assert.Equal(0, leases.SetDates(later, Mon.AddDays(14), Mon.AddDays(30), null, new TimeSpan(8, 0, 0)));
            Assert.Equal(Mon.AddDays(30), leases.Get(later).EndDate);
            // This lease ends on day 14, the later lease's current start day, and is accepted.
            Db.Lease(car, Db.Driver("Cy", "Ng"), Mon.AddDays(13), Mon.AddDays(14));   // the day before the later lease's start
            // Starting on day 13 would now overlap the lease added just above, so the change is
            // refused.
            Assert.Throws<InvalidOperationException>(() => leases.SetDates(later, Mon.AddDays(13), Mon.AddDays(30), null, null));
            // An id with no lease also throws instead of returning a count.
            Assert.Throws<InvalidOperationException>(() => leases.SetDates(later + 100, Mon, Mon, null, null));
        }

        [Fact]
        public void Deleting_a_lease_counts_and_removes_its_links()
        {
            var store = Db.Store();
            int car = Db.Car("AB123"), driver = Db.Driver("Ana", "Diaz");
            int id = Db.Lease(car, driver, Mon, Mon.AddDays(13));
            store.Invoices.CreateFor(id, Mon);
            Db.Scalar("INSERT INTO dbo.Tolls (TollDateTime, ChargeDateTime, AmountCharged, LeaseId) VALUES ('20260602', '20260603', 2.5, " + id + ")");

            // The counts are read before deleting, so they show what the delete will affect.
            store.Leases.CountLinked(id, out int invoices, out int tolls);
            Assert.Equal(1, invoices);
            Assert.Equal(1, tolls);
            Assert.True(store.Leases.Delete(id));
            Assert.False(store.Leases.Delete(id));
            Assert.Equal(0, (int)Db.Scalar("SELECT COUNT(*) FROM dbo.Invoices"));
            // The delete removes the lease's invoices, but the toll row stays with its LeaseId
            // cleared.
            Assert.True(Db.Scalar("SELECT LeaseId FROM dbo.Tolls") is DBNull);
        }

        [Fact]
        public void Cars_show_their_lease_status_active_flag_and_idle_reason()
        {
            var leases = Db.Store().Leases;
            int leased = Db.Car("B2"), free = Db.Car("A1", null), driver = Db.Driver("Ana", "Diaz");
            Db.Car("C3", false);
            // The lease runs from three days before today to ten days after, so it is current
            // today.
            Db.Lease(leased, driver, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(10));

            var status = leases.CarLeaseStatuses(DateTime.Today);
            Assert.True(status[leased].Leased);
            Assert.Equal("Ana Diaz", status[leased].Driver);
            Assert.False(status[free].HasLease);
            // Cars with Active true come first, then false, then NULL.
            Assert.Equal(new[] { "B2", "C3", "A1" }, leases.GetCars().Select(c => c.PlateNo));   // active first, NULL last
            Assert.True(leases.GetCars().Single(c => c.CarId == free).Active);                  // NULL counts as active

            Assert.True(leases.SetCarActive(free, false));
            Assert.False(leases.SetCarActive(free + 100, false));
            // The reason is trimmed before it is stored.
            leases.SetIdleReason(free, " Repairs ", "engine", new DateTime(2026, 1, 5));
            var idle = leases.GetInactiveCars().Single(c => c.CarId == free);
            Assert.Equal("Repairs", idle.Reason);
            Assert.Equal(new DateTime(2026, 1, 5), idle.Since);
            Assert.Equal("Repairs", leases.CarLeaseStatuses(DateTime.Today)[free].IdleReason);

            // Making the car active again clears its idle reason and removes it from the inactive
            // list.
            leases.SetCarActive(free, true);                                                 // active again: reason cleared
            Assert.True(Db.Scalar("SELECT IdleReason FROM dbo.Cars WHERE CarId = " + free) is DBNull);
            Assert.Equal(new[] { "C3" }, leases.GetInactiveCars().Select(c => c.PlateNo));
        }
    }
}
