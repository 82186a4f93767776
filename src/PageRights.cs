/*
 * Turns the page and tab names saved for a login into the rights the program checks, and back
 * again. Read drops blank names, expands names from a list saved without the leading marker into
 * their present pages and tabs, then passes the result through Tidy; ToSave tidies the same way
 * and puts the marker in front. Null means every page, and in the tidied list a page name covers
 * all its tabs while "Page > Tab" covers one tab. All comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLEBEX
{
    /// <summary>What a login may open, decided on the pages and inside them: "Accounts" is a whole page, and
    /// "Accounts > Summary" is that page with only its Summary tab.</summary>
    internal static class PageRights
    {
        /// <summary>Between a page and its tab in a saved line.</summary>
        private const string Separator = " > ";

        /// <summary>Written first in every saved list, marking it as saved after tabs moved between pages.</summary>
        private const string SavedSinceMove = "Home";

        /// <summary>Pages and their tabs: when every tab of a page is given, the page is kept as one line.</summary>
        private static readonly Dictionary<string, string[]> SharedPages = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Accounts", new[] { "Lease Due", "Invoices", "Receivable", "Payment", "Tolls", "Summary" } },
            { "Tickets", new[] { "Tickets", "Send", "Wording" } },
            { "Repairs", new[] { "List", "Add", "Accidents" } },
        };

        /// <summary>What a line saved before the tabs moved (a list without the marker) stands for now.</summary>
        private static readonly Dictionary<string, string[]> BeforeMove = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Accounts", new[] { "Accounts > Lease Due", "Accounts > Receivable", "Accounts > Payment", "Accounts > Tolls", "Accounts > Summary" } },
            { "Lease", new[] { "Lease", "Accounts > Invoices" } },
            { "Cars", new[] { "Cars", "Repairs > Accidents" } },
            { "Maintenance", new[] { "Repairs > List", "Repairs > Add" } },
            { "Reports", new[] { "Reports", "Tickets > Tickets" } },
            { "Email", new[] { "Tickets > Send", "Tickets > Wording" } },
        };

        /// <summary>The menu across the top, to sort the saved lines by menu rather than alphabetically.</summary>
        private static readonly string[] MenuOrder =
        {
            "Accounts", "Lease", "Tickets", "Drivers", "Cars", "Repairs", "Reports", "Scan", "Settings",
        };

        /// <summary>The lines saved for the login, read off for the program: null is everything, and an empty
        /// list is Home only.</summary>
        public static List<string> Read(IEnumerable<string> saved)
        {
            if (saved == null) return null;

            // Null entries become empty and are dropped with the blank ones; spaces around names
            // are ignored.
            List<string> lines = saved.Select(n => (n ?? "").Trim()).Where(n => n.Length > 0).ToList();
            // The marker anywhere in the list means it was saved in the present layout; the marker
            // itself is not kept as a right.
            bool seenSinceMove = lines.Any(n => Same(n, SavedSinceMove));

            List<string> rights = new List<string>();
            foreach (string line in lines.Where(n => !Same(n, SavedSinceMove)))
            {
                string[] becameSeparate;
                // Old-layout names are replaced by what they now stand for. For example, an old
                // ["Maintenance", "Cars"] gives Repairs > List, Repairs > Add, Cars and Repairs >
                // Accidents, and Tidy folds these into ["Cars", "Repairs"].
                if (!seenSinceMove && BeforeMove.TryGetValue(line, out becameSeparate))
                    rights.AddRange(becameSeparate);
                else
                    rights.Add(line);
            }
            return Tidy(rights);
        }

        /// <summary>The lines that are saved, with the marker in front of them.</summary>
        public static List<string> ToSave(IEnumerable<string> rights)
        {
            if (rights == null) return null;
            // With the marker first, a later Read takes the names as they stand and expands
            // nothing.
            return new[] { SavedSinceMove }.Concat(Tidy(rights)).ToList();
        }

        /// <summary>True when the login may be behind this page at all, whichever tab.</summary>
        public static bool MayOpenPage(ICollection<string> rights, string page)
        {
            // no list: everything
            return rights == null || rights.Any(r => Same(r, page) || IsTabOf(r, page));
        }

        /// <summary>True when the login may be behind this one tab: the whole page, or that name itself.</summary>
        public static bool MayOpenTab(ICollection<string> rights, string page, string tab)
        {
            // A right to another tab of the same page does not count: "Accounts > Tolls" opens the
            // Tolls tab but not Summary.
            return rights == null || rights.Any(r => Same(r, page) || Same(r, page + Separator + tab));
        }

        /// <summary>The tabs of this page the login has been given on their own; empty when the whole page
        /// is given.</summary>
        public static List<string> SingleTabs(ICollection<string> rights, string page)
        {
            // When the whole page is given, no single tab is listed; otherwise the line "Accounts
            // > Summary" yields "Summary".
            if (rights == null || rights.Any(r => Same(r, page))) return new List<string>();
            return rights.Where(r => IsTabOf(r, page)).Select(r => r.Substring(page.Length + Separator.Length)).ToList();
        }

        /// <summary>The rights written out: the pages the login has, with the tabs it has been given on
        /// their own.</summary>
        public static string Describe(ICollection<string> rights)
        {
            if (rights == null) return "All pages";
            if (rights.Count == 0) return "(only Home)";
            // Each page appears once, in the order of its first line. For example, ["Accounts >
            // Summary", "Cars"] reads "Accounts (only Summary), Cars".
            return string.Join(", ", rights.Select(PageOf).Distinct(StringComparer.OrdinalIgnoreCase).Select(page =>
            {
                List<string> tabs = SingleTabs(rights, page);
                return tabs.Count == 0 ? page : page + " (only " + string.Join(", ", tabs) + ")";
            }));
        }

        /// <summary>A page whose tabs are all there stands for them, the tabs of a page that is given are
        /// dropped, and the lines are sorted by the menu, then by tab, then by name.</summary>
        private static List<string> Tidy(IEnumerable<string> rights)
        {
            // The set drops duplicates that differ only in case.
            HashSet<string> all = new HashSet<string>(rights, StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, string[]> shared in SharedPages)
            {
                // A page gets its own line once every one of its tabs is present, and once the
                // page is there its tab lines are removed, so pages in SharedPages are not stored
                // together with their tabs.
                if (shared.Value.All(tab => all.Contains(shared.Key + Separator + tab))) all.Add(shared.Key);
                if (all.Contains(shared.Key)) all.RemoveWhere(r => IsTabOf(r, shared.Key));
            }

            Func<string[], string, int> place = (names, name) =>
            {
                int at = Array.FindIndex(names, n => Same(n, name));
                // Names that are not found sort after all the known ones.
                return at < 0 ? names.Length : at;
            };
            // Sorts by menu position first; pages outside MenuOrder share the last place and so
            // fall back to name order.
            return all.OrderBy(r => place(MenuOrder, PageOf(r)))
                      .ThenBy(r =>
                      {
                          string[] tabs;
                          // a whole page comes before its tabs
                          string page = PageOf(r);
                          // With no separator the line is a whole page and sorts at -1, ahead of
                          // its tabs. Tabs take their position from SharedPages, and tabs of other
                          // pages also get -1, which leaves them in name order.
                          if (page.Length >= r.Length) return -1;
                          return SharedPages.TryGetValue(page, out tabs) ? place(tabs, r.Substring(page.Length + Separator.Length)) : -1;
                      })
                      .ThenBy(r => r, StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        /// <summary>`page > tab` → `page`; a name with no tab behind it stands for itself.</summary>
        private static string PageOf(string right)
        {
            int at = right.IndexOf(Separator, StringComparison.Ordinal);
            // Splits at the first separator only.
            return at < 0 ? right : right.Substring(0, at);
        }

        private static bool IsTabOf(string right, string page)
        {
            // The separator is part of the prefix, so "Accounts" does not claim lines of a page
            // whose name merely starts with Accounts.
            return right.StartsWith(page + Separator, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
