/*
 * Finds a network scanner's eSCL address through the Windows configuration manager, checks that
 * the address can be reached, and runs a feeder scan as an HTTP job. FindAddress reads the address
 * from a device node property, and Reachable only tries a TCP connect. ScanFeeder posts the
 * settings XML, then follows the returned job URL with repeated NextDocument requests and collects
 * each JPEG body. Every request is built by Request, and each error response is disposed so its
 * connection is freed. HTTP failures become ScannerException messages, and for 409 and 500 answers
 * the scanner's status document is read to explain them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace OBLEBEX.Devices
{
    /// <summary>
    /// eSCL scanning from a multi-function device's document feeder, over the network.
    /// The device publishes its scanner address as a device interface property, and the
    /// scan is an XML job posted to that address.
    /// </summary>
    internal static class EsclScanner
    {
        private const string ScanNs = "http://schemas.hp.com/imaging/escl/2011/05/03";
        private const string PwgNs = "http://www.pwg.org/schemas/2010/12/sm";
        /// <summary>
        /// Page size in three-hundredths of an inch, matching the ContentRegionUnits sent in the
        /// settings: 2550 / 300 = 8.5 inches wide and 3300 / 300 = 11 inches high.
        /// </summary>
        private const int LetterWidth = 2550;
        private const int LetterHeight = 3300;

        /// <summary>
        /// Laid out as a category GUID followed by a numeric id, so it can be passed by reference
        /// to CM_Get_DevNode_PropertyW.
        /// </summary>
        private struct DevPropKey
        {
            public Guid Category;
            public uint Id;
        }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
        private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
        private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DevPropKey key,
            out uint propertyType, byte[] buffer, ref uint bufferSize, uint flags);

        /// <summary>The address a scanner's device interface says it can be reached at.</summary>
        public static string FindAddress(string uniqueDeviceId)
        {
            // Only device ids that contain ESCL, in any case, are looked up; a blank id or any
            // other id gives null without calling the native API.
            if (string.IsNullOrWhiteSpace(uniqueDeviceId) ||
                uniqueDeviceId.IndexOf("ESCL", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // The catches cover a system without cfgmgr32.dll or without these entry points, where
            // the lookup simply yields null.
            try
            {
                uint devInst;
                // A nonzero return is a configuration manager error code, so any failure to locate
                // the node ends with null.
                if (CM_Locate_DevNodeW(out devInst, uniqueDeviceId, 0) != 0)
                    return null;

                var key = new DevPropKey
                {
                    Category = new Guid("A35996AB-11CF-4935-8B61-A6761081ECDF"),
                    Id = 12
                };
                uint propertyType, size = 0;
                // This first call passes no buffer only to learn the required byte size. Its
                // return code is ignored, and a size still at 0 means there is no property to
                // read.
                CM_Get_DevNode_PropertyW(devInst, ref key, out propertyType, null, ref size, 0);
                if (size == 0) return null;
                var buffer = new byte[size];
                if (CM_Get_DevNode_PropertyW(devInst, ref key, out propertyType, buffer, ref size, 0) != 0)
                    return null;

                // The property is UTF-16 text padded with null characters, which are trimmed along
                // with whitespace.
                string url = Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0').Trim();
                // Anything not starting with http is rejected. The trailing slash is removed so
                // that callers can append paths such as /ScanJobs without doubling it.
                return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url.TrimEnd('/') : null;
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }

        /// <summary>
        /// Checks only that a TCP connection to the address's host and port opens within timeoutMs,
        /// and sends no HTTP. A malformed address, a refused connection or a timeout all give
        /// false; a URI without a port gets its scheme's default, e.g. 80 for http.
        /// </summary>
        public static bool Reachable(string address, int timeoutMs)
        {
            try
            {
                var uri = new Uri(address);
                using (var client = new System.Net.Sockets.TcpClient())
                    return client.ConnectAsync(uri.Host, uri.Port).Wait(timeoutMs) && client.Connected;
            }
            catch (UriFormatException) { return false; }
            catch (AggregateException) { return false; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        /// <summary>
        /// Scans a run of pages from the feeder and returns them in the order they
        /// came out.
        ///
        /// A ScanJob is posted and its location read from the Location header; then
        /// the next page is asked for until the scanner says there are none left
        /// (404 or 410). A 503 is retried.
        /// </summary>
        public static System.Collections.Generic.List<byte[]> ScanFeeder(string address, ScanColor color, int dpi)
        {
            // Only two resolutions are requested: 200 dpi or less gives 150, and anything above
            // gives 300, e.g. 240 becomes 300.
            int resolution = dpi <= 200 ? 150 : 300;
            string mode = color == ScanColor.Color ? "RGB24" : "Grayscale8";
            // The scan region is the whole letter page from the top-left corner, given in
            // three-hundredths whatever resolution is requested.
            string settings =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<scan:ScanSettings xmlns:scan=\"" + ScanNs + "\" xmlns:pwg=\"" + PwgNs + "\">" +
                  "<pwg:Version>2.0</pwg:Version>" +
                  "<pwg:ScanRegions><pwg:ScanRegion>" +
                    "<pwg:Height>" + LetterHeight + "</pwg:Height>" +
                    "<pwg:Width>" + LetterWidth + "</pwg:Width>" +
                    "<pwg:XOffset>0</pwg:XOffset><pwg:YOffset>0</pwg:YOffset>" +
                    "<pwg:ContentRegionUnits>escl:ThreeHundredthsOfInches</pwg:ContentRegionUnits>" +
                  "</pwg:ScanRegion></pwg:ScanRegions>" +
                  "<pwg:InputSource>Feeder</pwg:InputSource>" +
                  "<scan:ColorMode>" + mode + "</scan:ColorMode>" +
                  "<scan:XResolution>" + resolution.ToString(CultureInfo.InvariantCulture) + "</scan:XResolution>" +
                  "<scan:YResolution>" + resolution.ToString(CultureInfo.InvariantCulture) + "</scan:YResolution>" +
                  "<pwg:DocumentFormat>image/jpeg</pwg:DocumentFormat>" +
                "</scan:ScanSettings>";

            string job = null;
            // The POST is retried while the scanner answers 503, up to ten retries two seconds
            // apart; any other failure throws at once.
            for (int attempt = 0; job == null; attempt++)
            {
                var request = Request(address + "/ScanJobs", "POST");
                request.ContentType = "text/xml";
                byte[] body = Encoding.UTF8.GetBytes(settings);
                request.ContentLength = body.Length;
                try
                {
                    using (var stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                    // A successful answer carries the job URL in its Location header. Absolute
                    // turns a relative value into a full URL, and a missing header leaves job
                    // null.
                    using (var response = (HttpWebResponse)request.GetResponse())
                        job = Absolute(address, response.Headers["Location"]);
                }
                catch (WebException ex)
                {
                    // An error answer keeps its connection until it is closed, retried or not.
                    using var answer = ex.Response;
                    int status = Status(ex);
                    if (status == 503 && attempt < 10)
                    {
                        Thread.Sleep(2000);
                        // continue skips the null-job check below, so a 503 retry never throws
                        // that message.
                        continue;
                    }
                    // A 409 or 500: the scanner's status tells why.
                    if (status == 409 || status == 500)
                        throw new ScannerException(FeederEmptyOrBusy(address));
                    throw new ScannerException("The scanner didn't start the scan: " + Describe(ex));
                }
                // A success with no usable Location ends the scan here, since there is nowhere to
                // ask for pages.
                if (job == null)
                    throw new ScannerException("The scanner started the scan but didn't say where to collect the pages.");
            }

            var pages = new System.Collections.Generic.List<byte[]>();
            // failures counts consecutive 503 answers and is reset after every page, so the
            // 60-wait limit applies to each gap between pages rather than to the whole job.
            for (int failures = 0; ; )
            {
                var request = Request(job + "/NextDocument", "GET");
                // A page can take a while to come out of the feeder.
                request.Timeout = 120000;
                request.ReadWriteTimeout = 120000;
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var image = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(image);
                        // An empty body is not stored as a page, but it still resets the 503
                        // counter.
                        if (image.Length > 0) pages.Add(image.ToArray());
                        failures = 0;
                    }
                }
                catch (WebException ex)
                {
                    // An error answer keeps its connection until it is closed, retried or not.
                    using var answer = ex.Response;
                    var status = Status(ex);
                    // A 404 or 410 is the normal end: the job has no more pages.
                    if (status == 404 || status == 410) break;
                    // At most 60 one-second waits; after that the 503 falls through and is handled
                    // like any other error below.
                    if (status == 503)
                    {
                        // Not ready yet: wait for the scanner.
                        if (failures++ < 60) { Thread.Sleep(1000); continue; }
                    }
                    if (pages.Count > 0)
                    {
                        // The page(s) already collected are a real result - keep them.
                        Scanner.NoteStoppedEarly("The scanner stopped: " + Describe(ex));
                        break;
                    }
                    // Reached only when nothing was collected. The job is deleted before the
                    // exception is thrown.
                    Cancel(job);
                    // A 409 or 500: the scanner's status tells why.
                    if (status == 409 || status == 500)
                        throw new ScannerException(FeederEmptyOrBusy(address));
                    throw new ScannerException("The scan didn't work: " + Describe(ex));
                }
            }
            // Reached when the job ended with 404 or 410 before any non-empty page arrived, which
            // is reported as an empty feeder.
            if (pages.Count == 0)
                throw new ScannerException("There's no paper in the document feeder.");
            return pages;
        }

        /// <summary>
        /// Why the feeder refused or failed a scan, from the scanner's ScannerStatus:
        /// its AdfState says "no paper" (ScannerAdfEmpty), a jam (ScannerAdfJam) or an
        /// open cover. If the status can't be read, the scanner is taken to be busy.
        /// </summary>
        private static string FeederEmptyOrBusy(string address)
        {
            // The raw status XML is searched for the state names as plain substrings, in the order
            // empty, jam, open cover, and the first match wins.
            try
            {
                using (var response = Request(address + "/ScannerStatus", "GET").GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string status = reader.ReadToEnd();
                    if (status.Contains("ScannerAdfEmpty"))
                        return "There's no paper in the document feeder. Put the pages in (face up) and click Scan again.";
                    if (status.Contains("ScannerAdfJam"))
                        return "Paper is jammed in the document feeder.";
                    if (status.Contains("ScannerAdfHatchOpen"))
                        return "The document feeder's cover is open.";
                }
            }
            catch (WebException ex) { using (ex.Response) { } }
            catch (IOException) { }
            // Returned when the status request fails, can't be read, or names none of the three
            // states.
            return "The scanner refused the scan. It may be busy (e.g. copying or another scan). Wait a moment and click Scan again.";
        }

        // Closes the job.
        private static void Cancel(string job)
        {
            // Errors from the DELETE are swallowed, but an error response is still disposed so its
            // connection closes.
            try { using (Request(job, "DELETE").GetResponse()) { } }
            catch (WebException ex) { using (ex.Response) { } }
        }

        private static HttpWebRequest Request(string url, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // 30 seconds covers the short calls; ScanFeeder raises both timeouts for NextDocument.
            request.Timeout = 30000;
            request.KeepAlive = false;                  // one call per request
            // With no proxy, requests go straight to the scanner's address instead of through a
            // system proxy.
            request.Proxy = null;
            return request;
        }

        private static string Absolute(string address, string location)
        {
            // A missing or blank Location gives null, which ScanFeeder treats as a failed start.
            if (string.IsNullOrWhiteSpace(location)) return null;
            Uri absolute;
            if (Uri.TryCreate(location, UriKind.Absolute, out absolute))
                return location.TrimEnd('/');
            return new Uri(new Uri(address), location).ToString().TrimEnd('/');
        }

        private static int Status(WebException ex)
        {
            var response = ex.Response as HttpWebResponse;
            // 0 stands for no HTTP answer at all, such as a timeout, a refused connection or a
            // failed name lookup. Describe and the callers' status checks rely on this.
            return response == null ? 0 : (int)response.StatusCode;
        }

        private static string Describe(WebException ex)
        {
            int status = Status(ex);
            if (status != 0)
                return "the scanner answered " + status + " " + ((HttpWebResponse)ex.Response).StatusDescription + ".";
            if (ex.Status == WebExceptionStatus.Timeout)
                return "the scanner didn't answer in time. Check it's switched on and on the network.";
            if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.NameResolutionFailure)
                return "couldn't reach the scanner on the network. Check it's switched on and connected.";
            // Other transport failures fall back to the exception's own message.
            return ex.Message;
        }
    }
}
