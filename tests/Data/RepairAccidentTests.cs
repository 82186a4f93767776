/*
 * Tests repairs, accidents and insurance certificates. Repairs go through add, read, update and
 * delete, including setting mileage back to null. Accidents store extra fields through a string
 * indexer and read them back with typed getters. They carry attached files whose kinds can be
 * changed and leave the open list once closed. Insurance certificates are looked up by lease or by
 * driver and car.
 */
using System;
using System.Linq;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    [Collection("Database")]
    public class RepairAccidentTests
    {
        static readonly DateTime Mon = new DateTime(2026, 6, 1);
        public RepairAccidentTests() { Db.ClearAll(); }

        [Fact]
        public void Repairs_are_added_listed_updated_and_deleted()
        {
            var repairs = Db.Store().Repairs;
            int car = Db.Car("AB123");
            int id = repairs.Add(new Repair { CarId = car, RepairDate = Mon, Mileage = 52000, Cost = 420.5m, Comments = "Brakes" });
            Repair r = repairs.GetAll().Single();
            Assert.Equal(420.5m, r.Cost);
            Assert.Equal(52000, r.Mileage);
            // Setting Mileage to null is saved as null, not as zero.
            r.Mileage = null; r.Cost = 400m;
            Assert.True(repairs.Update(r));
            Assert.Null(repairs.GetAll().Single().Mileage);
            Assert.True(repairs.Delete(id));
            Assert.False(repairs.Delete(id));
        }

        [Fact]
        public void Accidents_are_kept_with_their_files()
        {
            var accidents = Db.Store().Accidents;
            int car = Db.Car("AB123"), driver = Db.Driver("Ana", "Diaz");
            Assert.True(accidents.TablesExist());
            var a = new Accident { CarId = car, DriverId = driver, AccidentDate = Mon.AddHours(15) };
            // These fields are set by name and read back with the typed getters Text, Money, Date
            // and Number.
            a["Location"] = "I-90"; a["Deductible"] = 500m; a["RepairIn"] = Mon.AddDays(2); a["DaysOffRoad"] = 4;
            int id = accidents.Add(a);
            // The file is added with an empty kind, and SetFileKind gives it one afterwards.
            int file = accidents.AddFile(id, "", "Accidents/1/photo.jpg", "photo.jpg");
            accidents.AddFile(id, "Police report", "Accidents/1/report.pdf", "report.pdf");
            accidents.SetFileKind(file, "Photo");

            Accident read = accidents.Get(id);
            Assert.Equal("I-90", read.Text("Location"));
            Assert.Equal(500m, read.Money("Deductible"));
            Assert.Equal(Mon.AddDays(2), read.Date("RepairIn"));
            Assert.Equal(4, read.Number("DaysOffRoad"));
            Assert.Equal("Ana Diaz", read.DriverName);
            Assert.Equal(2, read.FileCount);
            Assert.True(read.IsOpen);
            Assert.Equal(new[] { "Photo", "Police report" }, accidents.GetFiles(id).Select(f => f.Kind).OrderBy(k => k));

            read.Status = AccidentRepository.Closed; read.ClosedOn = Mon.AddDays(9);
            Assert.True(accidents.Update(read));
            // A closed accident is not returned by GetAll(true).
            Assert.Empty(accidents.GetAll(true));
            accidents.SetLinks(id, 77, null);
            Assert.Equal(77, accidents.Get(id).AccountEntryId);

            // Delete returns two items, one for each of the accident's two files.
            Assert.Equal(2, accidents.Delete(id).Count);
            Assert.Empty(accidents.GetAll(false));
        }

        [Fact]
        public void Insurance_certificates_are_kept_per_lease()
        {
            var insurance = Db.Store().LeaseInsurance;
            Assert.True(insurance.Available());
            // The lease, car and driver ids are plain numbers. The test stores and reads them back
            // without creating those rows.
            int id = insurance.Add(new InsuranceCertificate { LeaseId = 5, CarId = 6, DriverId = 7, FilePath = "Leases/ins.pdf", OriginalName = "ins.pdf" });
            insurance.Add(new InsuranceCertificate { LeaseId = 8, CarId = 6, DriverId = 7, FilePath = "Leases/ins2.pdf" });
            Assert.Equal(id, insurance.ForLease(5).Single().InsuranceId);
            // Both certificates share driver 7 and car 6, so both come back even though their
            // leases differ.
            Assert.Equal(2, insurance.ForDriverAndCar(7, 6).Count);
            insurance.Remove(id);
            Assert.Empty(insurance.ForLease(5));
        }
    }
}
