/*
 * Feeds LicenseBarcode.Parse the text a licence barcode yields: a fixed header, then one element
 * per line led by a three-letter code. The tests check the driver fields it fills, its fallbacks,
 * and when it returns no licence at all.
 */
using System;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class LicenseBarcodeTests
    {
        /// <summary>
        /// The shared header; each test appends its element lines to it.
        /// </summary>
        const string Header = "@\n\u001e\rANSI 636000090002DL00410278ZV03190008DL";

        [Fact]
        public void A_licence_barcode_fills_the_driver_fields()
        {
            // Dates here are month-day-year. DAH is appended to the street after a space, and the
            // nine-digit DAK keeps only its first five digits as the ZIP code.
            LicenseData d = LicenseBarcode.Parse(Header + "DAQT64235789\n" +
                "DCSSAMPLE\nDACMICHAEL\nDADJOHN\nDBB06061986\nDBA12102024\n" +
                "DAG2300 WEST BROAD STREET\nDAHAPT 4\nDAIRICHMOND\nDAJVA\nDAK232690000\nDCGUSA\n");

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

        [Fact]
        public void A_card_that_leaves_elements_out_falls_back_to_the_full_name_and_year_first_dates()
        {
            // No DCS/DAC: the names come from DAA; a Canadian card writes its dates year first; DAH is NONE.
            LicenseData d = LicenseBarcode.Parse(Header + "DAQX1234\nDAASMITH,JOHN,PAUL\n" +
                "DBB19900102\nDAG1 KING ST\nDAHNONE\nDAIOTTAWA\nDAJON\nDAKK1A 0B1\nDCGCAN\n");

            Assert.Equal("SMITH", d.LastName);
            Assert.Equal("JOHN", d.FirstName);
            Assert.Equal("1 KING ST", d.Address);
            Assert.Equal("K1A 0B1", d.ZipCode);
            Assert.Equal(new DateTime(1990, 1, 2), d.DateOfBirth);
            Assert.Null(d.Expires);
            // A street holding the header's word is still an element.
            Assert.Equal("9 TRANSIT RD", LicenseBarcode.Parse(Header + "DAQX1234\nDCSSMITH\nDAG9 TRANSIT RD\n").Address);
        }

        [Fact]
        public void Text_with_neither_a_family_name_nor_a_licence_number_is_no_licence()
        {
            // Without a family name or a licence number, Parse returns null even though other
            // elements are present.
            Assert.Null(LicenseBarcode.Parse(Header + "DACMICHAEL\nDAIRICHMOND\n"));
        }
    }
}
