/*
 * Turns the text of a licence's PDF417 barcode into a LicenseData record, and finds that text in a
 * picture. Parse splits the text into lines and keeps the first value for each known element code.
 * It then fills in names, address, postcode and dates, falling back from one element to another
 * when a card leaves one out. ReadFromPicture has PhotoImport make the file upright and readable,
 * then tries ZXing at several scales. It accepts a decode only when Parse gets a family name or
 * licence number out of it, so a partial read is thrown away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ZXing;
using ZXing.Common;

namespace OBLEBEX.Documents
{
    // Reads the barcode on the back of a US/Canadian driver's license.
    //
    // The barcode is PDF417 and holds an AAMVA record: a header, then one line
    // per element, each element being a three letter code and its value. The
    // codes that matter for a rental agreement:
    //
    //   DCS family name      DAC first name      DAD middle name
    //   DAA full name        DAB family name     (older licenses)
    //   DCT given names
    //   DAG street           DAH street, line 2
    //   DAI city             DAJ state           DAK postcode
    //   DAQ driver's licence number
    //   DBB date of birth    DBA expiry          DCG issuing country
    //
    // A line that does not carry the "ANSI" or "AAMVA" header is read as an
    // element anyway, because some readers strip the header.
    internal static class LicenseBarcode
    {
        /// <summary>
        /// Only lines beginning with one of these codes are kept, and the header scan uses the same
        /// set to find where the first element starts.
        /// </summary>
        static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal)
        {
            "DCS", "DAC", "DCT", "DAD", "DAA", "DAB", "DBB", "DBA", "DAG", "DAH",
            "DAI", "DAJ", "DAK", "DAQ", "DCG", "DCA", "DCB", "DCD", "DBD", "DBC",
            "DAY", "DAU", "DCF", "DDE", "DDF", "DDG", "DAW", "DAZ", "DCI", "DCJ", "DCK",
        };

        // Turns whatever the barcode reader handed back into a customer.
        // Returns null when neither a family name nor a licence number was found.
        public static LicenseData Parse(string text)
        {
            // Empty or blank input gives null, the same result as a barcode with no usable name or
            // number.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Replace("\r\n", "\n").Replace('\r', '\n')
                       .Replace('\u001E', '\n').Replace('\u001D', '\n');   // AAMVA uses record / segment separators

            // The keys are ordinal. The first line seen for a code wins, and later duplicates of
            // it are ignored.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in text.Split('\n'))
            {
                // Trimming NULs, blanks, tabs, '@' and the file separator character removes the
                // markers that surround the header and the elements.
                string line = raw.Trim('\0', ' ', '\t', '@', '\u001C');

                // The AAMVA header ("ANSI 636014100102DL00410278ZA03290008DLDAQ...")
                // carries no data the rental agreement wants. Start reading at the
                // element that follows its "DL" instead.
                int ansi = line.IndexOf("ANSI", StringComparison.Ordinal);
                if (ansi < 0) ansi = line.IndexOf("AAMVA", StringComparison.Ordinal);
                if (ansi >= 0 && !(line.Length >= 3 && Codes.Contains(line.Substring(0, 3))))
                {
                    int element = -1;
                    // Every "DL" after the header that is followed by a known code moves the
                    // start, so the last such match is used. A header line with no match is
                    // dropped whole.
                    for (int at = line.IndexOf("DL", ansi, StringComparison.Ordinal); at >= 0 && at + 5 <= line.Length; at = line.IndexOf("DL", at + 1, StringComparison.Ordinal))
                        if (Codes.Contains(line.Substring(at + 2, 3))) element = at + 2;
                    if (element < 0) continue;
                    line = line.Substring(element);
                }

                // A line needs its three-letter code plus at least one more character, so a bare
                // "DAQ" is skipped.
                if (line.Length >= 4)
                {
                    string code = line.Substring(0, 3);
                    if (Codes.Contains(code) && !values.ContainsKey(code))
                        values[code] = line.Substring(3).Trim();
                }
            }

            // Turns an absent, empty, "NONE" or "unavl" value into null, so every ?? fallback
            // below treats those cases alike.
            Func<string, string> get = code =>
            {
                string v;
                return values.TryGetValue(code, out v) && v.Length > 0 && !IsNone(v) ? v : null;
            };

            // DCS wins over DAB for the family name. DAG and DAH are joined with a space, so "12
            // MAIN ST" and "APT 4" give "12 MAIN ST APT 4".
            LicenseData data = new LicenseData
            {
                LastName = get("DCS") ?? get("DAB"),
                FirstName = get("DAC"),
                MiddleName = get("DAD"),
                Address = JoinStreet(get("DAG"), get("DAH")),
                City = get("DAI"),
                State = get("DAJ"),
                ZipCode = Zip(get("DAK")),
                LicenseNo = get("DAQ"),
            };

            // DCT holds the given names, and some licenses carry it instead of
            // DAC/DAD: the first piece is the first name, the rest the middle name.
            string fullName = get("DCT");
            if (data.FirstName == null && fullName != null)
            {
                // Splits only once: "JOHN PAUL" gives first name JOHN and middle name PAUL, and
                // "JOHN, PAUL LEE" gives JOHN and "PAUL LEE" once the leading comma and blank are
                // trimmed.
                string[] parts = fullName.Split(new[] { ',', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                data.FirstName = parts[0];
                if (data.MiddleName == null && parts.Length > 1)
                    data.MiddleName = parts[1].Trim(',', ' ');
            }

            // Still no name: DAA is the full name, family name first, its pieces
            // separated by commas or $ - or by spaces when there are neither.
            string fullDaa = get("DAA");
            if (fullDaa != null)
            {
                // DAA only fills fields that are still empty. "SMITH,JOHN,PAUL" and "SMITH JOHN
                // PAUL" both give last name SMITH, first name JOHN and middle name PAUL, while
                // "SMITH,JOHN,PAUL,JR" puts "PAUL JR" in the middle name.
                if (data.FirstName == null || data.LastName == null)
                {
                    string[] parts = fullDaa.Split(new[] { ',', '$' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                    if (parts.Length == 1) parts = fullDaa.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    if (data.LastName == null && parts.Length >= 1) data.LastName = parts[0];
                    if (data.FirstName == null && parts.Length >= 2) data.FirstName = parts[1];
                    if (data.MiddleName == null && parts.Length >= 3) data.MiddleName = string.Join(" ", parts.Skip(2));
                }
            }

            // A Canadian barcode reads year-month-day where a US one reads
            // month-day-year; the issuing country says which to try first.
            bool canada = string.Equals(get("DCG"), "CAN", StringComparison.OrdinalIgnoreCase);
            // Both dates use the same order, so on a Canadian card "19900102" reads as 2 January
            // 1990.
            data.DateOfBirth = Date(get("DBB"), canada);
            data.Expires = Date(get("DBA"), canada);

            // The issuer is taken to be the state or province found in DAJ.
            data.IssuedBy = data.State;

            // A record with a licence number but no family name is still returned, and so is the
            // reverse.
            return data.LastName == null && data.LicenseNo == null ? null : data;
        }

        static bool IsNone(string v)
        {
            // The comparison ignores case, so "None" and "UNAVL" count as empty too.
            return v.Equals("NONE", StringComparison.OrdinalIgnoreCase) || v.Equals("unavl", StringComparison.OrdinalIgnoreCase);
        }

        static string JoinStreet(string first, string second)
        {
            // Either street line may be null, and when both are null the result is null.
            if (first == null) return second;
            return second == null ? first : first + " " + second;
        }

        // "902100000", "902-100000" and "90210-0000" are all the same postcode;
        // cards print them any way they please.
        internal static string Zip(string zip)
        {
            // "902101234" becomes "90210-1234", "90210-0000" becomes "90210" because a +4 of 0000
            // is dropped, and "902101" becomes "90210". "K1A 0B1" has too few digits and comes
            // back trimmed, as written.
            if (zip == null) return null;
            string digits = new string(zip.Where(char.IsDigit).ToArray());
            // The nine-digit branch applies only when the text holds nothing but digits, dashes
            // and blanks.
            if (digits.Length == 9 && digits == zip.Replace("-", "").Replace(" ", ""))
                return digits.EndsWith("0000", StringComparison.Ordinal)
                    ? digits.Substring(0, 5) : digits.Substring(0, 5) + "-" + digits.Substring(5);
            // Five or more digits with no other characters keep only the first five.
            if (digits.Length >= 5 && digits.Length == zip.Trim().Length)
                return digits.Substring(0, 5);
            return zip.Trim();
        }

        // AAMVA dates are eight digits; the order depends on who printed the card
        // (states follow "mmddyyyy", Canadian provinces "yyyymmdd").
        internal static DateTime? Date(string text, bool canada)
        {
            if (text == null) return null;
            string digits = new string(text.Where(char.IsDigit).ToArray());
            // Separators are dropped first, so "01/02/1990" becomes "01021990". Any digit count
            // other than eight gives null.
            if (digits.Length != 8) return null;

            // The card's usual order is tried first and the other one second. On a US card
            // "19900102" fails as MMddyyyy, because month 19 does not exist, and then reads as
            // yyyyMMdd. A parsed year outside 1901–2199 also moves on to the next format.
            foreach (string f in canada ? new[] { "yyyyMMdd", "MMddyyyy" } : new[] { "MMddyyyy", "yyyyMMdd" })
            {
                DateTime d;
                if (DateTime.TryParseExact(digits, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                    && d.Year > 1900 && d.Year < 2200) return d;
            }
            return null;
        }

        // Reads the barcode in a picture.
        // Returns the raw text so the caller can put it through Parse.
        public static string ReadFromPicture(string path)
        {
            // Prepare returns null when it cannot read the file, and the original path is then
            // opened directly.
            string prepared = PhotoImport.Prepare(path);     // iPhone photos are HEIC; reads rotated
            // The bitmap is disposed once decoding ends, and only the text leaves the method.
            using (Bitmap image = (Bitmap)Image.FromFile(prepared ?? path)) return ReadFromPicture(image);
        }

        public static string ReadFromPicture(Bitmap image)
        {
            // AutoRotate, TryHarder and TryInverted let ZXing search turned, faint or
            // light-on-dark codes. PDF417 is the only format it looks for.
            var reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.PDF_417 },
                },
            };

            // Full size comes first, then smaller and larger copies, and a scaled copy is tried
            // only when its width stays within 400–6000 pixels. A 1000 px photo is tried at 1000,
            // 500 and 2000, but not at 350. A 3000 px photo is tried at 3000, 1500, 1050 and 6000.
            foreach (double shrink in new[] { 1.0, 0.5, 0.35, 2.0 })
            {
                if (shrink != 1 && (image.Width * shrink < 400 || image.Width * shrink > 6000)) continue;
                Bitmap tried = shrink == 1 ? image
                    : new Bitmap(image, (int)(image.Width * shrink), (int)(image.Height * shrink));
                try
                {
                    var result = reader.Decode(tried);
                    // A decode that Parse rejects counts as a miss, and the next size is tried.
                    if (result != null && Parse(result.Text) != null) return result.Text;
                }
                finally
                {
                    // Only the scaled copies are disposed, and the bitmap passed in stays the
                    // caller's.
                    if (tried != image) tried.Dispose();
                }
            }
            return null;
        }
    }
}
