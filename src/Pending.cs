// Placeholders until the classes they stand for are written.
using System;
using System.Collections.Generic;
using System.Drawing;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    internal class LeaseDocuments
    {
        public static LeaseDocuments For(DataStore db) { throw new NotImplementedException(); }
        public static string SafeName(string name) { throw new NotImplementedException(); }
        public static string NoDeductibleNote(Lease lease) { throw new NotImplementedException(); }
        public static SignedCopy ReadSignedCopy(string path) { throw new NotImplementedException(); }
        public static SignedCopy ChooseFor(List<SignedCopy> copies, DateTime when, string preferredPath, string driverName) { throw new NotImplementedException(); }
        public string Root => throw new NotImplementedException();
        public bool Remote => throw new NotImplementedException();
        public string NoDeductibleWarning => throw new NotImplementedException();
        public string DriverFolder(LeaseDriver driver) { throw new NotImplementedException(); }
        public string SignedPathFor(LeaseCar car, LeaseDriver driver) { throw new NotImplementedException(); }
        public void Keep(string full) { throw new NotImplementedException(); }
        public string ToStoredPath(string full) { throw new NotImplementedException(); }
        public string ToFullPath(string stored) { throw new NotImplementedException(); }
        public bool Exists(string full) { throw new NotImplementedException(); }
        public void TryRemove(string full) { throw new NotImplementedException(); }
        public string ExistingPathFor(Lease lease, LeaseDriver driver) { throw new NotImplementedException(); }
        public string ExistingSignedPathFor(Lease lease) { throw new NotImplementedException(); }
        public string FindSignedCopy(Lease lease, LeaseCar car, LeaseDriver driver) { throw new NotImplementedException(); }
        public IEnumerable<string> AllSignedCopies(List<Lease> leases, LeaseCar car, LeaseDriver driver) { throw new NotImplementedException(); }
        public string Write(Lease lease, LeaseCar car, LeaseDriver driver, CompanyInfo company) { throw new NotImplementedException(); }
    }

    internal class SignedCopy
    {
        public string Path => throw new NotImplementedException();
        public DateTime? Start => throw new NotImplementedException();
        public DateTime? End => throw new NotImplementedException();
        public string TermText => throw new NotImplementedException();
        public bool IsFor(string driverName) { throw new NotImplementedException(); }
    }

    internal static class OutlookMail
    {
        public static bool Open(string to, string subject, string body, string attachment) { throw new NotImplementedException(); }
        public static void Send(string to, string subject, string body, string attachment) { throw new NotImplementedException(); }
        public static List<string> SentSubjectsSince(DateTime since) { throw new NotImplementedException(); }
    }

    internal class TransferEmailRecord
    {
        public string File { get; set; }
        public string StatusText { get; set; }
        public string DraftId { get; set; }
        public DateTime? OutlookOpened { get; set; }
        public string OutlookSubject { get; set; }
    }

    internal static class TransferEmailStatus
    {
        public static List<TransferEmailRecord> Load() { throw new NotImplementedException(); }
        public static bool IsInSentFolder(string path) { throw new NotImplementedException(); }
        public static TransferEmailRecord Find(List<TransferEmailRecord> all, string path) { throw new NotImplementedException(); }
        public static IEnumerable<string> SentFromOutlook(List<TransferEmailRecord> all, List<string> sentSubjects, Func<string, string> ticketNumberOf) { throw new NotImplementedException(); }
        public static void MarkSent(List<TransferEmailRecord> all, string path) { throw new NotImplementedException(); }
        public static void MarkNotSent(List<TransferEmailRecord> all, string path) { throw new NotImplementedException(); }
        public static void Save(List<TransferEmailRecord> all) { throw new NotImplementedException(); }
    }

    internal class QrCode
    {
        public static QrCode FromText(string text) { throw new NotImplementedException(); }
        public Image ToBitmap(int pixelsPerModule) { throw new NotImplementedException(); }
    }

    internal static class XlsxWriter
    {
        public static void Save(string path, string title, string details, string[] headings, ReportKind[] kinds, List<object[]> rows, object[] totals) { throw new NotImplementedException(); }
    }

    internal static class TablePdf
    {
        public static byte[] Create(string title, string subtitle, string[] headings, bool[] rightAligned, List<string[]> rows, bool lastRowIsTotal) { throw new NotImplementedException(); }
    }
}
