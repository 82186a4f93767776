/*
 * What LicenseBarcode.Parse reads off a driver's licence: the fields the driver form fills in.
 */
using System;

namespace OBLEBEX.Documents
{
    /// <summary>A field the card leaves out, or marks "NONE" or "unavl", stays null.</summary>
    internal sealed class LicenseData
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string LicenseNo { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? Expires { get; set; }
        public string IssuedBy { get; set; }
    }
}
