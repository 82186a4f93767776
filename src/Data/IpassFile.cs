/*
 * Turns an I-PASS CSV export into toll and credit records for the repository to store. Read loads
 * the whole file and finds columns by header name. It then sorts each row by its collection type
 * and the sign of its amount. Toll rows with negative amounts become tolls with the amount made
 * positive. Other rows with positive amounts become credits, and the rest are dropped without
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace OBLEBEX.Data
{
    // Reads an I-PASS transaction export. Tolls come with negative amounts (the owner was charged),
    // credits with positive ones (the owner was refunded).
    internal static class IpassFile
    {
        // Just the credits.
        public static List<TollCredit> ReadCredits(string path)
        {
            // The tolls are read as well and thrown away.
            List<Toll> ignored;
            List<TollCredit> credits;
            Read(path, out ignored, out credits);
            return credits;
        }

        public static void Read(string path, out List<Toll> tolls, out List<TollCredit> credits)
        {
            var lines = new List<string>();

            // The share flags let the file be read while another program still holds it open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }

            if (lines.Count == 0)
                throw new FormatException("The file is empty.");

            List<string> header = SplitCsv(lines[0]);

            // A header matches when its trimmed text starts with the name, ignoring case. The
            // first such column wins, and a missing one gives -1.
            Func<string, int> find = name => header.FindIndex(h => h.Trim().StartsWith(name, StringComparison.OrdinalIgnoreCase));

            int accountCol   = find("Account Number");
            int tagCol       = find("TAG ID");
            int datePostCol  = find("Posting Date");
            int dateExitCol  = find("Exit Date");
            int plateCol     = find("License Plate");
            int typeCol      = find("Collection Type");
            int amountCol    = find("Amount");
            int txnCol       = find("Transaction ID");
            int plazaCol     = find("Plaza");       // the toll booth
            int directionCol = find("Direction");

            // Tag, plate, account, plaza and direction may be missing; they then read as empty.
            if (typeCol < 0 || amountCol < 0 || txnCol < 0 || (datePostCol < 0 && dateExitCol < 0))
                throw new FormatException("This doesn't look like an I-PASS file: it needs the columns Collection Type, " +
                    "Amount, Transaction ID and Posting Date.");

            tolls = new List<Toll>();
            credits = new List<TollCredit>();

            // Parsing uses US conventions whatever the machine's culture, so "-$1,234.50" becomes
            // -1234.50 once the dollar sign is removed.
            CultureInfo en = CultureInfo.GetCultureInfo("en-US");

            for (int r = 1; r < lines.Count; r++)
            {
                if (string.IsNullOrWhiteSpace(lines[r]))
                    continue;

                List<string> values = SplitCsv(lines[r]);

                // An index of -1 for a missing column, or one past the end of a short row, reads
                // as an empty string.
                Func<int, string> val = c => (c >= 0 && c < values.Count) ? values[c].Trim() : "";

                string type = val(typeCol);
                string amountText = val(amountCol);
                string transactionId = val(txnCol);

                decimal amount;
                // Rows without a transaction id are dropped because the repository matches
                // duplicates on that id.
                if (transactionId.Length == 0 || !decimal.TryParse(amountText.Replace("$", ""), NumberStyles.Number, en, out amount))
                    continue;

                DateTime postingDate, exitDate;
                bool gotPosting = DateTime.TryParse(val(datePostCol), en, DateTimeStyles.None, out postingDate);
                bool gotExit = DateTime.TryParse(val(dateExitCol), en, DateTimeStyles.None, out exitDate);
                // Each date stands in for the other when missing. Tolls take the exit date as the
                // crossing time, and credits take the posting date.
                if (!gotPosting && !gotExit)
                    continue;
                if (!gotPosting) postingDate = exitDate;
                if (!gotExit) exitDate = postingDate;

                // Any type containing TOLL counts as a toll; a zero amount becomes neither a toll
                // nor a credit.
                if (type.IndexOf("TOLL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Amounts are negative in the export. A positive one here is skipped.
                    if (amount < 0)
                    {
                        tolls.Add(new Toll
                        {
                            IpassNumber = val(tagCol),
                            PlateNumber = val(plateCol),
                            TollDateTime = exitDate,             // when the crossing happened
                            ChargeDateTime = postingDate,
                            AmountCharged = -amount,
                            TypeOfToll = type,
                            TransactionId = transactionId,
                            Plaza = val(plazaCol),
                            Direction = val(directionCol)
                        });
                    }
                }
                else if (amount > 0)
                {
                    credits.Add(new TollCredit
                    {
                        AccountNumber = val(accountCol),
                        CreditDateTime = postingDate,
                        Amount = amount,
                        CreditType = type,
                        TransactionId = transactionId
                    });
                }
            }
        }

        /// <summary>
        /// Splits on commas outside double quotes. Inside quotes, a doubled quote gives one quote
        /// character, and the enclosing quotes are dropped. A trailing comma adds an empty last
        /// field. Example: a,"b,""c""",d gives a, then b,"c", then d.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            fields.Add(current.ToString());
            return fields;
        }
    }
}
