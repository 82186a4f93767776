/*
 * Checks the two report writers. The xlsx from XlsxWriter.Save is opened as a zip, and every cell
 * of the first sheet is listed with its reference, type and value. The output of TablePdf.Create
 * is searched as ASCII for the drawing commands that show each header, row, bold total and page
 * footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class ReportFileTests
    {
        [Fact]
        public void Xlsx_holds_the_cells_in_order_with_numbers_as_numbers()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                XlsxWriter.Save(path, "Payments report", "All dates", new[] { "Driver", "Paid on", "Weeks", "Amount" },
                    new[] { ReportKind.Text, ReportKind.Date, ReportKind.Number, ReportKind.Money },
                    new List<object[]>
                    {
                        new object[] { "Ann <A&B>", new DateTime(2026, 1, 5), 2, 250.5m },
                        new object[] { "Bob", DBNull.Value, 1, 100m },
                    },
                    new object[] { "Total", null, null, 350.5m });

                XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XDocument sheet;
                using (ZipArchive zip = ZipFile.OpenRead(path))
                using (Stream s = zip.GetEntry("xl/worksheets/sheet1.xml").Open())
                    sheet = XDocument.Load(s);
                // Each cell becomes "ref=type:value", joining its v or inline t text; a cell the
                // writer leaves out simply does not appear.
                var cells = sheet.Descendants(x + "c").Select(c => (string)c.Attribute("r") + "=" + (string)c.Attribute("t") + ":"
                                                                  + string.Concat(c.Descendants().Where(e => e.Name == x + "v" || e.Name == x + "t").Select(e => e.Value)))
                                 .ToArray();
                // The title and subtitle take rows 1 and 2, row 3 is blank and headers sit on row
                // 4. Text is written inline and reads back exactly as typed, including "<A&B>".
                // The date is a serial number, numbers carry no type attribute, and DBNull and
                // null cells are omitted.
                Assert.Equal(new[]
                {
                    "A1=inlineStr:Payments report", "A2=inlineStr:All dates",
                    "A4=inlineStr:Driver", "B4=inlineStr:Paid on", "C4=inlineStr:Weeks", "D4=inlineStr:Amount",
                    "A5=inlineStr:Ann <A&B>", "B5=:46027", "C5=:2", "D5=:250.5",
                    "A6=inlineStr:Bob", "C6=:1", "D6=:100",
                    "A7=inlineStr:Total", "D7=:350.5",
                }, cells);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Table_pdf_draws_every_row_and_a_bold_total_over_pages()
        {
            // Forty rows plus a total are enough to spill onto a second page.
            var rows = Enumerable.Range(1, 40).Select(i => new[] { "Car " + i, (i * 10).ToString("N2") }).ToList();
            rows.Add(new[] { "Total", "8,200.00" });
            string pdf = Encoding.ASCII.GetString(TablePdf.Create("Cars report", "All cars", new[] { "Car", "Amount" },
                                                                  new[] { false, true }, rows, true));

            // A page tree /Count of 2 means the table took exactly two pages.
            Assert.Contains("/Count 2", pdf);
            // The Amount header is drawn in F2 at 9 points once per page, the same font the total
            // uses, so the headers repeat on page two.
            Assert.Equal(2, Regex.Matches(pdf, @"/F2 9 Tf [^(]*\(Amount\) Tj").Count);
            // Every data row's first cell appears as a shown string somewhere in the document.
            foreach (string[] row in rows.Take(40))
                Assert.Contains("(" + row[0] + ") Tj", pdf);
            Assert.Matches(@"/F2 9 Tf [^(]*\(Total\) Tj", pdf);
            Assert.Matches(@"/F2 9 Tf [^(]*\(8,200.00\) Tj", pdf);
            Assert.Contains("(Page 2 of 2) Tj", pdf);
        }
    }
}
