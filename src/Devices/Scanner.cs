/*
 * Finds WIA scanners and scans pages from them, returning each page as JPEG bytes.
 * ListInBackground runs List on its own STA thread. List keeps only devices of scanner type that
 * accept Connect, and skips a network device first if EsclScanner.Reachable says no. Scan picks a
 * route: flatbed scans go through WIA with colour, resolution and full area set; feeder scans go
 * over eSCL when EsclScanner.FindAddress resolves the device's unique id, otherwise through WIA
 * with the driver's settings and greyed afterwards. WIA failures come back as ScannerException
 * with advice from Explain, and a feeder job cut short keeps its pages and records the reason in
 * StoppedEarly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace OBLEBEX.Devices
{
    internal static class Scanner
    {
        /// <summary>
        /// Passed to ShowTransfer as the transfer format, so every page comes back as JPEG bytes
        /// that ToGrey can decode.
        /// </summary>
        const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// The value that DeviceInfo.Type is compared against when listing; the ids after it are
        /// WIA property ids, the first group read or set on the device and the second group on its
        /// scan item.
        /// </summary>
        const int ScannerDeviceType = 1;
        const int DocumentHandlingCapabilities = 3086;
        const int DocumentHandlingSelect = 3088;
        const int Pages = 3096;

        const int CurrentIntent = 6146;
        const int BitsPerPixel = 4104;
        const int HorizontalResolution = 6147;
        const int VerticalResolution = 6148;
        const int HorizontalStart = 6149;
        const int VerticalStart = 6150;
        const int HorizontalExtent = 6151;
        const int VerticalExtent = 6152;

        /// <summary>
        /// Looks for scanners on a background thread and reports what it found on the form's thread.
        /// </summary>
        /// <remarks>
        /// Windows' scanning software is built on COM, and COM's raw plumbing is set to
        /// apartment threading rather than free threading - whichever thread created the
        /// manager can then only end up talking back to the same thread. So the manager must
        /// be created, used and discarded entirely on one dedicated thread, rather than being
        /// created off it and used somewhere else.
        /// </remarks>
        public static void ListInBackground(Action<List<ScannerInfo>, string> done)
        {
            // The callback is invoked on this worker thread, not the caller's, so a form has to
            // marshal any UI update itself.
            Thread t = new Thread(() =>
            {
                List<ScannerInfo> found = null;
                string problem = null;

                try
                {
                    found = List();
                }
                catch (ScannerException ex)
                {
                    problem = ex.Message;
                }
                catch (COMException ex)
                {
                    problem = "Couldn't list scanners: " + ex.Message;
                }

                // The list is never null: on failure it is empty and problem holds the message,
                // and on success problem is null.
                done(found ?? new List<ScannerInfo>(), problem);
            })
            {
                IsBackground = true,
                Name = "Scanner list"
            };

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static List<ScannerInfo> List()
        {
            // The label is handed to FreezeWatch.Doing for as long as the search runs, and the
            // using block ends that call on return or on a throw.
            using (FreezeWatch.Doing("looking for scanners"))
            {
                return ListCore();
            }
        }

        static List<ScannerInfo> ListCore()
        {
            List<ScannerInfo> found = new List<ScannerInfo>();
            // A fresh manager is created on each call, so the list is taken from whatever WIA
            // reports at that moment.
            dynamic manager = CreateManager();

            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((int)info.Type != ScannerDeviceType)
                    continue;

                // A network scanner that doesn't answer is skipped before Connect, which can
                // hang for a long time on a device that's switched off.
                string address = null;
                try
                {
                    // A failure while reading the id leaves address null, so the device is still
                    // tried by Connect below.
                    address = EsclScanner.FindAddress(
                        Convert.ToString(PropertyValue(info.Properties, "Unique Device ID")));
                }
                catch (COMException) { }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

                // Only a device that resolves to a network address gets this check, with 3000
                // passed as the limit; local devices go straight to Connect.
                if (address != null && !EsclScanner.Reachable(address, 3000))
                    continue;

                try
                {
                    // The connection is only a probe and is discarded; a device that refuses it is
                    // left out of the list.
                    info.Connect();
                }
                catch (COMException)
                {
                    continue;
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    continue;
                }

                found.Add(new ScannerInfo
                {
                    Id = (string)info.DeviceID,
                    Name = Convert.ToString(PropertyValue(info.Properties, "Name"))
                });
            }

            return found;
        }

        /// <summary>
        /// What happened the last time a scan came up short, or null if nothing did.
        /// </summary>
        public static string StoppedEarly { get; private set; }

        /// <summary>
        /// Lets other code in the assembly record a reason for a short job; ScanCore clears the
        /// value at the start of each scan.
        /// </summary>
        internal static void NoteStoppedEarly(string why)
        {
            StoppedEarly = why;
        }

        /// <summary>
        /// The stable id of the scanner, used to find its network (eSCL) address.
        /// </summary>
        static string UniqueDeviceId(ScannerInfo scanner)
        {
            try
            {
                // The device is found again by DeviceID because ScannerInfo only carries the id
                // and name.
                dynamic manager = CreateManager();
                foreach (dynamic info in manager.DeviceInfos)
                {
                    if ((string)info.DeviceID != scanner.Id)
                        continue;

                    string uid = Convert.ToString(PropertyValue(info.Properties, "Unique Device ID"));
                    // The id is read from the device info first, and a Connect is done only when
                    // that is blank.
                    if (!string.IsNullOrWhiteSpace(uid))
                        return uid;

                    dynamic device = info.Connect();
                    return Convert.ToString(PropertyValue(device.Properties, "Unique Device ID"));
                }
            }
            catch (COMException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            catch (ScannerException) { }

            // Returned both when no device matches and when any of the caught errors occurs, and
            // ScanCore hands it to EsclScanner.FindAddress as is.
            return null;
        }

        /// <summary>
        /// Scans one page from the glass, or every page in the feeder.
        /// </summary>
        public static List<byte[]> Scan(ScannerInfo scanner, bool useFeeder, ScanColor color, int dpi)
        {
            using (FreezeWatch.Doing("scanning on " + (scanner == null ? "?" : scanner.Name)))
            {
                return ScanCore(scanner, useFeeder, color, dpi);
            }
        }

        static List<byte[]> ScanCore(ScannerInfo scanner, bool useFeeder, ScanColor color, int dpi)
        {
            // Cleared first so a value left by an earlier scan can't be read as belonging to this
            // one.
            StoppedEarly = null;

            try
            {
                // Flatbed: colour and resolution go to the driver, and the scan area is widened to
                // the whole glass.
                if (!useFeeder)
                    return ScanOnce(scanner, false, color, dpi, true);

                // Network scanners are driven over eSCL directly for feeder scans.
                string escl = EsclScanner.FindAddress(UniqueDeviceId(scanner));
                if (escl != null)
                    return EsclScanner.ScanFeeder(escl, color, dpi);

                // The feeder is scanned with the driver's own settings; grey is made afterwards.
                List<byte[]> pages = ScanOnce(scanner, true, null, null, false);
                // Any ScanColor other than Color is turned grey page by page, and each page is
                // decoded and re-encoded as JPEG.
                if (color != ScanColor.Color)
                {
                    for (int i = 0; i < pages.Count; i++)
                        pages[i] = ToGrey(pages[i]);
                }

                return pages;
            }
            catch (COMException ex)
            {
                // A ScannerException thrown inside ScanOnce isn't caught here and reaches the
                // caller unchanged.
                throw new ScannerException(Explain(ex), ex);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
            {
                throw new ScannerException("The scanner's driver gave an unexpected answer: " + ex.Message, ex);
            }
        }

        static List<byte[]> ScanOnce(ScannerInfo scanner, bool useFeeder, ScanColor? color, int? dpi, bool setArea)
        {
            List<byte[]> pages = new List<byte[]>();

            // A fresh manager is needed because the caller's thread may differ from the one that
            // listed the devices.
            dynamic manager = CreateManager();

            // The manager has to be asked again rather than handed back: Connect belongs to the
            // device info, and is what gives us an item to scan from at all.
            dynamic found = null;
            foreach (dynamic info in manager.DeviceInfos)
            {
                // Every device is checked, so if two share an id the last one wins.
                if ((string)info.DeviceID == scanner.Id)
                    found = info;
            }

            if (found == null)
                throw new ScannerException(
                    "\"" + scanner.Name + "\" isn't available any more. Check it's switched on and connected, then click Refresh.",
                    null);

            dynamic device = found.Connect();

            if (useFeeder)
            {
                // The feeder branch writes 1 to DocumentHandlingSelect and the flatbed branch
                // writes 2. A scanner counts as having no feeder if it reports no feeder bit or
                // refuses that write.
                if (!HasFeeder(device.Properties) || !TrySet(device.Properties, DocumentHandlingSelect, 1))
                    throw new ScannerException("\"" + scanner.Name + "\" has no document feeder. Choose Flatbed (glass).", null);

                // A refusal here is ignored and the loop below keeps pulling pages until the
                // feeder reports empty.
                TrySet(device.Properties, Pages, 1);
            }
            else
            {
                TrySet(device.Properties, DocumentHandlingSelect, 2);
            }

            dynamic item = device.Items[1];
            dynamic properties = item.Properties;

            if (useFeeder)
            {
                if (color.HasValue)
                    TrySet(properties, BitsPerPixel, NearestAllowed(properties, BitsPerPixel, color.Value == ScanColor.Color ? 24 : 8));

                if (dpi.HasValue)
                {
                    TrySet(properties, HorizontalResolution, NearestAllowed(properties, HorizontalResolution, dpi.Value));
                    TrySet(properties, VerticalResolution, NearestAllowed(properties, VerticalResolution, dpi.Value));
                }
            }
            else
            {
                if (color.HasValue)
                    TrySet(properties, CurrentIntent, (int)color.Value);

                if (dpi.HasValue)
                {
                    // Flatbed resolutions are written as asked for, and a value the driver refuses
                    // is dropped by TrySet.
                    TrySet(properties, HorizontalResolution, dpi.Value);
                    TrySet(properties, VerticalResolution, dpi.Value);
                }
            }

            if (setArea)
            {
                // The origin is set before the extents, so each extent's maximum is measured from
                // the top-left corner.
                TrySet(properties, HorizontalStart, 0);
                TrySet(properties, VerticalStart, 0);
                SetToMaximum(properties, HorizontalExtent);
                SetToMaximum(properties, VerticalExtent);
            }

            dynamic dialog = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.CommonDialog"));

            // For the flatbed the loop body runs exactly once, because the while condition is
            // false.
            do
            {
                dynamic transferred;
                try
                {
                    transferred = dialog.ShowTransfer(item, FormatJpeg, false);
                }
                catch (COMException ex)
                {
                    // Running out of pages while pulling from the feeder is how the feeder tells
                    // us there's nothing left - that's the end of the job, not a failure. By
                    // then there's at least one page to show.
                    if (useFeeder && IsFeederEmpty(ex) && pages.Count > 0)
                        break;

                    // Any other error after a page has come through keeps the pages so far and
                    // tells the user why the job stopped early.
                    if (useFeeder && pages.Count > 0)
                    {
                        StoppedEarly = Explain(ex);
                        break;
                    }

                    // With no page yet, or for the flatbed, the error goes to ScanCore, which
                    // turns it into a ScannerException using Explain.
                    throw;
                }

                // A null transfer ends the job without an error, keeping whatever pages were
                // collected.
                if (transferred == null)
                    break;

                pages.Add((byte[])transferred.FileData.BinaryData);
            } while (useFeeder);

            return pages;
        }

        static byte[] ToGrey(byte[] jpeg)
        {
            using (MemoryStream input = new MemoryStream(jpeg))
            using (Image source = Image.FromStream(input))
            using (Bitmap grey = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            using (MemoryStream output = new MemoryStream())
            {
                // The source resolution is copied, so the grey JPEG keeps the same DPI as the
                // scan.
                grey.SetResolution(source.HorizontalResolution, source.VerticalResolution);

                // Each output channel becomes 0.299R + 0.587G + 0.114B and alpha passes through.
                // Pure red (255,0,0) becomes about 76 in all three channels, so the 24-bit result
                // is grey.
                ColorMatrix mono = new ColorMatrix(new float[][]
                {
                    new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                    new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                    new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 }
                });
                using (ImageAttributes attributes = new ImageAttributes())
                using (Graphics g = Graphics.FromImage(grey))
                {
                    attributes.SetColorMatrix(mono);
                    g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                        0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }

                // Saving re-encodes the page as JPEG, so the greyed page goes through JPEG
                // compression again.
                grey.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the setting closest to wanted. On any read error, or when the property is
        /// missing or not list or range style, wanted comes back unchanged.
        /// </summary>
        static int NearestAllowed(dynamic properties, int id, int wanted)
        {
            try
            {
                foreach (dynamic p in properties)
                {
                    if ((int)p.PropertyID != id)
                        continue;

                    // List-style properties carry their options beside them.
                    if ((int)p.SubType == 2)
                    {
                        int best = wanted;
                        int bestDistance = int.MaxValue;
                        foreach (dynamic option in p.SubTypeValues)
                        {
                            int candidate = Convert.ToInt32(option);
                            int distance = Math.Abs(candidate - wanted);
                            // On a tie the larger option wins: with wanted 250 and options 200 and
                            // 300, both are 50 away, so 300 is returned.
                            if (distance < bestDistance || (distance == bestDistance && candidate > best))
                            {
                                best = candidate;
                                bestDistance = distance;
                            }
                        }
                        return best;
                    }

                    // Range-style: keep the wanted value inside the range.
                    if ((int)p.SubType == 1)
                        return Math.Max(Convert.ToInt32(p.SubTypeMin), Math.Min(Convert.ToInt32(p.SubTypeMax), wanted));

                    return wanted;
                }
            }
            catch (COMException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            catch (InvalidCastException) { }

            return wanted;
        }

        static bool HasFeeder(dynamic properties)
        {
            try
            {
                foreach (dynamic p in properties)
                {
                    if ((int)p.PropertyID != DocumentHandlingCapabilities)
                        continue;

                    // Only the lowest bit of the capabilities value is tested, so a value of 5
                    // counts as having a feeder and 4 does not.
                    return (Convert.ToInt32(p.Value) & 1) != 0;
                }
            }
            catch (COMException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

            // A scanner that doesn't say is given the benefit of the doubt.
            return true;
        }

        /// <summary>
        /// The codes WIA uses when the feeder has run out of paper.
        /// </summary>
        static bool IsFeederEmpty(COMException ex)
        {
            uint code = (uint)ex.ErrorCode;
            // Both codes also map to the "no paper" message in Explain.
            return code == 0x80210003 || code == 0x8021000B;
        }

        static dynamic CreateManager()
        {
            // A null type means the WIA ProgID isn't registered, which is reported as WIA being
            // unavailable rather than as a crash. A runtime without COM activation (Mono) throws
            // NotImplementedException instead, which means the same.
            Type progId;
            try
            {
                progId = Type.GetTypeFromProgID("WIA.DeviceManager");
            }
            catch (NotImplementedException)
            {
                progId = null;
            }
            if (progId == null)
                throw new ScannerException(
                    "Windows Image Acquisition (WIA) isn't available on this PC, so scanners can't be used.",
                    null);

            try
            {
                return Activator.CreateInstance(progId);
            }
            catch (COMException ex)
            {
                throw new ScannerException("Windows scanning isn't working: " + ex.Message, ex);
            }
        }

        static object PropertyValue(dynamic properties, string name)
        {
            // Matches by display name and returns the first hit. It catches nothing, so callers
            // must handle COM and binder errors.
            foreach (dynamic p in properties)
            {
                if ((string)p.Name == name)
                    return p.Value;
            }

            return null;
        }

        /// <summary>
        /// Sets a property if the scanner has it; a refusal is ignored.
        /// </summary>
        static bool TrySet(dynamic properties, int id, object value)
        {
            // Returns true only when the property is found and the write is accepted; a missing
            // property or a refused write gives false.
            try
            {
                foreach (dynamic p in properties)
                {
                    if ((int)p.PropertyID != id)
                        continue;

                    p.Value = value;
                    return true;
                }
            }
            catch (COMException) { }
            catch (ArgumentException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

            return false;
        }

        static void SetToMaximum(dynamic properties, int id)
        {
            try
            {
                foreach (dynamic p in properties)
                {
                    if ((int)p.PropertyID != id)
                        continue;

                    // The value is left untouched unless the maximum is present and positive.
                    object top = p.SubTypeMax;
                    if (top != null && Convert.ToInt32(top) > 0)
                        p.Value = top;
                    return;
                }
            }
            catch (COMException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }

        static string Explain(COMException ex)
        {
            uint code = (uint)ex.ErrorCode;

            // Each known WIA code maps to a sentence staff can act on.
            switch (code)
            {
                case 0x80210002: return "Paper is jammed in the scanner.";
                case 0x80210003: return "There's no paper in the document feeder.";
                case 0x80210004: return "There's a problem with the paper in the scanner.";
                case 0x80210005: return "The scanner is offline. Check it's switched on and connected.";
                case 0x80210006: return "The scanner is busy. Wait a moment and try again.";
                case 0x80210007: return "The scanner is warming up. Try again in a few seconds.";
                case 0x80210008: return "The scanner needs attention (check its display).";
                case 0x8021000A: return "Couldn't communicate with the scanner. Check the cable or network, then try again.";
                case 0x8021000B: return "There's no paper in the document feeder.";
                case 0x8021000D: return "The scanner is locked. Unlock it and try again.";
                case 0x80210015: return "No scanner is available. Check it's switched on and connected, then click Refresh.";
                case 0x80210016: return "The scanner cover is open.";
                case 0x80210017: return "The scanner lamp is off.";
                case 0x80210064: return "Scanning was cancelled.";
            }

            // HTTP 500 or 503 from a network scanner: it hasn't finished the feeder scan it started.
            if (code == 0x801901F4 || code == 0x801901F7)
                return "The scanner refused the scan. It is probably still busy with an earlier scan from the feeder.\r\n\r\nPress Stop / Reset on the scanner (or wait a minute), check the pages are in the feeder, then click Scan again.";

            // Any other code is shown in hexadecimal padded to eight digits, so 0x12AB appears as
            // 0x000012AB beside the system message.
            return "The scan didn't work: " + ex.Message + "\r\n\r\n(Scanner error code 0x" + code.ToString("X8") + ")";
        }
    }
}
