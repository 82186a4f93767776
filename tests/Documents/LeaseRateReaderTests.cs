/*
 * Makes a one-page signed lease PDF and checks that LeaseRateReader.Read returns the weekly
 * payment as a decimal and gives back, through its out parameter, text containing the amount.
 */
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class LeaseRateReaderTests
    {
        [Fact]
        public void The_weekly_rate_is_read_off_a_signed_lease()
        {
            string path = MadeFiles.Pdf(new[]
            {
                "MOTOR VEHICLE LEASE",
                "Lessee: Maria Lopez",
                "Plate No. 76381HH",
                "Weekly Lease Payment $325.00",
                "Lessee signature: Maria Lopez",
            });

            Assert.Equal(325.00m, LeaseRateReader.Read(path, null, out string found));
            Assert.Contains("325.00", found);
        }
    }
}
