/*
 * Declares the data-access contracts the rest of the program works against, one interface per
 * area: accounts, categories, company settings, stored files, inspections, invoices, leases, lease
 * archive and insurance, reports, parties, repairs, generic tables, tickets, the day's work and
 * tolls. Only signatures are given here, so behavior lives in the implementing classes. Nullable
 * returns such as int? and DateTime? allow a call to come back with no value.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace OBLEBEX.Data
{
    internal interface IAccountRepository
    {
        int Add(AccountEntry entry);
        /// <summary>
        /// Takes a one-character entry type and a from/to date range.
        /// </summary>
        List<AccountEntry> GetEntries(char entryType, DateTime from, DateTime to);
        List<AccountTotal> Totals(DateTime from, DateTime to);
        int? CarOfDriver(int driverId, DateTime day);
        int? LastPartyOfDriver(int driverId);
        bool Update(AccountEntry entry);
        bool Delete(int entryId);
    }

    internal interface ICategoryRepository
    {
        List<Category> GetAll();
        /// <summary>
        /// Categories carry a one-character type, like account entries; subcategories hang off a
        /// category ID.
        /// </summary>
        int AddCategory(char categoryType, string name);
        int AddSubCategory(int categoryId, string name);
        /// <summary>
        /// Both IDs are nullable, so a call can pass only one of them; the result is a count.
        /// </summary>
        int EntriesUsing(int? categoryId, int? subCategoryId);
        void MoveCategory(int categoryId, char newType, string name);
        void DeleteCategory(int categoryId);
        void DeleteSubCategory(int subCategoryId);
    }

    internal interface ICompanyRepository
    {
        CompanyInfo Get();
        string GetSetting(string name);
        void SaveSetting(string name, string value);
    }

    internal interface IFileStore
    {
        /// <summary>
        /// Files are addressed by an area name plus a path inside it. Save takes an overwrite flag
        /// and, like Delete, reports its outcome as a bool.
        /// </summary>
        bool Save(string area, string path, byte[] content, bool overwrite);
        byte[] Read(string area, string path);
        bool Exists(string area, string path);
        bool Delete(string area, string path);
        List<KeptFile> List(string area, string folder);
    }

    internal interface IInspectionRepository
    {
        List<ExpiredInspection> Expired(DateTime today);
    }

    internal interface IInvoiceRepository
    {
        int CreateDueInvoices(DateTime today);
        int CreateFor(int leaseId, DateTime day);
        /// <summary>
        /// invoiceId is optional and defaults to null.
        /// </summary>
        List<InvoiceRecord> GetInvoices(DateTime from, DateTime to, int? invoiceId = null);
        InvoiceRecord LatestWeekly(int leaseId);
        List<InvoiceRecord> DueNotEmailed(DateTime dueDay);
        void SetEmailed(int invoiceId, DateTime when);
        void SetPdfPath(int invoiceId, string relativePath);
        /// <summary>
        /// Takes a return day and an endLease flag and returns an int.
        /// </summary>
        int CarCameBack(int invoiceId, DateTime returnDay, bool endLease);
        bool Delete(int invoiceId);
        List<InvoiceAdjustment> GetAdjustments(int invoiceId);
        int AddAdjustment(int invoiceId, decimal amount, string note);
        bool DeleteAdjustment(int adjustmentId);
        /// <summary>
        /// Both due-day methods take the same lease and weekday and return a DueDayChange.
        /// </summary>
        DueDayChange PlanDueDayChange(int leaseId, DayOfWeek newWeekday);
        DueDayChange ChangeDueDay(int leaseId, DayOfWeek newWeekday);
    }

    internal interface ILeaseArchive
    {
        /// <summary>
        /// Starts with a bool Available member, as ILeaseInsurance does.
        /// </summary>
        bool Available();
        DateTime? LastAsked();
        void SetLastAsked(DateTime day);
        int CountDue(DateTime cutoff);
        int ArchiveDue(DateTime cutoff);
        List<ArchivedLease> GetAll();
        bool Restore(int leaseId);
    }

    internal interface ILeaseInsurance
    {
        bool Available();
        List<InsuranceCertificate> ForLease(int leaseId);
        List<InsuranceCertificate> ForDriverAndCar(int driverId, int carId);
        int Add(InsuranceCertificate certificate);
        void Remove(int insuranceId);
    }

    internal interface ILeasePaymentRepository
    {
        List<LeasePayment> RunningLeases(DateTime today);
    }

    internal interface ILeaseRepository
    {
        List<LeaseCar> GetCars();
        List<LeaseDriver> GetDrivers();
        List<LeaseListRow> GetLeases();
        Dictionary<int, CarLeaseStatus> CarLeaseStatuses(DateTime today);
        bool HasIdleReasons();
        bool SetCarActive(int carId, bool active);
        List<InactiveCar> GetInactiveCars();
        void SetIdleReason(int carId, string reason, string note, DateTime? since);
        Lease Get(int leaseId);
        void SetLeaseRate(int leaseId, decimal rate);
        /// <summary>
        /// Reports two counts through out parameters instead of a return value.
        /// </summary>
        void CountLinked(int leaseId, out int invoices, out int tolls);
        bool Delete(int leaseId);
        void SetSignedDocumentPath(int leaseId, string signedPath);
        void SetDocumentPath(int leaseId, string documentPath);
        int Add(Lease lease);
        void Update(Lease lease);
        /// <summary>
        /// Start time and return time are nullable; the method returns an int.
        /// </summary>
        int SetDates(int leaseId, DateTime start, DateTime end, TimeSpan? startTime, TimeSpan? returnTime);
    }

    internal interface IMasterReport
    {
        /// <summary>
        /// Returns a loosely typed DataTable rather than a list of model objects; both date bounds
        /// are nullable.
        /// </summary>
        DataTable Run(string sourceName, List<string> fieldKeys, DateTime? from, DateTime? to, bool option);
    }

    internal interface IPartyRepository
    {
        List<Party> GetAll();
        int Add(string name, string phone, string notes);
        void Delete(int partyId);
    }

    internal interface IRepairRepository
    {
        List<Repair> GetAll();
        int Add(Repair repair);
        bool Update(Repair repair);
        bool Delete(int repairId);
    }

    internal interface IReportsRepository
    {
        List<PaymentDayRow> CarsByPaymentDay();
        List<DriverCarRow> DriversAndCurrentCars();
    }

    internal interface ITableRepository
    {
        TableDefinition Table { get; }
        List<Record> GetAll();
        Record Get(int id);
        /// <summary>
        /// Records go in as name-to-value dictionaries, tied to the TableDefinition exposed by
        /// Table.
        /// </summary>
        int Add(IDictionary<string, object> values);
        void Update(int id, IDictionary<string, object> values);
    }

    internal interface ITicketRepository
    {
        int Add(Ticket ticket);
        List<Ticket> GetAll();
        int? CarLeasedBy(int driverId, DateTime day);
        /// <summary>
        /// Takes a full date and time rather than a day, and returns a DriverAtTime.
        /// </summary>
        DriverAtTime DriverLeasing(int carId, DateTime ticketTime);
        void SetDocumentPath(int ticketId, string fullPath);
        int? LeaseFor(int driverId, int carId, DateTime day);
        bool Delete(int ticketId);
    }

    internal interface ITodayRepository
    {
        TodayWork Get(DateTime today);
    }

    internal interface ITollRepository
    {
        List<Toll> GetAll();
        /// <summary>
        /// Takes any sequence of tolls and returns an int, as AddCredits does for credits.
        /// </summary>
        int AddTolls(IEnumerable<Toll> tolls);
        void Match();
        List<TollCredit> GetCredits();
        int AddCredits(IEnumerable<TollCredit> credits);
        void SetCreditEntry(int creditId, int accountEntryId);
    }
}
