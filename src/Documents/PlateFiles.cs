/*
 * Finds the newest saved registration scan for a plate under an outlet's folder. Root resolves the
 * shared Plates folder from the PlatesFolder app setting. Find compares outlet folder names and
 * file names only after Plain has reduced them to upper-case letters and digits, so spacing,
 * dashes and case never stop a match.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace OBLEBEX.Documents
{
    // Where a saved plate card's document lives.
    //
    // The documents file goes by the plate only, in a folder per outlet under a
    // shared Plates folder, whose location each PC has in the app settings:
    //
    //   Plates\Columbus Airport\FRJ3523.pdf
    //   Plates\Columbus Airport\FRJ3523BACK.pdf   (back of the registration card)
    //
    // An outlet folder matches by the start of its name, and its subfolders are
    // searched too. Any saved picture or PDF works.
    internal static class PlateFiles
    {
        public const string Registration = "Registration";
        public const string HardCard = "Hard Card";
        static readonly string[] Extensions = { ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif" };

        public static string Root
        {
            get
            {
                string configured = ConfigurationManager.AppSettings["PlatesFolder"];
                if (string.IsNullOrWhiteSpace(configured))
                    configured = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Plates";
                // Environment variables are expanded and the path is made absolute, without a
                // trailing backslash.
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured)).TrimEnd('\\');
            }
        }

        // The saved file for the given outlet and plate, or null when there is none.
        public static string Find(string area, string plate, bool back)
        {
            // "frj-3523" and "FRJ 3523" both become "FRJ3523", and back makes the key
            // "FRJ3523BACK".
            string key = Plain(plate);
            if (key.Length == 0) return null;
            if (back) key += "BACK";

            string root = Root;
            if (!Directory.Exists(root)) return null;

            // A null or empty area matches every outlet folder, since every name starts with an
            // empty key.
            string areaKey = Plain(area);
            try
            {
                string[] areas = Directory.GetDirectories(root)
                    .Where(d => Plain(Path.GetFileName(d)).StartsWith(areaKey, StringComparison.Ordinal))
                    .ToArray();

                // Only the listed extensions count, compared in lower case. A folder that cannot
                // be read makes the whole lookup return null.
                return areas.SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    .Where(f => Extensions.Contains((Path.GetExtension(f) ?? "").ToLowerInvariant()))
                    .Where(f => Plain(Path.GetFileNameWithoutExtension(f)) == key)
                    // the newest copy wins
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        static string Plain(string text)
        {
            return new string((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }
    }
}
