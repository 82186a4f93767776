/*
 * Repeats of Form1 members, kept out of the build (see README): each part here is a second copy of
 * something another Form1 file holds, written against members that don't exist or that the kept
 * copy replaces. The kept copies are Form1.cs's db and repositories, Form1.Shared.cs's
 * WorkspaceBackColor and LicenseColumns, Form1.Parties.cs's Leases, the lazy Accounts, Tolls,
 * Categories and Parties of Form1.LeasePayments.cs and Form1.InspectionsAndSettings.cs,
 * Form1.InspectionsAndSettings.cs's CreateCategoryTab building Form1.CategoryEditor.cs's
 * CategoryEditor, and Form1.InspectionsAndSettings.cs's Lease Update tab.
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
        // ── From Form1.TollCredits.cs ────────────────────────────────────────────────────────────
        /// <summary>
        /// Accounts and Tolls are written in pairs for each credit, while Categories and Parties
        /// only supply lookups; all four are used inside TryDbOperation callbacks.
        /// </summary>
        private IAccountRepository Accounts { get; }
        private ITollRepository Tolls { get; }
        private ICategoryRepository Categories { get; }
        private IPartyRepository Parties { get; }

        // ── From Form1.CarsAndDrivers.cs ─────────────────────────────────────────────────────────
        /// <summary>
        /// Created on first use by Db from the application config, or set by UseServer; it is
        /// static, so every Form1 shares the same store.
        /// </summary>
        static DataStore db;

        /// <summary>
        /// Filled on first request by RepositoryFor, so each table's repository is made once per
        /// form and reused by every page and handler.
        /// </summary>
        readonly Dictionary<TableDefinition, ITableRepository> repositories =
            new Dictionary<TableDefinition, ITableRepository>();

        /// <summary>
        /// Background of the banners above the Cars and Drivers lists.
        /// </summary>
        static readonly Color WorkspaceBackColor = Color.FromArgb(34, 34, 34);

        // The fields on a driver's licence, in the order that we put them on
        // the driver form.
        static readonly string[] LicenseColumns =
        {
            "DriversLicenseNo", "ClassType", "LastName", "FirstName", "MiddleName",
            "HomeAddress", "HomeZipCode", "BirthDate", "Height", "Eyes",
            "Sex", "ExpiresOn", "Endorsements",
        };

        /// <summary>
        /// The cast throws InvalidCastException if the Leases repository does not implement
        /// ILeaseRepository.
        /// </summary>
        ILeaseRepository Leases
        {
            get { return (ILeaseRepository)RepositoryFor(Tables.Leases); }
        }

        // ── From Form1.InspectionsAndSettings.cs: the Category tab as first written ──────────────
        /// <summary>
        /// Builds the category settings tab: an entry form at the top, a header with Move and
        /// Delete, and a tree below. reload rebuilds both the tree and the parent list from the
        /// repository and can reselect a category or sub category by id. Every add, delete and move
        /// ends by calling it.
        /// </summary>
        Control CreateCategoryTab()
        {
            // Index of each main category in mainBox. It is also the index into the array returned
            // by FetchSettingsCategories, and reload relies on that.
            const int mainReceivable = 0;
            const int mainPayable = 1;
            // Returns a new Font on every call, so each label gets its own instance.
            Func<Font> bold = delegate { return new Font("Segoe UI", 9F, FontStyle.Bold); };

            ComboBox mainBox = new ComboBox();
            mainBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mainBox.Font = new Font("Segoe UI", 10F);
            mainBox.Items.Add(Category.MainName('R'));
            mainBox.Items.Add(Category.MainName('P'));
            mainBox.SelectedIndex = mainReceivable;

            // Only the Payable index gives 'P'; every other index, including none, gives 'R'.
            Func<char> mainType = delegate { return (mainBox.SelectedIndex == mainPayable) ? 'P' : 'R'; };

            TextBox categoryBox = new TextBox();
            categoryBox.MaxLength = 150;
            categoryBox.Font = new Font("Segoe UI", 10F);

            Button addCategoryButton = CreateActionButton("Add Category");

            ComboBox parentBox = new ComboBox();
            parentBox.DropDownStyle = ComboBoxStyle.DropDownList;
            parentBox.Font = new Font("Segoe UI", 10F);
            parentBox.FormattingEnabled = true;
            // Format shows each Category as "Main  >  Name" in the parent list, while the item
            // itself stays the Category object.
            parentBox.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                Category category = e.ListItem as Category;
                if (category != null)
                    e.Value = category.MainCategoryName + "  >  " + category.Name;
            };

            TextBox subCategoryBox = new TextBox();
            subCategoryBox.MaxLength = 150;
            subCategoryBox.Font = new Font("Segoe UI", 10F);

            Button addSubCategoryButton = CreateActionButton("Add Sub Category");

            Label status = new Label();
            status.AutoSize = true;
            status.ForeColor = Color.FromArgb(46, 125, 50);
            status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            status.Margin = new Padding(4, 2, 4, 4);

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Top;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The five columns are label, field, label, field and button. The two field columns
            // split the spare width evenly.
            form.ColumnCount = 5;
            form.Padding = new Padding(14, 10, 14, 4);
            form.BackColor = WorkspaceBackColor;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));

            Action<string, int> addSection = delegate(string text, int row)
            {
                Label heading = new Label();
                heading.Text = text;
                heading.AutoSize = true;
                heading.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                heading.ForeColor = Color.FromArgb(35, 91, 150);
                // Only the first heading, in row 0, gets no gap above it.
                heading.Margin = new Padding(4, (row == 0) ? 0 : 10, 4, 4);
                form.Controls.Add(heading, 0, row);
                form.SetColumnSpan(heading, 2);
            };
            // Puts the label in column and the control in column + 1 of the same row. For example,
            // addField(text, categoryBox, 1, 2, 1) places the label in column 2 and the box in
            // column 3.
            Action<string, Control, int, int, int> addField = delegate(string text, Control control, int row, int column, int columnSpan)
            {
                Label label = new Label();
                label.Text = text;
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Font = bold();
                label.Margin = new Padding(4, 2, 4, 2);
                form.Controls.Add(label, column, row);

                control.Margin = new Padding(4, 2, 4, 2);
                form.Controls.Add(control, column + 1, row);
                form.SetColumnSpan(control, columnSpan);
            };

            addSection("Add a category", 0);
            addField("Main category", mainBox, 1, 0, 1);
            addField("Category name", categoryBox, 1, 2, 1);
            addCategoryButton.Size = new Size(180, 34);
            addCategoryButton.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(addCategoryButton, 4, 1);

            addSection("Add a sub category", 2);
            addField("Category", parentBox, 3, 0, 1);
            addField("Sub category name", subCategoryBox, 3, 2, 1);
            addSubCategoryButton.Size = new Size(180, 34);
            addSubCategoryButton.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(addSubCategoryButton, 4, 3);

            // The status line sits under the fields, from column 1 to the last column.
            form.Controls.Add(status, 1, 4);
            form.SetColumnSpan(status, 4);

            Label listTitle = new Label();
            listTitle.AutoSize = true;
            listTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            listTitle.ForeColor = Color.FromArgb(35, 91, 150);
            listTitle.Margin = new Padding(4, 10, 24, 0);

            Button deleteButton = CreateActionButton("Delete");
            deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            deleteButton.Size = new Size(116, 34);
            deleteButton.Margin = new Padding(0, 2, 10, 0);
            new ToolTip().SetToolTip(deleteButton, "Delete the category or sub category selected below.");

            Button moveButton = CreateActionButton("Move");
            moveButton.Size = new Size(116, 34);
            moveButton.Margin = new Padding(0, 2, 10, 0);
            new ToolTip().SetToolTip(moveButton, "Move the category selected below to the other main category (Receivable / Payable).");

            FlowLayoutPanel listHeader = new FlowLayoutPanel();
            listHeader.Dock = DockStyle.Top;
            listHeader.Height = 46;
            listHeader.Padding = new Padding(12, 4, 12, 0);
            listHeader.WrapContents = false;
            listHeader.BackColor = WorkspaceBackColor;
            listHeader.Controls.Add(listTitle);
            listHeader.Controls.Add(moveButton);
            listHeader.Controls.Add(deleteButton);

            TreeView tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.Font = new Font("Segoe UI", 10.5F);
            tree.HideSelection = false;
            tree.ItemHeight = 26;
            tree.BorderStyle = BorderStyle.Fixed3D;
            tree.FullRowSelect = true;
            tree.ShowLines = true;

            Font categoryFont = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            Font mainFont = new Font("Segoe UI", 11.5F, FontStyle.Bold);

            //The tree holds the two main categories, their categories and each category's sub categories.
            Action<int?, int?> reload = delegate(int? selectedCategory, int? selectedSub)
            {
                // Index 0 holds the Receivable categories and index 1 the Payable ones, matching
                // mainReceivable and mainPayable.
                List<Category>[] loaded = Categories.FetchSettingsCategories();

                // BeginUpdate holds off repainting until the whole tree is rebuilt.
                tree.BeginUpdate();
                tree.Nodes.Clear();
                // The parent list is refilled with the same categories the tree gets, which also
                // clears its selection.
                parentBox.Items.Clear();
                TreeNode selected = null;
                for (int main = 0; main < 2; main++)
                {
                    char type = (main == mainPayable) ? 'P' : 'R';
                    TreeNode mainNode = new TreeNode(Category.MainName(type));
                    // Main nodes carry the type char as Tag, while category and sub category nodes
                    // carry a Category. AfterSelect and the buttons tell them apart by that Tag
                    // and by Level.
                    mainNode.Tag = type;
                    mainNode.NodeFont = mainFont;
                    mainNode.ForeColor = Color.FromArgb(35, 91, 150);

                    foreach (Category category in loaded[main])
                    {
                        TreeNode categoryNode = new TreeNode(category.Name);
                        categoryNode.Tag = category;
                        categoryNode.NodeFont = categoryFont;
                        mainNode.Nodes.Add(categoryNode);
                        parentBox.Items.Add(category);
                        // The first category whose id equals selectedCategory is chosen. A null
                        // selectedCategory never matches.
                        if (selected == null && selectedCategory == category.Id)
                        {
                            selected = categoryNode;
                            parentBox.SelectedItem = category;
                        }

                        // Sub categories are fetched with one repository call per category.
                        foreach (Category sub in Categories.FetchSubCategories(category.Id))
                        {
                            TreeNode subNode = new TreeNode(sub.Name);
                            subNode.Tag = sub;
                            categoryNode.Nodes.Add(subNode);
                            // A matching sub category replaces the category as the selected node.
                            // So reload(parent, sub) ends on the new sub category while parentBox
                            // still shows the parent.
                            if (selectedSub.HasValue && selectedSub == sub.Id)
                                selected = subNode;
                        }
                    }
                    tree.Nodes.Add(mainNode);
                }
                tree.ExpandAll();
                tree.EndUpdate();

                listTitle.Text = "Categories";
                // Setting SelectedNode raises AfterSelect, which writes the node name into
                // listTitle. With no match the title stays "Categories".
                if (selected != null)
                    tree.SelectedNode = selected;
            };

            tree.AfterSelect += delegate
            {
                status.ForeColor = Color.FromArgb(46, 125, 50);     //a new selection is a new question
                TreeNode node = tree.SelectedNode;
                if (node == null)
                {
                    listTitle.Text = "Categories";
                    return;
                }
                listTitle.Text = "Selected:  " + node.Text;
                // Selecting a main node switches the Add-a-category main box. Selecting a category
                // sets the sub category's parent. Selecting a sub category changes neither.
                if (node.Tag is char)
                    mainBox.SelectedIndex = ((char)node.Tag == 'P') ? mainPayable : mainReceivable;
                else if (node.Level == 1)
                    parentBox.SelectedItem = node.Tag;
            };

            Action addCategory = delegate
            {
                // Blank or whitespace names are refused before any repository call.
                if (String.IsNullOrWhiteSpace(categoryBox.Text))
                {
                    status.Text = "Enter a name for the category.";
                    categoryBox.Focus();
                    return;
                }
                // Duplicates are checked by the repository within the chosen main type, so the
                // same name may exist under the other main category.
                if (Categories.ExistsCategory(mainType().ToString(), categoryBox.Text))
                {
                    status.Text = "This category is already added.";
                    categoryBox.Focus();
                    return;
                }
                categoryBox.Text = categoryBox.Text.Trim();
                Category newCategory = new Category(mainType(), categoryBox.Text);
                Categories.AddCategory(newCategory);
                categoryBox.Clear();
                // reload selects the new node using the Id newCategory carries after AddCategory.
                reload(newCategory.Id, null);
                status.Text = "Category added.";
                categoryBox.Focus();
            };

            Action addSubCategory = delegate
            {
                if (String.IsNullOrWhiteSpace(subCategoryBox.Text))
                {
                    status.Text = "Enter a name for the sub category.";
                    subCategoryBox.Focus();
                    return;
                }
                // No parent chosen means nothing is added and the focus moves to the parent list.
                if (parentBox.SelectedIndex < 0)
                {
                    status.Text = "Choose the category to add the sub category under.";
                    parentBox.Focus();
                    return;
                }
                Category parentCategory = (Category)parentBox.SelectedItem;
                //Fetching again is cheap and keeps this from trusting a stale combobox backing store.
                Category parent = Categories.FetchCategory(parentCategory.MainCategoryType.ToString(), parentCategory.Name);
                if (parent == null)
                {
                    status.Text = "The selected category was not found.";
                    return;
                }
                // Duplicate sub category names are checked only under this parent.
                if (Categories.ExistsSubCategory(parent.Id, subCategoryBox.Text))
                {
                    status.Text = "This sub category is already added under " + parent.Name + ".";
                    subCategoryBox.Focus();
                    return;
                }
                subCategoryBox.Text = subCategoryBox.Text.Trim();
                Category newSubCategory = new Category(subCategoryBox.Text, parent.Id);
                Categories.AddSubCategory(newSubCategory);
                subCategoryBox.Clear();
                // Selects the parent in the list and the new sub category in the tree.
                reload(parent.Id, newSubCategory.Id);
                status.Text = "Sub category added under " + parent.Name + ".";
                subCategoryBox.Focus();
            };

            addCategoryButton.Click += delegate { addCategory(); };
            addSubCategoryButton.Click += delegate { addSubCategory(); };
            // SuppressKeyPress keeps Enter from reaching the text box, so Enter acts like the Add
            // button.
            categoryBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addCategory(); } };
            subCategoryBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addSubCategory(); } };

            deleteButton.Click += delegate
            {
                TreeNode node = tree.SelectedNode;
                if (node == null || node.Level == 0)
                    return;                 //a main category cannot be deleted
                Category category = (Category)node.Tag;
                // A category with children in the tree is refused here, so only empty categories
                // reach DeleteCategory.
                if (node.Level == 1 && node.Nodes.Count > 0)
                {
                    MessageBox.Show(this, category.Name + " cannot be deleted while it has sub categories. Delete those first.",
                        "Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string what = (node.Level == 1) ? "category" : "sub category";
                if (MessageBox.Show(this, "Delete the " + what + " " + category.Name + "?", "Delete",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                // Level 1 nodes are categories and level 2 nodes are sub categories, and each has
                // its own delete call.
                if (node.Level == 1)
                    Categories.DeleteCategory(category.Id);
                else
                    Categories.DeleteSubCategory(category.Id);
                // Nothing is reselected after a delete, because the deleted node is gone.
                reload(null, null);
                status.Text = "Deleted " + what + " " + category.Name + ".";
            };

            //Moving a category to the other main category. Its parties go with it, because the category id does not change.
            moveButton.Click += delegate
            {
                TreeNode node = tree.SelectedNode;
                // Only categories, at level 1, can move; main nodes and sub categories are
                // ignored.
                if (node == null || node.Level != 1)
                    return;
                Category category = (Category)node.Tag;
                // The target is always the other main type: P becomes R and R becomes P.
                char to = (category.MainCategoryType == 'P') ? 'R' : 'P';
                if (MessageBox.Show(this, "Move " + category.Name + " from " + Category.MainName(category.MainCategoryType) + " to " + Category.MainName(to) + "?",
                    "Move Category", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

                Categories.MoveCategory(category.Id, to);
                reload(category.Id, null);
                status.Text = "Moved " + category.Name + " to " + Category.MainName(to) + ".";
                // mainBox follows the move, so the next category added goes to the same main
                // category.
                mainBox.SelectedIndex = (to == 'P') ? mainPayable : mainReceivable;
            };

            // The tree is filled once while the tab is being built, before it is shown.
            reload(null, null);

            Panel treeHolder = new Panel();
            treeHolder.Dock = DockStyle.Fill;
            treeHolder.Padding = new Padding(14, 0, 14, 14);
            treeHolder.BackColor = WorkspaceBackColor;
            treeHolder.Controls.Add(tree);

            // The form is added last, so it docks at the very top, with the list header under it
            // and the tree filling the rest.
            Panel categoryHolder = new Panel();
            categoryHolder.Dock = DockStyle.Fill;
            categoryHolder.BackColor = WorkspaceBackColor;
            categoryHolder.Controls.Add(treeHolder);
            categoryHolder.Controls.Add(listHeader);
            categoryHolder.Controls.Add(form);
            return categoryHolder;
        }

        // ── Lease update ───────────────────────────────────────────────────────────────────────
        // The signed leases come back as one scanned file: a task reads its pages
        // (TicketReader.ReadPages), splits them into leases (SignedLeaseSplitter) and matches
        // each to a saved lease, a driver and a car.
        readonly List<SignedLeaseFound> found = new List<SignedLeaseFound>();

        // The file the leases were last read from.
        string sourcePath = null;

        /// <summary>
        /// Runs as async void from the UI thread, so everything after the await resumes on that
        /// thread and may touch controls. The read button stays disabled while the pages are read,
        /// so a second read can't start over the shared found list.
        /// </summary>
        async void readScannedLeases()
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose the file with the signed leases",
                Filter = "PDF or picture (*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff)|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff|All files (*.*)|*.*",
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                List<LeaseListRow> leases = null;
                List<LeaseCar> cars = null;
                List<LeaseDriver> drivers = null;
                // The three lists are loaded before anything on screen is cleared, so a failed
                // load leaves the previous results in the grid.
                if (!TryDbOperation("Load leases", () =>
                {
                    // LeaseDocs is only evaluated here, so getting it runs under the same guard as
                    // the loads and before the grid is cleared.
                    _ = LeaseDocs;
                    leases = Leases.GetLeases();
                    cars = Leases.GetCars();
                    drivers = Leases.GetDrivers();
                }))
                {
                    return;
                }

                // Earlier results are dropped only once the file is chosen and the data is loaded.
                found.Clear();
                mainGrid.Rows.Clear();
                saveButton.Enabled = false;
                readButton.Enabled = false;
                tsProgress.Value = 0;
                tsProgress.Visible = true;
                tsStatusLbl.ForeColor = Color.FromArgb(46, 125, 50);
                tsStatusLbl.Text = $"Reading {Path.GetFileName(dialog.FileName)}…";

                List<ScannedPage> pages = null;
                string failure = null;
                try
                {
                    // The pages are read off the UI thread, so the form keeps painting while a
                    // long PDF is read.
                    pages = await Task.Run(() => TicketReader.ReadPages(dialog.FileName,
                        // The reader can't safely change the screen, so it asks and we do.
                        (done, all) => Invoke((Action)(() =>
                        {
                            // Invoke runs this on the UI thread and holds the worker until it is
                            // done. A Maximum of at least 1 avoids a zero range, and Value is
                            // clamped because a ProgressBar rejects a Value above its Maximum. For
                            // example, done 3 and all 0 gives Maximum 1 and Value 1.
                            tsProgress.Maximum = Math.Max(1, all);
                            tsProgress.Value = Math.Min(done, tsProgress.Maximum);
                            tsStatusLbl.Text = $"Reading page {done} of {all}…";
                        }))));
                }
                catch (Exception ex) when (ex is TicketReaderException or PdfRendererException or IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
                {
                    // Only these read and file errors are turned into a status message; any other
                    // exception is not caught here.
                    failure = ex.Message;
                }
                finally
                {
                    // This runs on success and on failure alike, so the form never stays locked in
                    // its reading state.
                    tsProgress.Visible = false;
                    readButton.Enabled = true;
                }

                // A failed read and a file with no pages end the same way: a red status, with the
                // grid left empty.
                if (failure != null || pages == null || pages.Count == 0)
                {
                    tsStatusLbl.ForeColor = Color.FromArgb(183, 28, 28);
                    tsStatusLbl.Text = "Couldn't read the file: " + (failure ?? "it has no pages.");
                    return;
                }

                // The path is kept only after a successful read, so it always names the file the
                // current rows came from.
                sourcePath = dialog.FileName;
                // Split returns the lease groups and gives back the pages it did not place in any
                // lease. Match then fills in the lease, driver and car on those same objects.
                found.AddRange(SignedLeaseSplitter.Split(pages, out var notLeases));
                SignedLeaseSplitter.Match(found, leases.Select(r => r.Lease).ToList(), drivers, cars);

                // Pages that aren't a lease are left out and only listed in the status.
                render();

                var leaseCount = found.Count(f => f.Lease != null);
                // With pages 3 and 7 left out this gives "2 pages left out (not a lease): pages 3,
                // 7". With only page 4 it gives "1 page left out (not a lease): page 4". With none
                // it stays empty, and the status adds nothing.
                var leftOut = notLeases.Count == 0
                    ? ""
                    : $"{notLeases.Count} {(notLeases.Count == 1 ? "page" : "pages")} left out (not a lease): page"
                          + (notLeases.Count == 1 ? " " : "s ")
                          + string.Join(", ", notLeases.Select(p => p.Number));
                // A lease that matched no saved lease still counts here if a driver was found by
                // name. Only those with neither a lease nor a driver count as having no readable
                // name.
                var unmatchedSaved = found.Count(f => f.Lease == null && f.FolderDriver != null);
                var noName = found.Count(f => f.Lease == null && f.FolderDriver == null);
                var ratesSet = found.Count(f => f.SetsRate);
                // Each clause is added only when its count is above zero. The left-out sentence
                // follows after two spaces.
                tsStatusLbl.Text =
                    $"{pages.Count} {(pages.Count == 1 ? "page" : "pages")}: {found.Count} {(found.Count == 1 ? "lease" : "leases")} found, {leaseCount} matched to a lease"
                    + (unmatchedSaved > 0 ? $", {unmatchedSaved} with no lease in the app (blue: saved by name)" : "")
                    + (noName > 0 ? $", {noName} without a readable name (red)" : "")
                    + (ratesSet > 0 ? $"; {ratesSet} leases get their weekly rate" : "")
                    + "."
                    + (leftOut.Length > 0 ? "  " + leftOut + "." : "");
                ShowTicked();
                // Leaving a page out because it isn't a lease is right - but worth saying, because
                // someone who scanned an agreement that lost its title page should hear about it.
                if (notLeases.Count > 0)
                {
                    // The same left-out text is reused in this notice, which appears only when
                    // some pages were dropped.
                    MessageBox.Show(
                        $"The file has {pages.Count} pages and {found.Count} {(found.Count == 1 ? "lease" : "leases")}.\r\n\r\n"
                        + $"{leftOut}.\r\n\r\n"
                        + "These pages don't have the title \"Motor Vehicle Lease Agreement\", so they aren't saved anywhere.",
                        "Lease Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        // Where the leases are filed while saving.
        LeaseDocuments docs;

        void openLeaseDocs()
        {
            // Must run before markRowSaved is given a path, because that method uses docs.Root.
            docs = LeaseDocs;
        }

        bool hasItem(DataGridViewRow r) => itemOf(r) != null;

        /// <summary>
        /// Like the other row checks below, this assumes the row holds an item. hasItem is the test
        /// for rows that may not.
        /// </summary>
        bool isTickedWithLease(DataGridViewRow r) => isTicked(r) && itemOf(r).Lease != null;

        bool isTickedByName(DataGridViewRow r) => isTicked(r) && itemOf(r).Lease == null && itemOf(r).FolderDriver != null;

        /// <summary>
        /// A row counts as filed once markRowSaved has stored a path in Tag. A row marked with a
        /// null path still counts as unfiled here.
        /// </summary>
        bool isUnsavedWithoutName(DataGridViewRow r) => itemOf(r).Lease == null && itemOf(r).FolderDriver == null && itemOf(r).Tag == null;

        bool setsRate(DataGridViewRow r) => itemOf(r).SetsRate;

        void setLeaseRate(SignedLeaseFound item, decimal rate)
        {
            // Needs a matched lease. A row found only by driver name has no LeaseId to update.
            Leases.SetLeaseRate(item.Lease.LeaseId, rate);
        }

        // Marks a row as filed: remembers where its lease went and shows the result.
        void markRowSaved(DataGridViewRow row, string path, string note)
        {
            // The path is kept on the item itself, so the row checks can tell filed rows from the
            // rest.
            var item = itemOf(row);
            item.Tag = path;
            // Unticking the box and making it read-only stops the same row from being filed twice.
            row.Cells["Save"].Value = false;
            row.Cells["Save"].ReadOnly = true;
            if (path != null)
            {
                // Shown relative to the documents folder when it's inside it.
                row.Cells["File"].Value = path.StartsWith(docs.Root, StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(docs.Root.Length).TrimStart('\\')
                    : Path.GetFileName(path);
                row.Cells["File"].ToolTipText = path;
            }
            // The note is added to the item's own result text rather than replacing it.
            row.Cells["Result"].Value = item.Result + note;
            row.DefaultCellStyle.BackColor = Color.FromArgb(220, 237, 200);
        }

}
}
