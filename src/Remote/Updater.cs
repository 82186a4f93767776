/*
 * Offers an update when the shop starts, and only when the program was installed by its setup.
 * OfferAtStart clears old setups from the temp folder, then calls Check. Check reads the server's
 * key=value pointer file through ReadVersionFile and compares versions with Parse. If the user
 * agrees, Download fetches the setup and checks its size and SHA-256. The setup is then started
 * with SilentArguments, and true tells the caller to close. Failures while checking are silent.
 * Failures while downloading are shown, and the shop then starts as it is.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OBLEBEX.Remote
{
    /// <summary>
    /// Offers to install a newer version when the shop opens, as announced by the pointer file
    /// download/download-version.txt on the server.
    /// </summary>
    internal static class Updater
    {
        /// <summary>One setup, no dialogs, close the program first, start again after.</summary>
        internal const string SilentArguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1";

        /// <summary>
        /// The uninstaller's presence in the program folder is taken as the sign of an installed
        /// copy.
        /// </summary>
        internal static bool IsInstalled(string appFolder) { return File.Exists(Path.Combine(appFolder, "unins000.exe")); }

        // It looks like 2026.06-1-g7ca2db3: the year and month, then how many commits after that tag.
        internal static Version Parse(string label)
        {
            // Example: "v3.4-12-gabc1" gives 3.4.12 and "3.4" gives 3.4.0. There is no end anchor,
            // so trailing text is ignored. No match gives null. A digit run too long for int makes
            // int.Parse throw.
            Match m = Regex.Match(label ?? "", @"^\s*v?(\d+)\.(\d+)(?:-(\d+)-g[0-9a-f]+)?");
            return m.Success
                ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                              m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0)
                : null;
        }

        internal static Offer ReadVersionFile(string text, string server)
        {
            // Lines are trimmed, which also removes "\r", and lines without "=" are skipped. The
            // key is lower-cased and the value is whatever follows the first "=", so "Setup = a
            // b.exe" gives a URL ending "/download/a%20b.exe". A repeated key makes ToDictionary
            // throw.
            var map = (text ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim().ToLowerInvariant(),
                              l => l.Substring(l.IndexOf('=') + 1).Trim());
            string version, setup;
            if (!map.TryGetValue("version", out version) || !map.TryGetValue("setup", out setup) || setup.Length == 0)
            { return null; }
            string size, sha;
            map.TryGetValue("setupbytes", out size);
            map.TryGetValue("setupsha256", out sha);
            long bytes;
            // A missing or unparseable size becomes 0 and a missing hash becomes "". Download
            // reads both as "do not check".
            return new Offer
            {
                Version = version,
                SetupUrl = server.TrimEnd('/') + "/download/" + Uri.EscapeDataString(setup),
                Bytes = long.TryParse(size, out bytes) ? bytes : 0,
                Sha256 = (sha ?? "").ToLowerInvariant(),
            };
        }

        /// <summary>
        /// Returns an offer only for a strictly newer version. An unparseable current label stops
        /// before any request is made. Network errors are thrown to the caller.
        /// </summary>
        internal static Offer Check(string server, string currentLabel, int timeoutMs)
        {
            Version current = Parse(currentLabel);
            if (current == null) { return null; }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/download/download-version.txt");
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            // Without this, a cached copy of the pointer file could hide a new release.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            string text;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) { text = reader.ReadToEnd(); }
            Offer offer = ReadVersionFile(text, server);
            if (offer == null) { return null; }
            Version newer = Parse(offer.Version);
            return newer != null && newer > current ? offer : null;
        }

        internal static string Download(Offer offer, string folder)
        {
            // Only letters, digits, dots and hyphens are kept, so "3.5 beta/1" becomes "3.5beta1"
            // and the file stays inside `folder`. The name also matches RemoveOldDownloads'
            // pattern.
            string path = Path.Combine(folder, "ObleBex-Setup-"
                + Regex.Replace(offer.Version, @"[^A-Za-z0-9.\-]", "") + ".exe");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(offer.SetupUrl);
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(path)) { source.CopyTo(target); }

            // Never run a half-downloaded or tampered setup: a half copy is simply fetched again next time.
            var file = new FileInfo(path);
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = file.OpenRead())
            { hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
            long size = file.Length;
            // Each check runs only when the pointer file supplied its value.
            if ((offer.Bytes > 0 && size != offer.Bytes)
                || (offer.Sha256.Length > 0 && hash != offer.Sha256))
            {
                file.Delete();
                throw new InvalidDataException("The downloaded update is incomplete or changed (size " + size + ").");
            }
            return path;
        }

        /// <summary>
        /// Best effort: a file or folder that cannot be read or deleted is skipped, and nothing is
        /// thrown.
        /// </summary>
        internal static void RemoveOldDownloads(string folder)
        {
            try
            {
                foreach (string old in Directory.GetFiles(folder, "ObleBex-Setup-*.exe"))
                {
                    try { File.Delete(old); }
                    catch (IOException) { /* the installer is running, or will clean its own copy up */ }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Asks once at the start and returns true when the program is about to close for the setup. Only for the
        /// installed program: a plain zip copy or a development run is never in control of its own files.
        /// </summary>
        internal static bool OfferAtStart(string server)
        {
            if (!IsInstalled(AppDomain.CurrentDomain.BaseDirectory)) { return false; }
            RemoveOldDownloads(Path.GetTempPath());

            // A missing setting gives "", which Parse rejects, so no offer is made.
            string current = (ConfigurationManager.AppSettings["AppVersion"] ?? "").Trim();
            Offer offer;
            // Any failure, including a slow server past five seconds, lets the shop start
            // normally.
            try { offer = Check(server, current, 5000); } catch (Exception) { return false; }
            if (offer == null) { return false; }

            if (MessageBox.Show("A new version of ObleBex is ready: " + offer.Version + " (you have " + current + ").\n\n"
                    + "Install it now? It takes about a minute, then ObleBex starts again.",
                    "ObleBex update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
            { return false; }

            // With no control box, the user cannot close the window while the download runs on
            // this thread.
            using (var waiting = new Form
            {
                Text = "ObleBex update",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(360, 80),
                ShowInTaskbar = true,
            })
            {
                waiting.Controls.Add(new Label
                {
                    Text = "Downloading ObleBex " + offer.Version + "…",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                });
                waiting.Show();
                // Lets the window paint before Download blocks the UI thread.
                Application.DoEvents();
                try
                {
                    string path = Download(offer, Path.GetTempPath());
                    // Returning true tells the caller to close so the setup can replace the
                    // program.
                    Process.Start(new ProcessStartInfo(path, SilentArguments) { UseShellExecute = true });
                    return true;
                }
                catch (Exception ex)
                {
                    // Hidden first so the message box is not left behind a window that cannot be
                    // closed.
                    waiting.Hide();
                    MessageBox.Show("The update could not be installed: " + ex.Message
                        + "\n\nObleBex starts as it is. You can also install the new version yourself from "
                        + server.TrimEnd('/') + "/download",
                        "ObleBex update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
        }

        /// <summary>
        /// Filled by ReadVersionFile. Bytes of 0 and an empty Sha256 turn the matching check in
        /// Download off.
        /// </summary>
        internal sealed class Offer
        {
            public string Version;
            public string SetupUrl;
            public long Bytes;
            public string Sha256;
        }
    }
}
