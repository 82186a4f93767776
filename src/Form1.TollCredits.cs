/*
 * Turns a batch of toll credits into payment-type account entries. AddTollCreditsToExpenses sorts
 * the credits by date and settles the category, either from a lone toll-named sub category or
 * through ChooseTollExpenseCategory's modal dialog. It then finds or creates the toll operator
 * party, writes one entry per credit and links each credit to its new entry id. Every database
 * step runs through TryDbOperation, whose false result stops the flow before later steps. The
 * method returns how many credits were written, which is zero on cancel or when the party step
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Adds the given toll credits to Accounts > Payment as one expense entry each, paid to the
        /// "I-PASS (Illinois Tollway)" party by card, and links each TollCredit row to its entry.
        ///
        /// Category: when not asking and there is exactly one toll sub category (a sub category named
        /// Toll / I-PASS) under an expense category, it is used automatically, with no dialog. Otherwise
        /// the user chooses the category and sub category in a dialog. Nothing at all is done when the
        /// user cancels the dialog.
        ///
        /// ask: always show the dialog, and show a result message afterwards.
        /// </summary>
        private int AddTollCreditsToExpenses(List<TollCredit> credits, bool ask)
        {
            // Amounts in the result message are formatted as US dollars whatever the machine's
            // culture is.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            // Sorting by credit time writes entries in date order and keeps credits.Take(done)
            // below aligned with the credits actually written.
            credits = credits.OrderBy(c => c.CreditDateTime).ToList();
            Category category = null;
            SubCategory subCategory = null;

            // Exactly one toll sub category under the expense categories is simply used, with no
            // dialog. The dialog opens if there is more than one toll sub category or none at all.
            if (!ask)
            {
                List<Category> categories = null;
                // If the load does not assign categories, the ?? fallback below yields no matches
                // and the dialog takes over.
                TryDbOperation("Load categories", () => categories = Categories.GetAll().Where(c => c.CategoryType == 'P').ToList());
                // Pairs each toll-named sub category with its parent; e.g. a category Payments
                // holding both Tolls and I-PASS gives two pairs, so the user is asked.
                var tolls = (categories ?? new List<Category>())
                    .SelectMany(c => c.SubCategories.Where(x => IsTollName(x.Name)).Select(x => Tuple.Create(c, x)))
                    .ToList();
                if (tolls.Count == 1)
                {
                    category = tolls[0].Item1;
                    subCategory = tolls[0].Item2;
                }
            }

            // category is still null when ask is set or when the automatic pick found zero or
            // several matches; a cancelled or failed dialog returns 0 before anything is written.
            if (category == null && !ChooseTollExpenseCategory(credits, out category, out subCategory))
            {
                return 0;
            }
            int partyId = 0;
            // The party is matched by name ignoring case and created on first use, so repeated
            // runs reuse one party row; if this step fails, nothing is written.
            if (!TryDbOperation("Find the I-PASS party", () =>
            {
                var party = Parties.GetAll().FirstOrDefault(p => string.Equals(p.Name, "I-PASS (Illinois Tollway)",
                    StringComparison.OrdinalIgnoreCase));
                partyId = party != null ? party.PartyId : Parties.Add("I-PASS (Illinois Tollway)", null, "Added by Accounts > Tolls");
            }))
            {
                return 0;
            }
            int done = 0;
            // done is incremented only after both the entry insert and the credit link return, so
            // if the loop stops partway, done counts just the first credits of the sorted list
            // that were fully written.
            TryDbOperation("Add I-PASS credits to the expenses", () =>
            {
                foreach (var credit in credits)
                {
                    // The entry date drops the time of day, Reference ties the entry back to the
                    // toll transaction, and a '(none)' choice in the dialog leaves SubCategoryId
                    // null.
                    int entryId = Accounts.Add(new AccountEntry
                    {
                        EntryType = 'P',
                        EntryDate = credit.CreditDateTime.Date,
                        PartyId = partyId,
                        CategoryId = category.CategoryId,
                        SubCategoryId = subCategory?.SubCategoryId,
                        Amount = credit.Amount,
                        PaymentMethod = "Card",
                        Reference = "I-PASS " + credit.TransactionId,
                        Notes = credit.CreditType
                    });
                    Tolls.SetCreditEntry(credit.CreditId, entryId);
                    done++;
                }
            });
            // Without ask no message is shown, and callers only get the count.
            if (done > 0 && ask)
            {
                // Take(done) sums only the written credits; e.g. credits of 2.50, 4.00 and 1.25
                // with the loop stopping after two give '2 credits added ... $6.50'.
                MessageBox.Show(done + (done == 1 ? " credit" : " credits") + " added to the expenses (Accounts > Payment): "
                    + credits.Take(done).Sum(c => c.Amount).ToString("C2", culture)
                    + ", category " + category.Name + (subCategory != null ? " / " + subCategory.Name : "") + ".",
                    "Add to Expenses", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return done;
        }

        /// <summary>
        /// Matches a name containing 'toll' or, once hyphens are removed, 'ipass', ignoring case:
        /// 'Tolls', 'I-PASS' and 'Ipass fees' match, 'Parking' does not, and a null name counts as
        /// empty and never matches.
        /// </summary>
        private static bool IsTollName(string name)
        {
            name = name ?? "";
            return name.IndexOf("toll", StringComparison.OrdinalIgnoreCase) >= 0
                || name.Replace("-", "").IndexOf("ipass", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The dialog for adding the toll credits to the expenses: an expense category (Expenses
        /// group, i.e. type P) and a sub category for it. A category named Toll / Tolls / I-PASS is
        /// selected by default.
        /// </summary>
        private bool ChooseTollExpenseCategory(List<TollCredit> credits, out Category category, out SubCategory subCategory)
        {
            category = null;
            subCategory = null;

            List<Category> categories = null;
            // Only type P categories are offered; a failed load returns false, so the caller
            // writes nothing.
            if (!TryDbOperation("Load categories", () => categories = Categories.GetAll().Where(c => c.CategoryType == 'P').ToList()))
            {
                return false;
            }
            // An empty list shows guidance and also returns false instead of opening an empty
            // dialog.
            if (categories.Count == 0)
            {
                MessageBox.Show("Add an expense (" + Category.MainName('P') + ") category in Settings > Category first, e.g. Payments with the sub category Tolls.",
                    "Add to Expenses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Same test as IsTollName, used here to pick the default selections in the dialog.
            Func<string, bool> isToll = name => name.IndexOf("toll", StringComparison.OrdinalIgnoreCase) >= 0
                || name.Replace("-", "").IndexOf("ipass", StringComparison.OrdinalIgnoreCase) >= 0;
            // The form is disposed when the using block ends, after the selections have been read.
            using (var dialog = new Form
            {
                Text = "Add to Expenses",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(430, 210),
                Font = new Font("Segoe UI", 10F),
                ShowInTaskbar = false
            })
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                var info = new Label
                {
                    AutoSize = false,
                    Location = new Point(16, 12),
                    Size = new Size(400, 44),
                    Text = credits.Count + (credits.Count == 1 ? " credit, " : " credits, ")
                        + credits.Sum(c => c.Amount).ToString("C2", culture) + ", paid to I-PASS (Illinois Tollway) by card. Put them under:"
                };
                var categoryBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, 62), Width = 270 };
                var subBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, 100), Width = 270 };
                var ok = new Button { Text = "Add", DialogResult = DialogResult.OK, Location = new Point(224, 158), Size = new Size(90, 34) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(320, 158), Size = new Size(90, 34) };
                dialog.Controls.AddRange(new Control[]
                {
                    info,
                    new Label { Text = "Category", AutoSize = true, Location = new Point(16, 66) },
                    categoryBox,
                    new Label { Text = "Sub category", AutoSize = true, Location = new Point(16, 104) },
                    subBox,
                    ok,
                    cancel
                });
                // Enter triggers Add and Escape triggers Cancel, and each button's DialogResult
                // closes the dialog with that result.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                categoryBox.Items.AddRange(categories.Cast<object>().ToArray());
                // Each change of category rebuilds the sub category list with a leading '(none)';
                // the last toll-named sub category ends up selected, otherwise '(none)' is.
                categoryBox.SelectedIndexChanged += delegate
                {
                    var c = categoryBox.SelectedItem as Category;
                    subBox.Items.Clear();
                    subBox.Items.Add("(none)");
                    foreach (var sub in c?.SubCategories ?? new List<SubCategory>())
                    {
                        subBox.Items.Add(sub);
                        if (isToll(sub.Name))
                        {
                            subBox.SelectedItem = sub;
                        }
                    }
                    if (subBox.SelectedIndex < 0)
                    {
                        subBox.SelectedIndex = 0;
                    }
                };
                // The handler is attached before this assignment, so setting the default fills the
                // sub category list; the default is the first toll-named category, then one named
                // Payments, then the first in the list.
                var preferred = categories.FirstOrDefault(c => isToll(c.Name))
                    ?? categories.FirstOrDefault(c => string.Equals(c.Name, "Payments", StringComparison.OrdinalIgnoreCase))
                    ?? categories[0];
                categoryBox.SelectedItem = preferred;

                // Closing by Cancel, Escape or the title bar returns false with both outputs null.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                category = categoryBox.SelectedItem as Category;
                // '(none)' is a string, not a SubCategory, so the as cast turns it into null.
                subCategory = subBox.SelectedItem as SubCategory;
                // A null subCategory is a valid choice; only a missing category counts as no
                // choice.
                return category != null;
            }
        }
    }
}
