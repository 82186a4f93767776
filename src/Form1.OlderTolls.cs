/*
 * Form1 runs the tolls page. It reads tolls and tag credits after matching them to leases, filters
 * them by period and showing into the grid, and writes totals to the status line. Loads run either
 * on the screen thread (loadTolls) or through a Task (loadInBackground). Both raise the shared
 * readings counter, so only the newest read may replace all, allCredits and loaded. Imports go
 * through importFile, whether from the Import dialog or from lookInDownloads, which scans off the
 * screen thread and asks first; cameBack repeats that scan each time the form is activated.
 * statements_Click writes statements for a chosen period and reports tolls with no lease, no car
 * or no place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1
    {
        /// <summary>
        /// Every toll, with the period and the showing applied before the
        /// DataGridView is built.
        /// </summary>
        void ShowTolls()
        {
            // Nothing is built until all and allCredits have been read once; after that loaded
            // stays true and every call rebuilds from the lists in memory.
            if (!loaded)
            {
                return;
            }

            int show = showBox.SelectedIndex;
            // Index 0, 1 and 2 count back 7 days, 14 days and one month from midnight today. Any
            // other index, including 3 set by ShowPicked, gives DateTime.MinValue so every toll
            // passes. With index 1, a toll 15 days old is dropped and one 14 days old at noon is
            // kept.
            DateTime since = periodBox.SelectedIndex == 0 ? DateTime.Today.AddDays(-7)
                           : periodBox.SelectedIndex == 1 ? DateTime.Today.AddDays(-14)
                           : periodBox.SelectedIndex == 2 ? DateTime.Today.AddMonths(-1)
                           : DateTime.MinValue;

            List<Toll> rows = all.Where(t => t.TollDateTime >= since).Where(t =>
            {
                // Showings 1 to 4 keep tolls for the next invoice, lease ended, can't bill, and
                // already invoiced, as in the status totals; 0 or any other index keeps every
                // toll.
                switch (show)
                {
                    case 1:
                        return waits(t);
                    case 2:
                        return leftOver(t);
                    case 3:
                        return cantBill(t);
                    case 4:
                        return t.InvoiceId != null;
                    default:
                        return true;
                }
            }).ToList();

            // Layout is suspended for the bulk add, and sizing returns to DisplayedCells
            // afterwards, so only the rows on screen are measured.
            grid.SuspendLayout();
            /// <summary>
            /// Off while the rows are added: with the sizing on, the grid tries to
            /// fit every row, which freezes the screen.
            /// </summary>
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.Rows.Clear();

            // Rows are collected in an array and added with one AddRange, so the grid handles one
            // insertion rather than one per toll.
            var built = new DataGridViewRow[rows.Count];
            for (int n = 0; n < rows.Count; n++)
            {
                Toll t = rows[n];

                var row = new DataGridViewRow();
                // CreateCells fills cells in column order, so these twelve values must stay in the
                // same order as the grid's columns.
                row.CreateCells(grid, t.TollId, t.TollDateTime, t.Place, t.PlateNumber, t.IpassNumber,
                    t.CarText, t.DriverName, t.AmountCharged, billing(t), t.TypeOfToll,
                    t.ChargeDateTime, t.TransactionId);

                // Invoiced rows keep the grid's default style. An uninvoiced row is tested for
                // waiting first, then lease ended, so any toll that is neither is coloured as
                // can't bill.
                if (t.InvoiceId == null)
                {
                    row.DefaultCellStyle = waits(t) ? waitingStyle : leftOver(t) ? leftOverStyle : cantBillStyle;
                }

                built[n] = row;
            }

            grid.Rows.AddRange(built);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.ResumeLayout();

            /// <summary>
            /// The totals are over every toll, whatever the period and the showing:
            /// all / billed / waiting / left over / can't bill, in money and in tolls.
            /// </summary>
            Func<Func<Toll, bool>, string> amount = which =>
            {
                // Each call filters all again and gives the money in C2 followed by the count in
                // brackets; three tolls of 2.50 give the currency form of 7.50 followed by " (3)".
                List<Toll> of = all.Where(which).ToList();
                return of.Sum(t => t.AmountCharged).ToString("C2", us) + " (" + of.Count.ToString("N0", us) + ")";
            };

            status.ForeColor = SoftText;
            // Only the listed count depends on the period and showing; every other figure covers
            // all tolls.
            status.Text = "All tolls " + amount(t => true)
                        + "   -   billed " + amount(t => t.InvoiceId != null)
                        + ",  next invoice " + amount(waits)
                        + ",  lease ended " + amount(leftOver)
                        + ",  can't bill " + amount(cantBill)
                        + "   -   listed " + rows.Count.ToString("N0", us);
        }

        /// <summary>
        /// Changing either box rebuilds the grid from memory without reading the database.
        /// </summary>
        void showBox_SelectedIndexChanged(object s, EventArgs e) { ShowTolls(); }
        void periodBox_SelectedIndexChanged(object s, EventArgs e) { ShowTolls(); }

        /// <summary>Button: sets the showing to the one named.</summary>
        void ShowPicked(int show)
        {
            // Setting SelectedIndex raises showBox's SelectedIndexChanged and so ShowTolls;
            // setting the period then rebuilds again only if the index actually changed.
            showBox.SelectedIndex = show;
            periodBox.SelectedIndex = 3;   // everything
        }

        /// <summary>Reads the tolls from the database, and shows them.</summary>
        void loadTolls()
        {
            // Raising readings makes any loadInBackground still awaiting find its number outdated,
            // so its result is dropped and cannot overwrite this read.
            readings++;
            // Match runs before GetAll so the tolls read already carry the latest lease matching;
            // loaded is set only when all three steps succeed.
            TryDbOperation("Load tolls", () =>
            {
                Tolls.Match();
                all = Tolls.GetAll();
                allCredits = Tolls.GetCredits();
                loaded = true;
            });

            // If no read has ever succeeded, ShowTolls returns at once and the grid stays as it
            // was.
            ShowTolls();
            showCredits(allCredits);
        }

        /// <summary>
        /// The same load on a Task, so the rows do not freeze the screen.
        /// <para>
        /// The read and the matching run off the screen thread; only the
        /// DataGridView rows are built on it, after. A newer reading overrules
        /// one still running. Problems are shown, not thrown out of an event
        /// that cannot be caught anywhere.
        /// </para>
        /// </summary>
        async Task loadInBackground()
        {
            // This call's number; a later load raises readings while this one awaits, marking this
            // result as stale.
            int mine = ++readings;
            status.ForeColor = SoftText;
            status.Text = "Reading the tolls...";

            // Results go into locals, not into all and allCredits, so the lists that ShowTolls
            // reads are only replaced on the screen thread.
            List<Toll> tolls = null;
            List<TollCredit> money = null;
            string problem = null;
            try
            {
                // Matching and reading run on a thread-pool thread; the await resumes on the
                // screen thread, so the grid and status code after it can touch controls.
                await Task.Run(() =>
                {
                    ITollRepository repo = Db.Tolls;
                    repo.Match();
                    tolls = repo.GetAll();
                    money = repo.GetCredits();
                });
            }
            catch (Exception error) when (DataError.Is(error) || error is System.InvalidOperationException
                                          || error is System.Configuration.ConfigurationErrorsException)
            {
                // Only data, invalid-operation and configuration errors become a message; any
                // other exception goes on to the caller.
                problem = error.Message;
            }

            // The result, or the error, is used only if the grid still exists and no newer read
            // has started since.
            if (!grid.IsDisposed && mine == readings)
            {
                if (problem != null)
                {
                    // Line breaks are removed so the error stays on the one-line status label.
                    status.ForeColor = Color.FromArgb(183, 28, 28);
                    status.Text = "The tolls couldn't be read. Click Refresh to try again.  ("
                                + problem.Replace("\r", "").Replace("\n", " ") + ")";
                }
                else
                {
                    all = tolls;
                    allCredits = money;
                    loaded = true;
                    ShowTolls();
                    showCredits(allCredits);
                }
            }
        }

        async void refresh1_Click(object s, EventArgs e)
        {
            // Expected read errors are caught inside loadInBackground and shown on the status
            // line, so none leave this handler.
            await loadInBackground();
        }

        void statements_Click(object s, EventArgs e)
        {
            load();
            // With no tolls at all there is no period to choose, so the user is sent to import
            // first.
            if (all.Count == 0)
            {
                MessageBox.Show("There are no tolls yet. Import the I-PASS file first.", "Toll Statements",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DateTime from, to;
            // A false answer ends here without writing anything.
            if (!ChooseTollPeriod(all, out from, out to))
            {
                return;
            }

            // Only the toll's date is compared, so both ends are whole days and included: a toll
            // late on the to day still counts.
            List<Toll> period = all.Where(t => t.TollDateTime.Date >= from && t.TollDateTime.Date <= to).ToList();
            if (period.Count == 0)
            {
                MessageBox.Show("There are no tolls from " + from.ToString("d", us)
                                + " to " + to.ToString("d", us) + ".", "Toll Statements",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            CompanyInfo company = null;
            // If the company details can't be read, company stays null and is passed that way to
            // WriteAll.
            TryDbOperation("Load company details", () => company = LoadCompanyInfo());

            string folder = TollsFolder();
            List<string> written;
            try
            {
                // Save failures such as a statement open in another program stop here with a
                // warning; other exceptions go on to the caller.
                written = TollStatementPdf.WriteAll(folder, from, to, period, company);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                MessageBox.Show("The statements couldn't be saved:\r\n\r\n" + error.Message
                                + "\r\n\r\nIf one of them is open, close it and try again.", "Toll Statements",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            /// <summary>The tolls of a car on days it had no lease, and the tolls that matched no car.</summary>
            List<Toll> noLease = period.Where(t => t.CarId != null && t.LeaseId == null).ToList();
            // A toll with no car is only in noCar, and one with a car but no lease only in
            // noLease, so the two lists never share a toll.
            List<Toll> noCar = period.Where(t => t.CarId == null).ToList();
            // Counted separately, since a toll can lack a place whether or not it matched a car or
            // lease.
            int noPlace = period.Count(t => string.IsNullOrWhiteSpace(t.Plaza));

            // Two statements for 40 tolls start "2 statements saved in:", then the folder, the
            // count, the currency total and the period.
            string message = written.Count + (written.Count == 1 ? " statement" : " statements")
                           + " saved in:\r\n" + folder
                           + "\r\n\r\n" + period.Count + " tolls, " + period.Sum(t => t.AmountCharged).ToString("C2", us)
                           + ", from " + from.ToString("d", us) + " to " + to.ToString("d", us) + ".";
            if (noLease.Count > 0)
            {
                message += "\r\n\r\n" + noLease.Count + " tolls (" + noLease.Sum(t => t.AmountCharged).ToString("C2", us)
                         + ") were on days the car had no lease: they are in the \"NO DRIVER\" statements.";
            }
            if (noCar.Count > 0)
            {
                message += "\r\n\r\n" + noCar.Count + " tolls (" + noCar.Sum(t => t.AmountCharged).ToString("C2", us)
                         + ") didn't match a car: they are in a \"NO CAR TAG\" statement for each I-PASS tag. "
                         + "Enter the tag on the car (Cars page), then make the statements again.";
            }
            if (noPlace > 0)
            {
                message += "\r\n\r\n" + noPlace + " tolls have no place yet (they were imported before places were "
                         + "kept): import the same I-PASS file again to fill them in, then make the statements again.";
            }

            MessageBox.Show(message, "Toll Statements", MessageBoxButtons.OK, MessageBoxIcon.Information);

            try
            {
                // Opening the folder comes after the statements are saved, so any failure to open
                // it is ignored.
                System.Diagnostics.Process.Start(folder);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Asks for an I-PASS transactions file and imports it.
        /// </summary>
        void importIpass()
        {
            // The dialog is set up before the using block, which still disposes it once the file
            // is chosen or the dialog is cancelled.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Choose the I-PASS file (CSV)";
            dialog.Filter = "I-PASS file (*.csv)|*.csv|All files (*.*)|*.*";
            using (dialog)
            {
                /// <summary>
                /// The file is usually saved in Downloads, so the dialog opens there.
                /// </summary>
                string downloads = DownloadsFolder();
                if (Directory.Exists(downloads))
                {
                    dialog.InitialDirectory = downloads;
                }

                // Cancel leaves without importing anything.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                importFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Reads an I-PASS file and puts it into the database: the same work for
        /// the Import button and for the file found in Downloads.
        /// </summary>
        void importFile(string path)
        {
            List<Toll> fileTolls;
            List<TollCredit> fileCredits;
            try
            {
                // Read fills both lists; format, file and access errors are shown and stop before
                // the database is touched.
                IpassFile.Read(path, out fileTolls, out fileCredits);
            }
            catch (Exception error) when (error is FormatException || error is IOException || error is UnauthorizedAccessException)
            {
                MessageBox.Show("Couldn't read the file:\r\n\r\n" + error.Message, "Import I-PASS File",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A file with neither tolls nor credits ends here, so nothing is saved or matched.
            if (fileTolls.Count == 0 && fileCredits.Count == 0)
            {
                MessageBox.Show("No tolls or credits were found in this file.", "Import I-PASS File",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int newTolls = 0, newCredits = 0;
            // The Add calls return how many rows were new, and Match runs after both so new tolls
            // get their lease at once; a failed save ends the import.
            if (!TryDbOperation("Save the I-PASS file", () =>
            {
                newTolls = Tolls.AddTolls(fileTolls);
                newCredits = Tolls.AddCredits(fileCredits);
                Tolls.Match();
            }))
            {
                return;
            }

            /// <summary>
            /// Every credit that is not in the expenses yet, from this file or an
            /// earlier one, is put in together.
            /// </summary>
            List<TollCredit> waitingCredits = null;
            // A credit with no AccountEntryId is not in the expenses yet, whichever file brought
            // it. If this read fails, waitingCredits stays null and inExpenses is 0.
            TryDbOperation("Load I-PASS credits", () => waitingCredits = Tolls.GetCredits()
                                                                              .Where(c => c.AccountEntryId == null).ToList());
            int inExpenses = waitingCredits != null && waitingCredits.Count > 0
                             ? AddTollCreditsToExpenses(waitingCredits, false) : 0;

            load();

            /// <summary>
            /// The tolls that this file carried, once they are in, and the ones
            /// among them that cannot be billed yet.
            /// </summary>
            HashSet<string> fileIds = new HashSet<string>(fileTolls.Select(t => t.TransactionId));
            // inFile is found in all, which also holds tolls saved by an earlier import, so the
            // matched and not-yet counts cover the whole file and not only the new rows.
            List<Toll> inFile = all.Where(t => fileIds.Contains(t.TransactionId)).ToList();
            // notYet holds the uninvoiced tolls that are not waiting for an invoice: the
            // lease-ended and can't-bill ones.
            List<Toll> notYet = inFile.Where(t => t.InvoiceId == null && !waits(t)).ToList();

            // A file with 10 tolls, 3 of them new, starts "Tolls in the file: 10 (total), 3 new.";
            // the expenses part appears only when inExpenses is above 0.
            string message
                = "Tolls in the file: " + fileTolls.Count + " (" + fileTolls.Sum(t => t.AmountCharged).ToString("C2", us)
                + "), " + newTolls + " new." + "\r\n" + "Money added to I-PASS: " + fileCredits.Count + " ("
                + fileCredits.Sum(c => c.Amount).ToString("C2", us) + "), " + newCredits + " new"
                + (inExpenses > 0 ? "; " + inExpenses + " put into your expenses." : ".") + "\r\n\r\nMatched to a driver's lease: "
                + inFile.Count(t => t.InvoiceId != null || waits(t))
                + " tolls. They are billed on each driver's next weekly invoice, with the weekly toll fee (Settings > Company).";
            if (notYet.Count > 0)
            {
                message += "\r\n\r\nCan't be billed yet: " + notYet.Count + " tolls (" + notYet.Sum(t => t.AmountCharged).ToString("C2", us)
                        + "). The Billing column says why:\r\n"
                        + " - No car with this I-PASS tag: enter the tag number on the car (Cars page).\r\n"
                        + " - No lease that day: add the driver's lease for that car (or the company pays it).\r\n"
                        + " - Lease has no weekly rate: enter the rate on the lease.\r\n"
                        + " - Lease ended: the driver has left, and that lease gets no more invoices. "
                        + "To charge the toll, add it to the driver's last invoice (Invoices > Adjust).\r\n"
                        + "They are matched again each time this tab opens.";
            }

            MessageBox.Show(message, "Import I-PASS File", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void importButton_Click(object s, EventArgs e)
        {
            importIpass();
        }

        /// <summary>True while the tolls grid is shown on a form.</summary>
        bool lookForTollFile()
        {
            // FindForm returns null once the grid is taken off its form, so a hidden or removed
            // page never gets a question.
            return !grid.IsDisposed && grid.Visible && grid.FindForm() != null;
        }

        /// <summary>
        /// Looks in the Downloads folder for an I-PASS file that has not been imported
        /// yet, and offers to import it. Run after the first load, and each time the
        /// program is activated again.
        /// </summary>
        async Task lookInDownloads()
        {
            // The flag keeps scans from overlapping, as when activation events arrive while the
            // question is open; finally clears it on every return.
            if (lookingForTollFile)
            {
                return;
            }
            lookingForTollFile = true;
            try
            {
                // The scan on the worker thread gets the list references as they were at the
                // start, not the fields, which a load can replace meanwhile.
                List<Toll> saved = all;
                List<TollCredit> savedCredits = allCredits;
                NewTollFile found = null;
                try
                {
                    // Data, file and access errors during the scan end the check silently, since
                    // nobody asked for it.
                    found = await Task.Run(() => FindNewTollFile(saved, savedCredits));
                }
                catch (Exception error) when (DataError.Is(error) || error is System.InvalidOperationException
                                                                  || error is IOException || error is UnauthorizedAccessException)
                {
                    return;
                }

                // The page is checked again after the await, since the user may have left it while
                // the scan ran.
                if (found == null || !lookForTollFile())
                {
                    return;
                }

                /// <summary>
                /// Not asked again this run, yes or no.
                /// </summary>
                tollFilesSeen.Add(found.Key);

                // The date range is shown only when there are new tolls, since Min and Max throw
                // on an empty list.
                string period = found.Tolls.Count > 0
                              ? "\r\nNew tolls from " + found.Tolls.Min(t => t.TollDateTime).ToString("d", us)
                                + " to " + found.Tolls.Max(t => t.TollDateTime).ToString("d", us) + "."
                              : "";
                DialogResult answer = MessageBox.Show("A new I-PASS file was found in your Downloads folder:\r\n"
                                                    + found.File.Name + "  (downloaded " + found.File.LastWriteTime.ToString("g", us) + ")\r\n\r\n"
                                                    + found.Tolls.Count + (found.Tolls.Count == 1 ? " toll" : " tolls")
                                                    + " (" + found.Tolls.Sum(t => t.AmountCharged).ToString("C2", us) + ") and "
                                                    + found.Credits + (found.Credits == 1 ? " payment" : " payments")
                                                    + " to I-PASS are not saved yet." + period + "\r\n\r\nImport it now?",
                                                      "New I-PASS file", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer == DialogResult.Yes)
                {
                    // Yes runs the same import as the Import button, with its messages.
                    importFile(found.File.FullName);
                }
            }
            finally
            {
                lookingForTollFile = false;
            }
        }

        /// <summary>
        /// When the program is activated again: looks in Downloads while the tolls
        /// are on screen, and stops listening once the grid is gone.
        /// </summary>
        async void cameBack(object s, EventArgs e)
        {
            // Once the grid is disposed, the handler unsubscribes itself, so later activations do
            // nothing.
            if (grid.IsDisposed)
            {
                Activated -= cameBack;
                return;
            }
            if (!lookForTollFile())
            {
                return;
            }
            await lookInDownloads();
        }

        void split_SizeChanged(object s, EventArgs e)
        {
            // BeginInvoke defers placeSplitter until the current size change has been handled, so
            // it reads the new Height.
            split.BeginInvoke(new Action(placeSplitter));
        }

        /// <summary>Gives the top panel 65% of the height, when there is room.</summary>
        void placeSplitter()
        {
            if (split.Height > 300)
            {
                // A height of 600 gives a splitter at 390; at 300 or less the distance is left as
                // it is.
                split.SplitterDistance = split.Height * 65 / 100;
            }
        }

        /// <summary>Reads the tolls, then looks in Downloads for a new file.</summary>
        async void loadThenLook()
        {
            // The scan waits for the read, so it compares against the freshly read lists, or the
            // earlier ones if the read failed.
            await loadInBackground();
            await lookInDownloads();
        }
    }
}
