/*
 * Opens a PDF through the Windows PDF engine, then renders its pages to bitmaps or prints them.
 * The nested Api class looks up the WinRT types and the AsTask bridge methods once, on first use.
 * Every later call reaches them by reflection and blocks until each async operation ends.
 * PdfRenderer keeps one loaded document for its lifetime. PdfPrintDocument wraps it: for each page
 * it reads the size to set orientation, renders the page at 300 dpi and hands the bitmap to
 * PrintPages.DrawActualSize. Failures leave as PdfRendererException with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OBLEBEX.Documents
{
    // Renders PDFs with the PDF engine built into Windows (Windows.Data.Pdf, a
    // WinRT library), reached through the System.Runtime.WindowsRuntime bridge.
    // Addressing it by name keeps it optional: if it isn't there, that is
    // reported, not crashed on.
    internal sealed class PdfRenderer : IDisposable
    {
        /// <summary>
        /// Suffixes that make type names assembly-qualified for Type.GetType: the first marks WinRT
        /// metadata types, the second names the bridge assembly holding the AsTask and stream
        /// extensions.
        /// </summary>
        internal const string WinRT = ", ContentType=WindowsRuntime";
        internal const string Bridge = ", System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, " +
                              "PublicKeyToken=b77a5c561934e089";

        /// <summary>
        /// Api is built at most once per process; Lazy&lt;T&gt; in its default mode also caches a
        /// constructor exception, so a missing engine fails the same way on every later call.
        /// </summary>
        static readonly Lazy<Api> api = new Lazy<Api>(() => new Api());

        /// <summary>
        /// The loaded WinRT PdfDocument, typed as object because its type is only known at run
        /// time.
        /// </summary>
        readonly object document;
        public int PageCount { get; private set; }

        public PdfRenderer(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The PDF wasn't found:\r\n" + path, path);

            Api a = api.Value;
            try
            {
                // GetFileFromPathAsync is given an absolute path, hence GetFullPath; Await blocks
                // until the StorageFile arrives, and the document is then loaded from it.
                object file = a.Await(
                    a.GetFileFromPath.Invoke(null, new object[] { Path.GetFullPath(path) }), a.StorageFile);
                document = a.Await(a.LoadFromFile.Invoke(null, new object[] { file }), a.PdfDocument);
                PageCount = Convert.ToInt32(a.PdfDocument.GetProperty("PageCount").GetValue(document));
            }
            catch (PdfRendererException) { throw; }
            catch (Exception ex)
            {
                // A PdfRendererException from Api passes through unchanged; anything else is
                // wrapped with its innermost message, since reflection and task waits bury the
                // real error under wrappers.
                throw new PdfRendererException("Windows couldn't open this PDF: " + Inner(ex).Message, ex);
            }
        }

        // The page size in points (72 to the inch); WinRT measures in
        // device-independent pixels (96 to the inch).
        public SizeF PageSize(int index)
        {
            // The page is fetched afresh on each call and disposed in finally; PdfPrintDocument
            // calls this once for orientation and again before drawing.
            object page = api.Value.PdfDocument.GetMethod("GetPage").Invoke(document, new object[] { (uint)index });
            try
            {
                object size = page.GetType().GetProperty("Size").GetValue(page);
                double widthPx = Convert.ToDouble(size.GetType().GetProperty("Width").GetValue(size));
                double heightPx = Convert.ToDouble(size.GetType().GetProperty("Height").GetValue(size));
                // Converts 96-per-inch units to points: a page reported as 816 by 1056 becomes 612
                // by 792.
                return new SizeF((float)(widthPx * 72 / 96), (float)(heightPx * 72 / 96));
            }
            finally { (page as IDisposable)?.Dispose(); }
        }

        // Draws one page at the given resolution.
        public Bitmap RenderPage(int index, int dpi)
        {
            Api a = api.Value;
            try
            {
                object page = a.PdfDocument.GetMethod("GetPage").Invoke(document, new object[] { (uint)index });
                try
                {
                    object size = page.GetType().GetProperty("Size").GetValue(page);
                    double widthPx = Convert.ToDouble(size.GetType().GetProperty("Width").GetValue(size));
                    double heightPx = Convert.ToDouble(size.GetType().GetProperty("Height").GetValue(size));

                    var options = Activator.CreateInstance(a.RenderOptions);
                    // Asks the engine for the pixel size that matches dpi: 816 units wide at 300
                    // dpi renders 2550 pixels.
                    a.RenderOptions.GetProperty("DestinationWidth")
                        .SetValue(options, (uint)Math.Round(widthPx * dpi / 96));
                    a.RenderOptions.GetProperty("DestinationHeight")
                        .SetValue(options, (uint)Math.Round(heightPx * dpi / 96));

                    object stream = Activator.CreateInstance(a.MemoryStream);
                    // Picks the overload that takes render options, so the requested pixel size
                    // applies.
                    MethodInfo render = page.GetType().GetMethods()
                        .First(m => m.Name == "RenderToStreamAsync" && m.GetParameters().Length == 2);
                    a.AwaitAction(render.Invoke(page, new[] { stream, options }));

                    object input = a.MemoryStream.GetMethod("GetInputStreamAt").Invoke(stream, new object[] { 0UL });
                    using (var image = (Stream)a.AsStreamForRead.Invoke(null, new[] { input }))
                    using (var bytes = new MemoryStream())
                    {
                        // The bytes are copied to a MemoryStream, decoded, then copied into a
                        // fresh Bitmap, because a Bitmap read from a stream depends on that
                        // stream; the copy outlives both streams closed by the usings.
                        image.CopyTo(bytes);
                        bytes.Position = 0;
                        using (var decoded = new Bitmap(bytes))
                        {
                            var copy = new Bitmap(decoded);
                            // Stamps the real resolution so the bitmap's physical size equals the
                            // page's: 2550 pixels over 816 / 96 = 8.5 inches gives 300 dpi.
                            copy.SetResolution((float)(decoded.Width / (widthPx / 96)),
                                               (float)(decoded.Height / (heightPx / 96)));
                            return copy;
                        }
                    }
                }
                finally { (page as IDisposable)?.Dispose(); }
            }
            catch (PdfRendererException) { throw; }
            catch (Exception ex)
            {
                throw new PdfRendererException("Windows couldn't draw page " + (index + 1) +
                                               " of this PDF: " + Inner(ex).Message, ex);
            }
        }

        public void Dispose() { (document as IDisposable)?.Dispose(); }

        // Prints a PDF and returns the number of pages sent to the printer.
        public static int Print(string path, PrinterSettings settings, string documentName)
        {
            // Falls back to the file name when no document name is given.
            using (var pdf = new PdfPrintDocument(path, documentName ?? Path.GetFileName(path)))
            {
                pdf.PrinterSettings = settings;
                // Works out the same range OnBeginPrint will, so the returned count matches what
                // prints and an empty range starts no job.
                PrintPages.Range(settings, pdf.PageCount, out int first, out int last);
                if (last < first) return 0;
                pdf.Print();
                return last - first + 1;
            }
        }

        internal static Exception Inner(Exception ex)
        {
            // Strips reflection and task wrappers until reaching an exception that is neither, or
            // one with no inner exception.
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        // Everything here goes through reflection, so the Windows API is bound
        // at runtime rather than at compile time.
        sealed class Api
        {
            public readonly Type StorageFile, PdfDocument, RenderOptions, MemoryStream;
            public readonly MethodInfo GetFileFromPath, LoadFromFile, AsStreamForRead;
            readonly MethodInfo asTaskOperation, asTaskAction;

            public Api()
            {
                try
                {
                    // Passing true makes a missing type throw, which the catch below turns into a
                    // message that the engine is unavailable.
                    StorageFile = Type.GetType("Windows.Storage.StorageFile, Windows.Storage" + WinRT, true);
                    PdfDocument = Type.GetType("Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf" + WinRT, true);
                    RenderOptions = Type.GetType("Windows.Data.Pdf.PdfPageRenderOptions, Windows.Data.Pdf" + WinRT, true);
                    MemoryStream = Type.GetType("Windows.Storage.Streams.InMemoryRandomAccessStream, " +
                                                "Windows.Storage.Streams" + WinRT, true);
                    Type ext = Type.GetType("System.WindowsRuntimeSystemExtensions" + Bridge, true);
                    Type stream = Type.GetType("System.IO.WindowsRuntimeStreamExtensions" + Bridge, true);

                    GetFileFromPath = StorageFile.GetMethod("GetFileFromPathAsync");

                    LoadFromFile = PdfDocument.GetMethods()
                        .First(m => m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1);
                    AsStreamForRead = stream.GetMethods()
                        .First(m => m.Name == "AsStreamForRead" && m.GetParameters().Length == 1);
                    // AsTask is overloaded: this picks the generic form for IAsyncOperation<T>,
                    // which Await later closes over the expected result type, and the next lookup
                    // picks the plain form for IAsyncAction.
                    asTaskOperation = ext.GetMethods()
                        .First(m => m.Name == "AsTask" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 &&
                                    m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1");
                    asTaskAction = ext.GetMethods()
                        .First(m => m.Name == "AsTask" && !m.IsGenericMethodDefinition &&
                                    m.GetParameters().Length == 1 &&
                                    m.GetParameters()[0].ParameterType.Name == "IAsyncAction");
                }
                catch (Exception ex)
                {
                    throw new PdfRendererException(
                        "This version of Windows doesn't offer the built-in PDF engine, so PDFs can't be printed " +
                        "from the app.", ex);
                }
            }

            public object Await(object operation, Type result)
            {
                // Turns the WinRT operation into a Task and blocks the calling thread until it
                // ends; a failure surfaces from Wait as an AggregateException, which Inner
                // unwraps. Result is read by reflection because the Task's type is only closed at
                // run time.
                var task = (System.Threading.Tasks.Task)asTaskOperation.MakeGenericMethod(result)
                                                                       .Invoke(null, new[] { operation });
                task.Wait();
                return task.GetType().GetProperty("Result").GetValue(task);
            }

            public void AwaitAction(object action)
            {
                var task = (System.Threading.Tasks.Task)asTaskAction.Invoke(null, new[] { action });
                task.Wait();
            }
        }
    }

    // A PDF problem worth reporting straight to the user, rather than as a crash.
    internal sealed class PdfRendererException : Exception
    {
        public PdfRendererException(string message, Exception inner = null) : base(message, inner) { }
    }

    // Prints a PDF, a page at a time, at its actual size.
    internal sealed class PdfPrintDocument : PrintDocument
    {
        readonly PdfRenderer pdf;
        int next, last;

        public int PageCount { get { return pdf.PageCount; } }

        public PdfPrintDocument(string path, string documentName)
        {
            pdf = new PdfRenderer(path);
            DocumentName = documentName;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            PrintPages.Range(PrinterSettings, pdf.PageCount, out next, out last);
            if (last < next) e.Cancel = true;
        }

        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            base.OnQueryPageSettings(e);
            // Runs before each page, so every PDF page sets its own orientation: a page wider than
            // tall prints landscape.
            SizeF size = pdf.PageSize(next);
            e.PageSettings.Landscape = size.Width > size.Height;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            SizeF size = pdf.PageSize(next);
            // Renders at 300 dpi, then converts points to the hundredths of an inch DrawActualSize
            // expects: 612 points becomes 850.
            using (Bitmap picture = pdf.RenderPage(next, 300))
                PrintPages.DrawActualSize(e, picture, size.Width / 72 * 100, size.Height / 72 * 100);

            next++;
            e.HasMorePages = next <= last;
        }

        protected override void Dispose(bool disposing)
        {
            // The renderer is owned by this document and released with it.
            if (disposing) pdf.Dispose();
            base.Dispose(disposing);
        }
    }
}
