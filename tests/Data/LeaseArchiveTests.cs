/*
 * Tests archiving of old leases. Leases ending before a cutoff are counted, moved into an archive
 * and removed from the live lease list, and one of them is then restored under its original id.
 * The day archiving was last offered is stored on the company row and needs that row to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class LeaseArchiveTests
    {
        public LeaseArchiveTests() { Db.ClearAll(); }

        [Fact]
        public void Old_leases_are_archived_and_one_is_restored()
        {
            var store = Db.Store();
            var archive = store.LeaseArchive;
            int car = Db.Car("AB123"), driver = Db.Driver("Ana", "Diaz");
            int old1 = Db.Lease(car, driver, new DateTime(2025, 1, 6), new DateTime(2025, 2, 2));
            int old2 = Db.Lease(car, driver, new DateTime(2025, 3, 3), new DateTime(2025, 3, 30), 300.25m);
            int recent = Db.Lease(car, driver, new DateTime(2026, 6, 1), new DateTime(2026, 6, 28));
            // The two earlier leases end before the cutoff and the recent one does not, which
            // gives the count of 2.
            DateTime cutoff = LeaseArchive.Cutoff(new DateTime(2026, 1, 1));

            Assert.True(archive.Available());
            Assert.Equal(2, archive.CountDue(cutoff));
            Assert.Equal(2, archive.ArchiveDue(cutoff));
            // A second run finds nothing, so leases are not archived twice.
            Assert.Equal(0, archive.ArchiveDue(cutoff));                                    // the pooled connection's #due is gone
            Assert.Equal(new[] { recent }, store.Leases.GetLeases().Select(l => l.Lease.LeaseId));
            List<ArchivedLease> archived = archive.GetAll();
            // The archive lists the later lease, old2, first.
            Assert.Equal(new[] { old2, old1 }, archived.Select(a => a.LeaseId));
            Assert.Equal(300.25m, archived[0].LeaseRate);

            Assert.True(archive.Restore(old2));
            // The restored lease comes back under its own id with the same rate.
            Assert.Equal(300.25m, store.Leases.Get(old2).LeaseRate);                         // back under its own id
            Assert.Equal(new[] { old1 }, archive.GetAll().Select(a => a.LeaseId));
            // A new lease still gets an id above the most recent one, so restoring under an old id
            // does not disturb id numbering.
            Assert.True(Db.Lease(car, driver, new DateTime(2026, 8, 3), new DateTime(2026, 8, 30)) > recent);
        }

        [Fact]
        public void The_last_asked_day_is_kept_on_the_company()
        {
            var store = Db.Store();
            // With no company row, LastAsked is null.
            Assert.Null(store.LeaseArchive.LastAsked());
            store.Table(Tables.Company).Add(new Dictionary<string, object> { { "CompanyName", "Acme" } });
            store.LeaseArchive.SetLastAsked(new DateTime(2026, 3, 1, 15, 0, 0));
            // The time of day is dropped, so only the date is kept.
            Assert.Equal(new DateTime(2026, 3, 1), store.LeaseArchive.LastAsked());
        }
    }
}
