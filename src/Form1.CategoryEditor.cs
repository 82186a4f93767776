/*
 * Part of the main form: the nested CategoryEditor keeps the Receivable and Payable categories in
 * a tree and a parent box. Every add, delete and move reloads that tree and reselects the item
 * that changed. All database work goes through TryDbOperation, and a false result stops the
 * action that called it.
 */
namespace OBLEBEX
{
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

public partial class Form1 : Form
{
        // ── Accounts categories ────────────────────────────────────────────────────────────────
        // Receivable and Payable, each with its categories and their sub categories, shown as a
        // tree, with boxes to add them and buttons to delete or move them.
        sealed partial class CategoryEditor
        {
            /// <summary>
            /// The owning form fills these fields in. The editor reaches the database only through
            /// owner.Categories and the owner's helpers.
            /// </summary>
            public Form1 owner;
            public ComboBox mainBox;
            public TableLayoutPanel form;
            public Func<Font> bold;
            public ComboBox parentBox;
            public TreeView tree;
            public Font mainFont;
            public Font categoryFont;
            public Label listTitle;
            public TextBox categoryBox;
            public Label status;
            public TextBox subCategoryBox;

            public char MainType()
            {
                // Index 1 is Payable. Any other index, including -1 when nothing is chosen, falls
                // back to Receivable.
                return mainBox.SelectedIndex == 1 ? 'P' : 'R';
            }

            public void AddHeading(string text, int row)
            {
                var label = new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(35, 91, 150),
                    Margin = new Padding(4, 8, 4, 6),
                };
                form.Controls.Add(label, 0, row);
                // The heading spans five columns so it runs across the whole row of the form.
                form.SetColumnSpan(label, 5);
            }

            /// <summary>
            /// The label goes in the given column and the input goes in the next one. The input can
            /// then stretch over span columns.
            /// </summary>
            public void AddField(string text, Control input, int row, int column, int span)
            {
                form.Controls.Add(new Label
                {
                    Text = text,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Font = bold(),
                    Margin = new Padding(4, 9, 8, 4),
                }, column, row);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 5, 14, 5);
                form.Controls.Add(input, column + 1, row);
                if (span > 1)
                {
                    form.SetColumnSpan(input, span);
                }
            }

            int EntriesUsingCategory(Category category)
            {
                return owner.Categories.EntriesUsing(category.CategoryId, null);
            }

            void MoveCategory(Category category, char to)
            {
                owner.Categories.MoveCategory(category.CategoryId, to, category.Name);
            }

            /// <summary>
            /// Rebuilds the tree and the parent box from a fresh load. It selects the given sub
            /// category if it is found, and otherwise the given category.
            /// </summary>
            public void Reload(int? selectCategoryId, int? selectSubCategoryId)
            {
                List<Category> categories = null;
                if (!TryDbOperation("Load categories", () => categories = owner.Categories.GetAll()))
                {
                    return;
                }
                // The current parent is read before the box is cleared, so it can be picked again
                // once the items are replaced.
                int? selectedParentId = (parentBox.SelectedItem as Category)?.CategoryId;

                // BeginUpdate holds off redrawing until EndUpdate, so the tree is not repainted
                // once for every node added.
                tree.BeginUpdate();
                tree.Nodes.Clear();
                TreeNode select = null;
                foreach (var type in new[] { 'R', 'P' })
                {
                    var ofType = categories.Where(c => c.CategoryType == type).ToList();
                    var mainNode = new TreeNode(Category.MainName(type).ToUpperInvariant() + "   (" + ofType.Count + (ofType.Count == 1 ? " category)" : " categories)"))
                    {
                        Tag = type,
                        NodeFont = mainFont,
                        ForeColor = type == 'R' ? Color.FromArgb(46, 125, 50) : Color.FromArgb(35, 91, 150),
                    };
                    foreach (var category in ofType)
                    {
                        var categoryNode = new TreeNode(category.Name + "   (" + category.SubCategories.Count + ")")
                        {
                            Tag = category,
                            NodeFont = categoryFont,
                        };
                        foreach (var sub in category.SubCategories)
                        {
                            var subNode = categoryNode.Nodes.Add(sub.Name);
                            subNode.Tag = sub;
                            if (selectSubCategoryId == sub.SubCategoryId)
                            {
                                select = subNode;
                            }
                        }
                        // A matching sub category, whether in this category or an earlier one,
                        // wins over a matching category.
                        if (selectCategoryId == category.CategoryId && select == null)
                        {
                            select = categoryNode;
                        }
                        mainNode.Nodes.Add(categoryNode);
                    }
                    tree.Nodes.Add(mainNode);
                }
                tree.ExpandAll();
                tree.EndUpdate();
                if (select != null)
                {
                    tree.SelectedNode = select;
                    select.EnsureVisible();
                }

                parentBox.Items.Clear();
                // The parent box holds the newly loaded Category objects. Lookups compare
                // CategoryId, because the old objects are gone.
                parentBox.Items.AddRange(categories.Cast<object>().ToArray());
                var keep = selectCategoryId ?? selectedParentId;
                // If keep is null or names a category that no longer exists, the box is left with
                // nothing selected.
                parentBox.SelectedItem = categories.FirstOrDefault(c => c.CategoryId == keep);

                var subCount = categories.Sum(c => c.SubCategories.Count);
                // For one category with three sub categories this shows "1 category, 3 sub
                // categories".
                listTitle.Text = categories.Count + (categories.Count == 1 ? " category, " : " categories, ")
                    + subCount + (subCount == 1 ? " sub category" : " sub categories");
            }

            public void Tree_AfterSelect(object sender, TreeViewEventArgs e)
            {
                var category = e.Node?.Tag as Category;
                var sub = e.Node?.Tag as SubCategory;
                // Choosing a main node only switches the Receivable/Payable box to match it.
                if (e.Node?.Tag is char main)
                {
                    mainBox.SelectedIndex = main == 'P' ? 1 : 0;
                    return;
                }
                // A sub category selects its own category as the parent. Either way, the main box
                // follows that parent's type.
                int? id = category != null ? (int?)category.CategoryId : sub?.CategoryId;
                var parent = parentBox.Items.Cast<Category>().FirstOrDefault(c => c.CategoryId == id);
                if (parent != null)
                {
                    parentBox.SelectedItem = parent;
                    mainBox.SelectedIndex = parent.CategoryType == 'P' ? 1 : 0;
                }
            }

            public void AddCategory()
            {
                // A name that is empty or only spaces is refused before any database call.
                var name = categoryBox.Text.Trim();
                if (name.Length == 0)
                {
                    MessageBox.Show("Type the category name.", "Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    categoryBox.Focus();
                    return;
                }
                var id = 0;
                var type = MainType();
                try
                {
                    // A duplicate name comes out of the guarded call as DuplicateNameException and
                    // is caught here instead. The text stays selected so it can be corrected.
                    if (!TryDbOperation("Add category", () => id = owner.Categories.AddCategory(type, name)))
                    {
                        return;
                    }
                }
                catch (DuplicateNameException ex)
                {
                    MessageBox.Show(ex.Message, "Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    categoryBox.SelectAll();
                    categoryBox.Focus();
                    return;
                }
                categoryBox.Clear();
                // Reloading with the new id selects it in the tree and makes it the parent in the
                // box, so the sub category box is ready for its children.
                Reload(id, null);
                status.Text = $"Added category \"{name}\" under {Category.MainName(type)}. You can add its sub categories below.";
                subCategoryBox.Focus();
            }

            public void AddSubCategory()
            {
                var parent = parentBox.SelectedItem as Category;
                var name = subCategoryBox.Text.Trim();
                // A missing parent is checked first. Focus then goes to whichever box needs to be
                // filled in.
                var problem = parent == null
                    ? "Choose the category first."
                    : name.Length == 0 ? "Type the sub category name." : null;
                if (problem != null)
                {
                    MessageBox.Show(problem, "Sub category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    (parent != null ? (Control)subCategoryBox : parentBox).Focus();
                    return;
                }
                var id = 0;
                try
                {
                    if (!TryDbOperation("Add sub category", () => id = owner.Categories.AddSubCategory(parent.CategoryId, name)))
                    {
                        return;
                    }
                }
                catch (DuplicateNameException ex)
                {
                    MessageBox.Show(ex.Message, "Sub category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    subCategoryBox.SelectAll();
                    subCategoryBox.Focus();
                    return;
                }
                subCategoryBox.Clear();
                // Reloading with both ids selects the new sub category under its parent, and the
                // parent stays chosen for further adds.
                Reload(parent.CategoryId, id);
                status.Text = $"Added \"{name}\" under {parent.Name}.";
                subCategoryBox.Focus();
            }

            public void AddCategoryButton_Click(object sender, EventArgs e)
            {
                AddCategory();
            }

            public void AddSubCategoryButton_Click(object sender, EventArgs e)
            {
                AddSubCategory();
            }

            public void CategoryBox_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Suppressing the key press keeps the text box from handling Enter itself once
                    // the add has run.
                    e.SuppressKeyPress = true;
                    AddCategory();
                }
            }

            public void SubCategoryBox_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    AddSubCategory();
                }
            }

            public void DeleteButton_Click(object sender, EventArgs e)
            {
                // MayDelete is checked before anything else, so a refusal there never reaches the
                // database.
                if (!owner.MayDelete())
                {
                    return;
                }
                var category = tree.SelectedNode?.Tag as Category;
                var sub = tree.SelectedNode?.Tag as SubCategory;
                if (category == null && sub == null)
                {
                    // A main node has a char Tag and can never be deleted.
                    MessageBox.Show(tree.SelectedNode?.Tag is char
                            ? "Receivable and Payable are the main categories and are always there."
                            : "Select a category or sub category in the list first.",
                        "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var used = 0;
                // Exactly one of the two ids is set, depending on what is selected. Any entry that
                // uses it blocks the delete.
                if (!TryDbOperation("Check the category", () => used = owner.Categories.EntriesUsing(category?.CategoryId, sub?.SubCategoryId)))
                {
                    return;
                }
                if (used > 0)
                {
                    MessageBox.Show(
                        $"\"{(category != null ? category.Name : sub.Name)}\" can't be deleted: {used}"
                        + (used == 1 ? " Accounts entry uses it." : " Accounts entries use it.")
                        + "\r\n\r\nDelete or change those entries first.",
                        "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string question;
                if (category != null)
                {
                    var count = category.SubCategories.Count;
                    // For a category with two sub categories, the question lists both names, each
                    // on its own indented line.
                    question = $"Delete the category \"{category.Name}\"" + (count == 0
                        ? "?"
                        : $" and its {count}{(count == 1 ? " sub category" : " sub categories")}?\r\n\r\n   "
                          + string.Join("\r\n   ", category.SubCategories.Select(x => x.Name)));
                }
                else
                {
                    question = $"Delete the sub category \"{sub.Name}\" from {(tree.SelectedNode.Parent?.Tag as Category)?.Name}?";
                }
                // No is the default button, so pressing Enter does not delete.
                if (MessageBox.Show(question + "\r\n\r\nThis can't be undone.", "Delete",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                if (!TryDbOperation("Delete", () =>
                {
                    if (category != null)
                    {
                        owner.Categories.DeleteCategory(category.CategoryId);
                        return;
                    }
                    owner.Categories.DeleteSubCategory(sub.SubCategoryId);
                }))
                {
                    return;
                }
                // After a sub category is deleted, its category is selected. After a category is
                // deleted, the id is null, so the box keeps its earlier parent only if it still
                // exists.
                Reload(sub?.CategoryId, null);
                status.Text = "Deleted " + (category != null ? $"category \"{category.Name}\"." : $"\"{sub.Name}\".");
            }

            public void MoveButton_Click(object sender, EventArgs e)
            {
                // A selected sub category moves its whole category. A main node has no Category in
                // its Tag or its parent, so it gets the message.
                var category = tree.SelectedNode?.Tag as Category ?? tree.SelectedNode?.Parent?.Tag as Category;
                if (category == null)
                {
                    MessageBox.Show("Select a category in the list first.", "Move", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The move always goes to the other main type.
                var to = category.CategoryType == 'P' ? 'R' : 'P';

                var used = 0;
                if (!TryDbOperation("Check the category", () => used = EntriesUsingCategory(category)))
                {
                    return;
                }
                // A category in use is not moved, because its entries were booked under the
                // current type.
                if (used > 0)
                {
                    MessageBox.Show(
                        $"\"{category.Name}\" can't be moved: {used}"
                        + (used == 1 ? " Accounts entry uses it" : " Accounts entries use it")
                        + " as " + category.MainCategoryName.ToLowerInvariant() + ".",
                        "Move", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(
                        $"Move \"{category.Name}\"" + (category.SubCategories.Count > 0 ? " and its sub categories" : "")
                        + $" from {category.MainCategoryName} to {Category.MainName(to)}?",
                        "Move", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    // A category with the same name may already exist under the target type. That
                    // comes out as DuplicateNameException and is shown without reloading.
                    if (!TryDbOperation("Move category", () => MoveCategory(category, to)))
                    {
                        return;
                    }
                }
                catch (DuplicateNameException ex)
                {
                    MessageBox.Show(ex.Message, "Move", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The reload selects the moved category, which now sits under its new main node.
                Reload(category.CategoryId, null);
                status.Text = $"Moved \"{category.Name}\" to {Category.MainName(to)}.";
            }
        }
    }
}
