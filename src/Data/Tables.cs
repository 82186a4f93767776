/*
 * Declares the record layouts for cars, companies and drivers as static TableDefinition values.
 * Each is given a singular name, its table, its key column and a key label, followed by titled
 * Sections of Fields built with the Field factory methods. As static readonly fields, they are
 * built once when Tables is first used, and every reader shares the same instances.
 */
namespace OBLEBEX.Data
{
using System;

/// <summary>
/// The three tables the application works with, described in the one place they
/// are described: what each column is, what it is for, and how it is checked
/// before it is written.
/// </summary>
internal static class Tables
{
    /// <summary>
    /// IdotInspectionExpiry, Active, PlateNo, Year, Make and Model are the columns
    /// InspectionRepository.Expired queries by name, so renaming one here without changing that
    /// query splits the two. Year, Mileage and NumberOfKeys are Text fields, so no number range is
    /// checked for them; PaymentDate is the only Integer field, with bounds 0 and 31 matching its
    /// label, and RateOfInterest alone is given 10 and 4 as its decimal arguments.
    /// </summary>
    public static readonly TableDefinition Cars = new TableDefinition(
        "Car",
        "dbo.Cars",
        "CarId",
        "Car ID",
        new Section(
            "Car details",
            Field.Text("Make", "Make", 100, required: true),
            Field.Text("Model", "Model", 100, required: true),
            Field.Text("Year", "Year", 10),
            Field.Text("Color", "Color", 50),
            Field.Text("VinNo", "VIN number", 100),
            Field.Text("DoorCode", "Door code", 50),
            Field.Text("Mileage", "Mileage", 30),
            Field.Text("NumberOfKeys", "Number of keys", 20),
            Field.Text("PlateNo", "Plate number", 50),
            Field.Text("IpassTag", "I-PASS tag number", 30),
            Field.Date("IdotInspectionExpiry", "IDOT inspection expires"),
            Field.Date("LiveryLicenseExpiry", "Livery licence expires"),
            Field.Bool("Active", "Active", true)),
        new Section(
            "Purchase and finance",
            Field.Date("DateOfPurchase", "Date of purchase"),
            Field.Decimal("PurchasePrice", "Purchase price"),
            Field.Text("PurchasedFrom", "Purchased from", 150),
            Field.Text("FinancedBy", "Financed by", 150),
            Field.Decimal("FinanceAmount", "Finance amount"),
            Field.Decimal("RateOfInterest", "Rate of interest", 10, 4),
            Field.Text("FinanceAccountNumber", "Finance account number", 100),
            Field.Integer("PaymentDate", "Payment day (0-31)", 0, 31),
            Field.Decimal("InstalmentAmount", "Instalment amount")),
        new Section(
            "Registration",
            Field.Picture("RegistrationPicturePath", "Registration picture", 400, "Cars", "Registration")),
        new Section(
            "Livery licence (hard card), front and back",
            Field.Picture("HardCardFrontPicturePath", "Hard card (front) picture", 400, "Cars", "HardCardFront"),
            Field.Picture("HardCardBackPicturePath", "Hard card (back) picture", 400, "Cars", "HardCardBack")));

    /// <summary>
    /// CompanyName, Address, City, State, ZipCode, PhoneNumber, EmailAddress, InvoiceNotes and
    /// NoDeductibleFee are the columns CompanyRepository.Get selects by name. UserName,
    /// WeeklyTollFee, TollFeeEveryWeek and SignaturePath are described here but are not part of
    /// that profile read. CompanyName is the only required field.
    /// </summary>
    public static readonly TableDefinition Company = new TableDefinition(
            "Company",
            "dbo.Company",
            "CompanyId",
            "Company ID",
            new Section(
                "Company",
                Field.Text("CompanyName", "Company name", 200, required: true),
                Field.Text("UserName", "User name", 100),
                Field.Text("PhoneNumber", "Phone number", 30),
                Field.Text("EmailAddress", "Email address", 255)),
            new Section(
                "Address",
                Field.Text("Address", "Address", 250),
                Field.Text("City", "City", 100),
                Field.Text("State", "State", 50),
                Field.Text("ZipCode", "Zip code", 20)),
            new Section(
                "Invoices",
                // Printed on the invoices, so one place to keep it is what stops
                // the invoices disagreeing.
                Field.Text("InvoiceNotes", "Invoice notes", 1000),
                Field.Decimal("WeeklyTollFee", "Weekly toll fee"),
                // Some owners are asked for the toll every week, including a
                // week with no tolls on at all; others only for a week with some.
                Field.Bool("TollFeeEveryWeek", "Toll fee every week (also weeks with no tolls)"),
                // The weekly extra amount for no deductible; NULL when none is
                // charged.
                Field.Decimal("NoDeductibleFee", "No deductible: weekly extra amount")),
            new Section(
                "Signature",
                Field.Picture("SignaturePath", "Signature", 400, "Company", "Signature")));

        /// <summary>
        /// FirstName and LastName are required and are the two columns InspectionRepository.Expired
        /// joins into the driver's name. DateAdded is the only required DateTime field, and
        /// CreatedAt is built with Field.Stamp rather than Field.DateTime.
        /// </summary>
        public static readonly TableDefinition Drivers = new TableDefinition(
    "Driver",
    "dbo.Drivers",
    "DriverId",
    "Driver ID",
    new Section(
        "Driver details",
        Field.Text("FirstName", "First name", 100, required: true),
        Field.Text("LastName", "Last name", 100, required: true),
        Field.Text("Phone", "Phone", 30),
        Field.Text("EmailAddress", "Email address", 255),
        Field.Date("DateOfBirth", "Date of birth"),
        Field.Bool("Active", "Active", true),
        Field.DateTime("DateAdded", "Date added", required: true),
        Field.Stamp("CreatedAt", "Created at")),
    new Section(
        "Address",
        Field.Text("Address", "Address", 250),
        Field.Text("City", "City", 100),
        Field.Text("State", "State", 50),
        Field.Text("ZipCode", "Zip code", 20)),
    new Section(
        "Licences",
        Field.Text("DriversLicenseNo", "Driver's licence no.", 100),
        Field.Date("DriversLicenseExpirationDate", "Driver's licence expiry"),
        Field.Text("ChauffeursLicenseNo", "Chauffeur's licence no.", 100),
        Field.Date("ChauffeursLicenseExpirationDate", "Chauffeur's licence expiry"),
        Field.Picture("DriversLicensePicturePath", "Driver's licence picture", 400, "Drivers", "DriversLicense"),
        Field.Picture("ChauffeursLicensePicturePath", "Chauffeur's licence picture", 400, "Drivers", "ChauffeursLicense")));
    }
}
