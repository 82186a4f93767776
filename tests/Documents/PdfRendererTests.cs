/*
 * Renders the second page of a two-page made PDF at 100 dpi and checks the page count and the
 * bitmap size: 850 by 1100 is an 8.5 by 11 inch page times 100.
 */
using OBLEBEX.Documents;
using Xunit;

namespace OBLEBEX.Tests.Documents
{
    public class PdfRendererTests
    {
        [Fact]
        public void Pages_are_counted_and_drawn_at_the_asked_size()
        {
            using (var pdf = new PdfRenderer(MadeFiles.Pdf(new[] { "One" }, new[] { "Two" })))
            {
                Assert.Equal(2, pdf.PageCount);
                using (var page = pdf.RenderPage(1, 100))
                {
                    Assert.Equal(850, page.Width);
                    Assert.Equal(1100, page.Height);
                }
            }
        }
    }
}
