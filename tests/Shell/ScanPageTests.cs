/*
 * Runs Form1's private static Scan page steps through reflection. PagesFromFile splits a two-page
 * PDF into page data, LoadPicture makes each page's picture, and RotateClockwise turns the first
 * page's bytes. SaveScan then writes the pages to a new PDF, which PdfRenderer reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using OBLEBEX.Documents;
using OBLEBEX.Tests.Documents;
using Xunit;

namespace OBLEBEX.Tests.Shell
{
    /// <summary>The Scan page's open, rotate and save steps, as its buttons call them.</summary>
    public class ScanPageTests
    {
        /// <summary>
        /// Finds a non-public static method of Form1 by name and invokes it without an instance. A
        /// wrong name makes GetMethod return null, and the test then fails with a
        /// NullReferenceException.
        /// </summary>
        static object Call(string method, params object[] args) =>
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void A_two_page_pdf_opens_turns_and_saves_as_pdf()
        {
            // ScanPage is a private nested type, so the list is built as a List of that exact type
            // through MakeGenericType.
            Type pageType = typeof(Form1).GetNestedType("ScanPage", BindingFlags.NonPublic);
            IList pages = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(pageType));
            foreach (byte[] data in (IEnumerable<byte[]>)Call("PagesFromFile", MadeFiles.Pdf(new[] { "Page one" }, new[] { "Page two" })))
            {
                object page = Activator.CreateInstance(pageType);
                // Data and Picture are both set by field name on each page.
                pageType.GetField("Data").SetValue(page, data);
                pageType.GetField("Picture").SetValue(page, Call("LoadPicture", data));
                pages.Add(page);
            }
            Assert.Equal(2, pages.Count);

            Image before = (Image)pageType.GetField("Picture").GetValue(pages[0]);
            byte[] turned = (byte[])Call("RotateClockwise", pageType.GetField("Data").GetValue(pages[0]));
            using (Image after = (Image)Call("LoadPicture", turned))
                Assert.Equal(new Size(before.Height, before.Width), after.Size);
            // Only Data is replaced; the page's Picture still holds the unturned image.
            pageType.GetField("Data").SetValue(pages[0], turned);

            string pdf = Path.Combine(MadeFiles.Folder, Guid.NewGuid().ToString("N") + ".pdf");
            Call("SaveScan", pdf, 1, pages, 0);
            using (var renderer = new PdfRenderer(pdf))
            {
                Assert.Equal(2, renderer.PageCount);
                // The saved first page renders wider than tall, so the turned data is what was
                // written.
                using (Bitmap first = renderer.RenderPage(0, 50))
                    Assert.True(first.Width > first.Height);
            }
        }
    }
}
