/*
 * The database of the program: every table and column the repositories in src/Data read or write,
 * including the optional ones the code probes with COL_LENGTH and OBJECT_ID, so every probe answers
 * "present". Run it once on a new, empty database (SQL Server's default collation, which ignores
 * case, makes the unique names below case-insensitive).
 * Missing cars, drivers and leases are tolerated by the code, so only SubCategories and
 * AccidentFiles have foreign keys; nothing may point at Leasing, whose rows are archived.
 */

CREATE TABLE dbo.Company (
    CompanyId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    CompanyName nvarchar(200) NOT NULL,
    UserName nvarchar(100) NULL,
    PhoneNumber nvarchar(30) NULL,
    EmailAddress nvarchar(255) NULL,
    Address nvarchar(250) NULL,
    City nvarchar(100) NULL,
    State nvarchar(50) NULL,
    ZipCode nvarchar(20) NULL,
    InvoiceNotes nvarchar(1000) NULL,
    WeeklyTollFee decimal(18, 2) NULL,
    TollFeeEveryWeek bit NULL,
    NoDeductibleFee decimal(18, 2) NULL,
    SignaturePath nvarchar(400) NULL,
    BillingFrom date NULL,
    LeaseArchiveAsked date NULL
);

CREATE TABLE dbo.CompanySettings (
    Name nvarchar(100) NOT NULL PRIMARY KEY,
    Value nvarchar(max) NULL,
    ChangedAt datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);

CREATE TABLE dbo.Cars (
    CarId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    Make nvarchar(100) NOT NULL,
    Model nvarchar(100) NOT NULL,
    [Year] nvarchar(10) NULL,
    Color nvarchar(50) NULL,
    VinNo nvarchar(100) NULL,
    DoorCode nvarchar(50) NULL,
    Mileage nvarchar(30) NULL,
    NumberOfKeys nvarchar(20) NULL,
    PlateNo nvarchar(50) NULL,
    IpassTag nvarchar(30) NULL,
    IdotInspectionExpiry date NULL,
    LiveryLicenseExpiry date NULL,
    Active bit NULL,
    DateOfPurchase date NULL,
    PurchasePrice decimal(18, 2) NULL,
    PurchasedFrom nvarchar(150) NULL,
    FinancedBy nvarchar(150) NULL,
    FinanceAmount decimal(18, 2) NULL,
    RateOfInterest decimal(10, 4) NULL,
    FinanceAccountNumber nvarchar(100) NULL,
    PaymentDate int NULL,
    InstalmentAmount decimal(18, 2) NULL,
    RegistrationPicturePath nvarchar(400) NULL,
    HardCardFrontPicturePath nvarchar(400) NULL,
    HardCardBackPicturePath nvarchar(400) NULL,
    IdleReason nvarchar(40) NULL,
    IdleNote nvarchar(200) NULL,
    IdleSince date NULL,
    IdleSetOn date NULL
);

CREATE TABLE dbo.Drivers (
    DriverId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    FirstName nvarchar(100) NOT NULL,
    LastName nvarchar(100) NOT NULL,
    Phone nvarchar(30) NULL,
    EmailAddress nvarchar(255) NULL,
    DateOfBirth date NULL,
    Active bit NULL,
    DateAdded datetime NOT NULL,
    CreatedAt datetime NOT NULL DEFAULT GETDATE(),
    Address nvarchar(250) NULL,
    City nvarchar(100) NULL,
    State nvarchar(50) NULL,
    ZipCode nvarchar(20) NULL,
    DriversLicenseNo nvarchar(100) NULL,
    DriversLicenseExpirationDate date NULL,
    ChauffeursLicenseNo nvarchar(100) NULL,
    ChauffeursLicenseExpirationDate date NULL,
    DriversLicensePicturePath nvarchar(400) NULL,
    ChauffeursLicensePicturePath nvarchar(400) NULL
);

CREATE TABLE dbo.Leasing (
    LeaseId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    DriverId int NOT NULL,
    CarId int NOT NULL,
    LeaseRate decimal(18, 2) NOT NULL,
    StartDate date NOT NULL,
    EndDate date NOT NULL,
    StartMileage nvarchar(30) NULL,
    StartTime time NULL,
    ReturnTime time NULL,
    DocumentPath nvarchar(400) NULL,
    SignedDocumentPath nvarchar(400) NULL,
    DueAnchor date NULL,
    NoDeductibleFee decimal(18, 2) NULL
);

CREATE TABLE dbo.LeasingArchive (
    LeaseId int NOT NULL PRIMARY KEY,
    DriverId int NOT NULL,
    CarId int NOT NULL,
    LeaseRate decimal(18, 2) NOT NULL,
    StartDate date NOT NULL,
    EndDate date NOT NULL,
    StartMileage nvarchar(30) NULL,
    StartTime time NULL,
    ReturnTime time NULL,
    DocumentPath nvarchar(400) NULL,
    SignedDocumentPath nvarchar(400) NULL,
    DueAnchor date NULL,
    NoDeductibleFee decimal(18, 2) NULL,
    ArchivedOn datetime NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Invoices (
    InvoiceId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    LeaseId int NOT NULL,
    WeekStart date NOT NULL,
    WeeklyRate decimal(18, 2) NOT NULL,
    PreviousBalance decimal(18, 2) NOT NULL,
    PdfPath nvarchar(400) NULL,
    Kind char(1) NOT NULL,
    Rent decimal(18, 2) NULL,
    Days int NULL,
    PeriodEnd date NULL,
    DueOn date NULL,
    NoDeductibleFee decimal(18, 2) NOT NULL DEFAULT 0,
    TollCount int NOT NULL DEFAULT 0,
    Tolls decimal(18, 2) NOT NULL DEFAULT 0,
    TollFee decimal(18, 2) NOT NULL DEFAULT 0,
    EmailedAt datetime NULL,
    CreatedAt datetime NOT NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Invoices_LeaseId ON dbo.Invoices (LeaseId, WeekStart);

CREATE TABLE dbo.InvoiceAdjustments (
    AdjustmentId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    InvoiceId int NOT NULL REFERENCES dbo.Invoices (InvoiceId) ON DELETE CASCADE,
    Amount decimal(18, 2) NOT NULL,
    Note nvarchar(200) NOT NULL,
    CreatedAt datetime NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Tolls (
    TollId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    IpassNumber nvarchar(50) NULL,
    PlateNumber nvarchar(50) NULL,
    TollDateTime datetime2 NOT NULL,
    ChargeDateTime datetime2 NOT NULL,
    AmountCharged decimal(18, 2) NOT NULL,
    TypeOfToll nvarchar(40) NULL,
    TransactionId nvarchar(40) NULL,
    Plaza nvarchar(100) NULL,
    Direction nvarchar(20) NULL,
    CarId int NULL,
    LeaseId int NULL,
    InvoiceId int NULL
);
CREATE UNIQUE INDEX UX_Tolls_TransactionId ON dbo.Tolls (TransactionId) WHERE TransactionId IS NOT NULL;

CREATE TABLE dbo.TollCredits (
    CreditId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    AccountNumber nvarchar(30) NULL,
    CreditDateTime datetime2 NOT NULL,
    Amount decimal(18, 2) NOT NULL,
    CreditType nvarchar(60) NULL,
    TransactionId nvarchar(40) NOT NULL,
    AccountEntryId int NULL
);
CREATE UNIQUE INDEX UX_TollCredits_TransactionId ON dbo.TollCredits (TransactionId);

CREATE TABLE dbo.Categories (
    CategoryId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    CategoryName nvarchar(150) NOT NULL,
    CategoryType char(1) NOT NULL,
    CONSTRAINT UQ_Categories_Name UNIQUE (CategoryType, CategoryName)
);

CREATE TABLE dbo.SubCategories (
    SubCategoryId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    CategoryId int NOT NULL REFERENCES dbo.Categories (CategoryId) ON DELETE CASCADE,
    SubCategoryName nvarchar(150) NOT NULL,
    CONSTRAINT UQ_SubCategories_Name UNIQUE (CategoryId, SubCategoryName)
);

CREATE TABLE dbo.Parties (
    PartyId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    PartyName nvarchar(150) NOT NULL CONSTRAINT UQ_Parties_Name UNIQUE,
    Phone nvarchar(30) NULL,
    Notes nvarchar(250) NULL
);

CREATE TABLE dbo.AccountEntries (
    EntryId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    EntryType char(1) NOT NULL,
    EntryDate date NOT NULL,
    PartyId int NULL,
    DriverId int NULL,
    CarId int NULL,
    CategoryId int NOT NULL,
    SubCategoryId int NULL,
    Amount decimal(18, 2) NOT NULL,
    PaymentMethod nvarchar(30) NULL,
    Reference nvarchar(100) NULL,
    Notes nvarchar(500) NULL
);

CREATE TABLE dbo.Tickets (
    TicketId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    DriverId int NOT NULL,
    CarId int NOT NULL,
    TicketNumber nvarchar(50) NOT NULL,
    TicketType nvarchar(100) NULL,
    TicketDateTime datetime NOT NULL,
    Place nvarchar(200) NULL,
    DocumentPath nvarchar(400) NULL,
    IssuedBy nvarchar(150) NULL,
    CreatedAt datetime NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.Repairs (
    RepairId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    CarId int NOT NULL,
    RepairDate date NOT NULL,
    Mileage int NULL,
    Cost decimal(18, 2) NOT NULL,
    Comments nvarchar(1000) NULL
);

CREATE TABLE dbo.Accidents (
    AccidentId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    CarId int NOT NULL,
    DriverId int NULL,
    LeaseId int NULL,
    AccidentDate datetime NOT NULL,
    Status nvarchar(20) NOT NULL,
    ClosedOn date NULL,
    AccountEntryId int NULL,
    RepairId int NULL,
    Location nvarchar(300) NULL,
    City nvarchar(100) NULL,
    AccidentType nvarchar(60) NULL,
    Fault nvarchar(40) NULL,
    Weather nvarchar(60) NULL,
    Description nvarchar(2000) NULL,
    Injuries nvarchar(60) NULL,
    InjuryNotes nvarchar(1000) NULL,
    Drivable nvarchar(10) NULL,
    Towed nvarchar(10) NULL,
    TowedTo nvarchar(200) NULL,
    Mileage int NULL,
    PoliceReport nvarchar(10) NULL,
    PoliceReportNo nvarchar(60) NULL,
    PoliceDept nvarchar(100) NULL,
    OfficerName nvarchar(100) NULL,
    OfficerBadge nvarchar(40) NULL,
    TicketGiven nvarchar(100) NULL,
    OtherName nvarchar(100) NULL,
    OtherPhone nvarchar(40) NULL,
    OtherAddress nvarchar(200) NULL,
    OtherLicense nvarchar(60) NULL,
    OtherPlate nvarchar(20) NULL,
    OtherCar nvarchar(100) NULL,
    OtherInsurance nvarchar(100) NULL,
    OtherPolicy nvarchar(60) NULL,
    OtherInsurancePhone nvarchar(40) NULL,
    OtherClaimNo nvarchar(60) NULL,
    Witnesses nvarchar(1000) NULL,
    OurInsurance nvarchar(100) NULL,
    ClaimNo nvarchar(60) NULL,
    ClaimDate date NULL,
    AdjusterName nvarchar(100) NULL,
    AdjusterPhone nvarchar(40) NULL,
    AdjusterEmail nvarchar(200) NULL,
    ClaimStatus nvarchar(40) NULL,
    InsurancePaid decimal(12, 2) NULL,
    Deductible decimal(12, 2) NULL,
    DeductiblePaidBy nvarchar(40) NULL,
    DamageDescription nvarchar(1000) NULL,
    EstimateShop nvarchar(100) NULL,
    EstimateAmount decimal(12, 2) NULL,
    RepairShop nvarchar(100) NULL,
    RepairIn date NULL,
    RepairOut date NULL,
    RepairCost decimal(12, 2) NULL,
    WhoPays nvarchar(60) NULL,
    DriverOwes decimal(12, 2) NULL,
    DriverPaid decimal(12, 2) NULL,
    DaysOffRoad int NULL,
    ReplacementCar nvarchar(100) NULL,
    NextStep nvarchar(300) NULL,
    FollowUpDate date NULL,
    Notes nvarchar(2000) NULL,
    CreatedAt datetime NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.AccidentFiles (
    FileId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    AccidentId int NOT NULL REFERENCES dbo.Accidents (AccidentId),
    Kind nvarchar(40) NOT NULL,
    FilePath nvarchar(400) NOT NULL,
    OriginalName nvarchar(260) NULL,
    AddedOn datetime NOT NULL DEFAULT GETDATE()
);

CREATE TABLE dbo.LeaseInsurance (
    InsuranceId int IDENTITY(1, 1) NOT NULL PRIMARY KEY,
    LeaseId int NOT NULL,
    CarId int NOT NULL,
    DriverId int NOT NULL,
    FilePath nvarchar(400) NOT NULL,
    OriginalName nvarchar(260) NULL,
    AddedOn datetime NOT NULL DEFAULT GETDATE()
);
