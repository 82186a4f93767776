/*
 * Maps each file area (pictures, leases, tickets, templates) to a root folder and turns caller
 * paths into full paths confined to that area before any save, read, list or delete. Every file
 * operation passes through FullPath, which calls Root first, so an unknown area, an unset folder
 * or a path leaving the area throws before the disk is touched. On the server, absolute paths
 * recorded on another computer are mapped back by the text after the area's name. On Linux, the
 * final path is matched to existing entries ignoring case. Save writes a ".part" file beside the
 * target and moves it into place, and List hides such files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace OBLEBEX.Data
{
    /// <summary>
    /// One listed file: its name without folder, its size in bytes, and its last write time in UTC
    /// with the kind cleared to Unspecified.
    /// </summary>
    internal sealed class KeptFile
    {
        public string Name { get; set; }
        public long Length { get; set; }
        public DateTime ChangedUtc { get; set; }
    }

    /// <summary>
    /// One root folder per file area: pictures, leases, tickets and templates.
    /// Inside an area files can be saved, read, listed and deleted; no path
    /// resolved by the store points outside its area.
    /// </summary>
    internal sealed class FolderFileStore : IFileStore
    {
        public const string Pictures = "Pictures";
        public const string Leases = "Leases";
        public const string Tickets = "Tickets";
        public const string Templates = "Templates";
        /// <summary>
        /// The only names Root accepts as areas, compared ignoring case.
        /// </summary>
        public static readonly string[] Areas = { Pictures, Leases, Tickets, Templates };

        private static readonly char Sep = System.IO.Path.DirectorySeparatorChar;
        /// <summary>
        /// Decides what FullPath does with an absolute path outside the area: true maps it back
        /// into the area, false returns it unchanged.
        /// </summary>
        private readonly bool onServer;
        private readonly Dictionary<string, string> roots
            = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entries with a blank folder are skipped, so Root later throws InvalidOperationException
        /// for that area. Each folder has environment variables expanded, is made absolute and
        /// loses trailing separators, so that Inside can append exactly one. Keys are not checked
        /// here; only those named in Areas are ever reached through Root.
        /// </summary>
        public FolderFileStore(IDictionary<string, string> roots, bool onServer)
        {
            foreach (KeyValuePair<string, string> r in roots)
                if (!string.IsNullOrWhiteSpace(r.Value))
                    this.roots[r.Key] = System.IO.Path.GetFullPath(
                        System.Environment.ExpandEnvironmentVariables(r.Value.Trim()))
                        .TrimEnd(Sep);
            this.onServer = onServer;
        }

        /// <summary>
        /// A store whose areas are the subfolders of the same names in one
        /// company files folder.
        /// </summary>
        public static FolderFileStore ForCompanyFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("A files folder is required.", "folder");
            return new FolderFileStore(Areas.ToDictionary(a => a, a => System.IO.Path.Combine(folder, a)), true);
        }

        /// <summary>The folder an area keeps its files in.</summary>
        public string Root(string area)
        {
            // An unknown area is an ArgumentException; a known area with no folder set is an
            // InvalidOperationException.
            if (string.IsNullOrWhiteSpace(area) || !Areas.Contains(area, System.StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("There is no file area called " + area + ".", "area");
            string root;
            if (!roots.TryGetValue(area, out root))
                throw new InvalidOperationException("No folder is set for " + area + " files.");
            return root;
        }

        /// <summary>
        /// True wherever the directory separator is '/', not on Linux alone.
        /// </summary>
        private static bool OnLinux { get { return Sep == '/'; } }

        /// <summary>
        /// A file within an area. A relative path is taken as being under the
        /// area's folder. An absolute path inside that folder is taken as it
        /// is; one outside it is returned unchanged off the server and, on the
        /// server, is mapped back by what follows the area's own name. A drive
        /// path seen on Linux is always treated as outside.
        /// </summary>
        public string FullPath(string area, string path)
        {
            string root = Root(area);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A file path is required.", "path");
            path = path.Trim();
            // Detected before separators are normalised and on every platform, because a path such
            // as "C:/Leases/a.pdf" is not rooted on Linux and would otherwise be taken as
            // relative.
            bool drivePath = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':'
                && (path[2] == '\\' || path[2] == '/');
            // Both separator kinds become the platform's own, so "a\b" and "a/b" resolve alike.
            path = path.Replace('/', Sep).Replace('\\', Sep);
            string full;
            if (drivePath || System.IO.Path.IsPathRooted(path))
            {
                // On Linux a drive path is kept as written rather than passed to GetFullPath, and
                // it is never counted as inside the area.
                full = drivePath && OnLinux ? path : System.IO.Path.GetFullPath(path);
                if (!(drivePath && OnLinux) && Inside(full, root))
                    { /* already under the area's folder */ }
                else if (!onServer)
                    return full;
                else
                {
                    // Written for another computer, up to and including the
                    // drive letter, but inside this company's folder: had back
                    // by keeping only what follows the area's own name.
                    int at = full.LastIndexOf(Sep + area + Sep, System.StringComparison.OrdinalIgnoreCase);
                    // The last occurrence of the area's name wins. Example on Linux with root
                    // "/srv/files/Leases": "D:/Co/Leases/car12/x.pdf" finds "/Leases/" at 5, keeps
                    // Substring(5 + 6 + 2) = "car12/x.pdf", and resolves to
                    // "/srv/files/Leases/car12/x.pdf".
                    if (at < 0)
                        throw new InvalidOperationException("This file is not in the " + area + " folder: " + path);
                    full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, full.Substring(at + area.Length + 2)));
                }
            }
            else full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path));
            // Checked for every path, because a relative path or the kept remainder may contain
            // "..": "../Tickets/t.pdf" in Leases resolves to the sibling folder and throws. The
            // root itself is not inside, so FullPath never returns the area's own folder.
            if (!Inside(full, root))
                throw new InvalidOperationException("This file path points outside the " + area + " folder: " + path);
            return OnLinux ? MatchCase(root, full) : full;
        }

        /// <summary>
        /// Requires the separator after the root, so "/files/Leases2/x" is not inside root
        /// "/files/Leases"; case is ignored.
        /// </summary>
        private static bool Inside(string full, string root)
        {
            return full.StartsWith(root + Sep, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A path written elsewhere need not agree with the case of the
        /// entries on Linux; where it does not exist as written, each part is
        /// replaced by an existing entry that matches it ignoring case. Existing
        /// or not is the caller's business afterwards.
        /// </summary>
        private static string MatchCase(string root, string full)
        {
            // A path that exists as written is returned at once. Otherwise each part after the
            // root is taken as written or replaced by the first entry in its folder matching it
            // ignoring case. Once a part has no match, its folder does not exist, so every later
            // part stays as written.
            if (System.IO.File.Exists(full) || System.IO.Directory.Exists(full)) return full;
            string current = root;
            foreach (string part in full.Substring(root.Length + 1).Split(Sep))
            {
                string candidate = System.IO.Path.Combine(current, part);
                if (!System.IO.File.Exists(candidate) && !System.IO.Directory.Exists(candidate) && System.IO.Directory.Exists(current))
                {
                    string hit = System.IO.Directory.EnumerateFileSystemEntries(current).FirstOrDefault(
                        e => string.Equals(System.IO.Path.GetFileName(e), part, System.StringComparison.OrdinalIgnoreCase));
                    if (hit != null) candidate = hit;
                }
                current = candidate;
            }
            return current;
        }

        /// <summary>
        /// Written when it is not there, or when it is and may be replaced.
        /// Returns whether it was written.
        /// </summary>
        public bool Save(string area, string path, byte[] content, bool overwrite)
        {
            if (content == null) throw new ArgumentException("The file has no content.", "content");
            string full = FullPath(area, path);
            // Checked before writing so that a file kept from being replaced costs no temporary
            // write.
            if (!overwrite && System.IO.File.Exists(full)) return false;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            // Written beside it and moved into place, so that nothing ever
            // reads half a file.
            string part = full + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
            System.IO.File.WriteAllBytes(part, content);
            try
            {
                // Checked again after writing, since the file may have appeared meanwhile;
                // returning false here leaves the temporary file to the finally block.
                if (System.IO.File.Exists(full))
                {
                    if (!overwrite) return false;
                    // File.Move throws when the target exists, so the old file is deleted first.
                    System.IO.File.Delete(full);
                }
                System.IO.File.Move(part, full);
            }
            finally { if (System.IO.File.Exists(part)) System.IO.File.Delete(part); }
            return true;
        }

        public byte[] Read(string area, string path)
        {
            string full = FullPath(area, path);
            // A missing file gives null rather than an exception; a bad area or a path outside it
            // still throws.
            return System.IO.File.Exists(full) ? System.IO.File.ReadAllBytes(full) : null;
        }

        public bool Exists(string area, string path)
        {
            return System.IO.File.Exists(FullPath(area, path));
        }

        public bool Delete(string area, string path)
        {
            string full = FullPath(area, path);
            if (!System.IO.File.Exists(full)) return false;
            System.IO.File.Delete(full);
            return true;
        }

        /// <summary>The files kept in one folder of an area, sorted by name.</summary>
        public List<KeptFile> List(string area, string folder)
        {
            // A blank folder or "." lists the area's root, which FullPath would reject because the
            // root is not inside itself.
            string full = string.IsNullOrWhiteSpace(folder) || folder.Trim() == "." ? Root(area) : FullPath(area, folder);
            if (!System.IO.Directory.Exists(full)) return new List<KeptFile>();
            // Only files directly in the folder are listed, not subfolders, and unfinished ".part"
            // files are left out.
            return new System.IO.DirectoryInfo(full).GetFiles()
                .Where(f => !f.Name.EndsWith(".part", System.StringComparison.OrdinalIgnoreCase))
                .Select(f => new KeptFile { Name = f.Name, Length = f.Length, ChangedUtc = System.DateTime.SpecifyKind(f.LastWriteTimeUtc, DateTimeKind.Unspecified) })
                .OrderBy(f => f.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
