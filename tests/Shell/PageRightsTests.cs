/*
 * Checks how page rights are stored and read back: PageRights.ToSave makes the stored list,
 * PageRights.Read turns it back into rights, and MayOpenPage and MayOpenTab answer against that
 * list.
 */
using System.Collections.Generic;
using Xunit;

namespace OBLEBEX.Tests.Shell
{
    public class PageRightsTests
    {
        [Fact]
        public void Saved_rights_read_back_as_given_with_a_single_tab_kept_alone()
        {
            List<string> saved = PageRights.ToSave(new[] { "Cars", "Accounts > Summary", "Lease" });
            List<string> rights = PageRights.Read(saved);

            // Assert.Equal compares sequences in order, so Read is expected to return the tab
            // right first and "Cars" last, not in the order given to ToSave.
            Assert.Equal(new[] { "Accounts > Summary", "Lease", "Cars" }, rights);
            Assert.True(PageRights.MayOpenPage(rights, "Accounts"));
            Assert.True(PageRights.MayOpenTab(rights, "Accounts", "Summary"));
            // The right to the Summary tab opens the Accounts page but not its Tolls tab.
            Assert.False(PageRights.MayOpenTab(rights, "Accounts", "Tolls"));
            Assert.False(PageRights.MayOpenPage(rights, "Drivers"));
        }

        [Fact]
        public void Every_tab_of_a_page_is_saved_as_the_page()
        {
            List<string> saved = PageRights.ToSave(new[] { "Tickets > Tickets", "Tickets > Send", "Tickets > Wording" });
            // Three tabs of Tickets are expected to be stored as the bare page name, with "Home"
            // ahead of it.
            Assert.Equal(new[] { "Home", "Tickets" }, saved);
        }

        [Fact]
        public void A_list_saved_without_the_marker_is_read_in_the_old_layout()
        {
            List<string> rights = PageRights.Read(new[] { "Maintenance", "Cars" });
            // In the old layout "Maintenance" is expected to come back as "Repairs", after "Cars".
            Assert.Equal(new[] { "Cars", "Repairs" }, rights);
        }

        [Fact]
        public void No_list_means_every_page()
        {
            Assert.Null(PageRights.Read(null));
            // A null list grants any page and tab.
            Assert.True(PageRights.MayOpenTab(null, "Settings", "Users"));
        }
    }
}
