/*
 * Tests the reader for toll CSV exports, run on temporary files that are deleted in finally
 * blocks. A file with the expected header is split into toll charges and credits, and unusable
 * rows are dropped without error. A file without the needed columns is refused with a
 * FormatException.
 */
using System.Collections.Generic;
using System.IO;
using OBLEBEX.Data;
using Xunit;

namespace OBLEBEX.Tests.Data
{
    public class IpassFileTests
    {
        [Fact]
        public void An_export_splits_into_tolls_and_credits_and_drops_what_it_cannot_use()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "Account Number,TAG ID,Posting Date,Exit Date,License Plate,Collection Type,Amount,Transaction ID,Plaza,Direction",
                "A1,T9,01/05/2026 10:00,01/04/2026 08:30,ABC123,TOLL,\"-$1,234.50\",TX1,Plaza 9,N",
                "A1,,01/06/2026,,,CREDIT,$5.00,TX2,,",
                "A1,T9,01/06/2026,01/06/2026,ABC123,TOLL,$2.00,TX3,,",   // a positive toll is dropped
                "A1,T9,01/06/2026,01/06/2026,ABC123,TOLL,-$2.00,,,",     // no transaction id
                "A1,T9,,,ABC123,TOLL,-$2.00,TX5,,",                      // no date
                "A1,,01/06/2026,,,FEE,-$3.00,TX6,,",                     // a charge that is no toll
            });
            try
            {
                List<Toll> tolls;
                List<TollCredit> credits;
                IpassFile.Read(path, out tolls, out credits);

                Toll toll = Assert.Single(tolls);
                Assert.Equal(1234.50m, toll.AmountCharged);
                // The toll time comes from the Exit Date column and the charge time from the
                // Posting Date column.
                Assert.Equal(new System.DateTime(2026, 1, 4, 8, 30, 0), toll.TollDateTime);
                Assert.Equal(new System.DateTime(2026, 1, 5, 10, 0, 0), toll.ChargeDateTime);
                Assert.Equal("ABC123", toll.PlateNumber);
                Assert.Equal("TX1", toll.TransactionId);

                TollCredit credit = Assert.Single(credits);
                Assert.Equal(5m, credit.Amount);
                Assert.Equal("TX2", credit.TransactionId);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void A_file_without_the_needed_columns_is_refused()
        {
            string path = Path.GetTempFileName();
            // The header lacks the plate and transaction columns, so Read throws FormatException
            // instead of returning empty lists.
            File.WriteAllText(path, "Date,Amount\n01/01/2026,-1.00\n");
            try
            {
                List<Toll> tolls;
                List<TollCredit> credits;
                Assert.Throws<System.FormatException>(() => IpassFile.Read(path, out tolls, out credits));
            }
            finally { File.Delete(path); }
        }
    }
}
