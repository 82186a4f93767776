using System;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class LicenseBarcodeTests
    {
        const string Card =
            "@\n\u001e\rANSI 636000090002DL00410278ZV03190008DLDAQT64235789\n" +
            "DCSSAMPLE\nDACMICHAEL\nDADJOHN\nDBD06062016\nDBB06061986\nDBA12102024\n" +
            "DAG2300 WEST BROAD STREET\nDAHAPT 4\nDAIRICHMOND\nDAJVA\nDAK232690000\nDCGUSA\n";

        [Fact]
        public void Parse_fills_the_driver_fields()
        {
            LicenseData d = LicenseBarcode.Parse(Card);
            Assert.Equal("SAMPLE", d.LastName);
            Assert.Equal("MICHAEL", d.FirstName);
            Assert.Equal("T64235789", d.LicenseNo);
            Assert.Equal("2300 WEST BROAD STREET APT 4", d.Address);
            Assert.Equal("RICHMOND", d.City);
            Assert.Equal("VA", d.State);
            Assert.Equal("23269", d.ZipCode);
            Assert.Equal(new DateTime(1986, 6, 6), d.DateOfBirth);
            Assert.Equal(new DateTime(2024, 12, 10), d.Expires);
        }
    }
}
