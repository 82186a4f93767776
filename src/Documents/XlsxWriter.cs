/*
 * Saves a report as a plain Excel workbook: one sheet in SpreadsheetML, zipped. The title and
 * details lines come first, then the bold headings, one row per record and a bold totals row when
 * there is one. Cells keep their type by the column's ReportKind: numbers and money as numbers,
 * dates as date serials with a date format, everything else as text; DBNull and null stay empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using OBLEBEX.Data;

namespace OBLEBEX.Documents
{
    /// <summary>
    /// The sheet and column XML are built fully in memory before the file is opened, so an
    /// exception while building the rows or widths leaves any existing file at path untouched.
    /// </summary>
    internal static class XlsxWriter
    {
        /// <summary>Style indexes in styles.xml's cellXfs.</summary>
        const int Plain = 0, Bold = 1, DateStyle = 2, DateTimeStyle = 3, MoneyStyle = 4, BoldMoney = 5;

        /// <summary>
        /// The six xf entries in cellXfs are in the same order as the constants above, and a cell's
        /// s attribute is an index into this list, so reordering either side changes how cells
        /// look; numFmt 164 is the custom date-and-time format that DateTimeStyle uses.
        /// </summary>
        const string Styles =
            "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"mm/dd/yyyy hh:mm AM/PM\"/></numFmts>" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"6\">" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"14\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"4\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>" +
            "</cellXfs>";

        /// <summary>
        /// When any record reaches a column, kinds needs an entry for every heading column, because
        /// the width pass indexes kinds[c] directly; null heading entries are measured as empty.
        /// </summary>
        public static void Save(string path, string title, string details, string[] headings, ReportKind[] kinds,
                                List<object[]> rows, object[] totals)
        {
            var sheet = new StringBuilder("<sheetData>");
            // Row numbers are 1-based: with details, the title is row 1, the details row 2, the
            // gap row 3, the headings row 4 and the first record row 5; without details,
            // everything moves up by one.
            int r = 0;
            // Title and heading rows pass null kinds, so every value in them is written as bold
            // text, whatever its type.
            AddRow(sheet, ++r, new object[] { title }, null, true);
            if (!string.IsNullOrEmpty(details)) AddRow(sheet, ++r, new object[] { details }, null, false);
            // No row element is written for the skipped number, so the gap is simply an absent
            // row.
            r++;                                                  // a blank line before the headings
            AddRow(sheet, ++r, headings, null, true);
            foreach (object[] row in rows) AddRow(sheet, ++r, row, kinds, false);
            // Totals use the column kinds, so a money total gets the bold money style and a number
            // total gets plain bold.
            if (totals != null) AddRow(sheet, ++r, totals, kinds, true);
            sheet.Append("</sheetData>");

            // Column widths from the longest heading or text, within reason.
            var cols = new StringBuilder("<cols>");
            for (int c = 0; c < headings.Length; c++)
            {
                // Only record text and the heading count toward a column's width; the title,
                // details and totals don't. A record shorter than the headings counts 0 for the
                // missing columns.
                int chars = rows.Select(row => c < row.Length ? Text(row[c], kinds[c]).Length : 0)
                                .Concat(new[] { (headings[c] ?? "").Length }).Max();
                // Two characters of padding are added, then the width is kept between 8 and 60:
                // longest 30 gives 32, longest 3 gives 8, and longest 70 gives 60.
                cols.AppendFormat(CultureInfo.InvariantCulture, "<col min=\"{0}\" max=\"{0}\" width=\"{1}\" customWidth=\"1\"/>",
                                  c + 1, Math.Min(60, Math.Max(8, chars + 2)));
            }
            cols.Append("</cols>");

            // FileMode.Create replaces an existing file; the zip is disposed before the stream,
            // which writes the archive's directory before the file closes.
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                // Each Override PartName must match an entry name added below, or the package
                // parts lack their declared types.
                Add(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                    "</Types>");
                Add(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                // The title becomes the sheet name and is escaped because it goes inside an XML
                // attribute.
                Add(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"" + Escape(SheetName(title)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                // rId1 here is the worksheet that workbook.xml's sheet points to, and rId2 links
                // the styles part.
                Add(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                    "</Relationships>");
                Add(zip, "xl/styles.xml",
                    "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" + Styles + "</styleSheet>");
                // The cols element must come before sheetData inside the worksheet.
                Add(zip, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" + cols + sheet + "</worksheet>");
            }
        }

        static void AddRow(StringBuilder sheet, int number, object[] values, ReportKind[] kinds, bool bold)
        {
            sheet.Append("<row r=\"").Append(number).Append("\">");
            for (int c = 0; c < values.Length; c++)
            {
                object value = values[c];
                // Skipping a cell leaves a gap, and the following cells still get their own column
                // letters, because the reference comes from c.
                if (value == null || value is DBNull) continue;
                string cell = Column(c) + number;
                // A value beyond the end of kinds is treated as Text.
                ReportKind kind = kinds != null && c < kinds.Length ? kinds[c] : ReportKind.Text;
                // A Number or Money column whose value isn't one of the numeric types listed in
                // IsNumber (a string, for example) falls through to a text cell.
                bool isNumber = (kind == ReportKind.Number || kind == ReportKind.Money) && IsNumber(value);
                // A DateTime in a Date or DateTime column is written as its OLE Automation serial,
                // so noon adds .5 to the day's number; a DateTime in any other column becomes
                // text.
                bool isDate = (kind == ReportKind.Date || kind == ReportKind.DateTime) && value is DateTime;
                // A double too large for decimal, or NaN, makes Convert.ToDecimal throw; Number
                // columns use Plain or Bold, which carry no number format.
                if (isNumber)
                    sheet.AppendFormat(CultureInfo.InvariantCulture, "<c r=\"{0}\" s=\"{1}\"><v>{2}</v></c>", cell,
                        kind == ReportKind.Money ? (bold ? BoldMoney : MoneyStyle) : (bold ? Bold : Plain),
                        Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                else if (isDate)
                    sheet.AppendFormat(CultureInfo.InvariantCulture, "<c r=\"{0}\" s=\"{1}\"><v>{2}</v></c>", cell,
                        kind == ReportKind.Date ? DateStyle : DateTimeStyle, ((DateTime)value).ToOADate());
                else
                    sheet.AppendFormat(CultureInfo.InvariantCulture, "<c r=\"{0}\" s=\"{1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{2}</t></is></c>",
                        cell, bold ? Bold : Plain, Escape(Text(value, kind)));
            }
            sheet.Append("</row>");
        }

        static bool IsNumber(object value)
        {
            // Unsigned types and sbyte aren't listed, so they are written as text.
            return value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte;
        }

        static string Text(object value, ReportKind kind)
        {
            if (value == null || value is DBNull) return "";
            // In these formats "/" is the current culture's date separator and tt is its AM/PM
            // designator.
            if (value is DateTime) return ((DateTime)value).ToString(kind == ReportKind.DateTime ? "MM/dd/yyyy hh:mm tt" : "MM/dd/yyyy");
            // Other values use the current culture, so a number in a Text column shows the local
            // decimal separator.
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>A, B, ... Z, AA, AB, ...</summary>
        static string Column(int index)
        {
            string name = "";
            // The index is shifted to 1-based: index 0 gives "A", and index 27 becomes 28, giving
            // 'B' from 27 % 26, then 'A' from 27 / 26 = 1, so "AB".
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        /// <summary>Excel's sheet names: at most 31 characters, none of : \ / ? * [ ].</summary>
        static string SheetName(string title)
        {
            // "Q1/Q2 [Draft]" becomes "Q1Q2 Draft".
            string name = new string((title ?? "").Where(ch => ":\\/?*[]".IndexOf(ch) < 0).ToArray()).Trim();
            // A title that is empty after filtering falls back to "Report".
            return name.Length == 0 ? "Report" : (name.Length > 31 ? name.Substring(0, 31) : name);
        }

        static string Escape(string text)
        {
            // Control characters other than tab and line breaks aren't allowed in XML.
            string kept = new string((text ?? "").Where(ch => ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r').ToArray());
            // SecurityElement.Escape turns & < > " ' into entities, so the result fits both
            // element text and the sheet name attribute.
            return SecurityElement.Escape(kept);
        }

        static void Add(ZipArchive zip, string name, string xml)
        {
            // The encoding writes no byte order mark, matching the UTF-8 declaration; disposing
            // the writer closes the entry, and only one entry can be open at a time in Create
            // mode, so the next Add can proceed.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" + xml);
        }
    }
}
