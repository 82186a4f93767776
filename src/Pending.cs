// Placeholders until the classes they stand for are written.
using System;
using System.Collections.Generic;
using System.Drawing;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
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
