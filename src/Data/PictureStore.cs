/*
 * Keeps the picture files of one company and hands out paths to them. Every picture is addressed
 * by a path relative to the Pictures area, and that same relative path is used with the real store
 * (files) and with the local copy (local). When the database is local, those two are the same
 * object. Import writes to the real store first and then, on a server, also writes the bytes into
 * the copy. FullPath fetches a missing copy on demand, and TryDelete removes a picture from both
 * places while ignoring failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace OBLEBEX.Data
{
    // The picture files, kept one place per company. With the database on this computer they
    // are in the configured pictures folder; with a server, the server keeps them and a copy
    // is held on this computer.
    //
    // A new file always gets a new name, so nothing ever has to be overwritten.
    //
    // A stored picture is known by its PATH relative to the company folder, never by a full
    // path. The full path is built here.
    internal sealed class PictureStore
    {
        /// <summary>
        /// The area name passed in every call to both stores; DataStore maps this same name to the
        /// PicturesFolder setting.
        /// </summary>
        private const string Area = "Pictures";

        private readonly IFileStore files;

        // A local copy of the pictures - the one you are looking at, when the pictures are on the
        // server, and the only copy there is otherwise. This is where FullPath lands.
        private readonly FolderFileStore local;

        // The local folders, used directly.
        public PictureStore(FolderFileStore folders)
        {
            if (folders == null) throw new ArgumentNullException("folders");
            // Both fields point at one store, so every read and write uses the same folder and
            // Remote stays false.
            files = local = folders;
        }

        // The pictures on the server, with a copy kept for the computer that is showing them.
        public PictureStore(IFileStore server, string copiesFolder)
        {
            if (server == null) throw new ArgumentNullException("server");

            files = server;
            // The copy store knows only the Pictures area, placed under copiesFolder; copiesFolder
            // must not be null, because Path.Combine rejects null.
            local = new FolderFileStore(
                new Dictionary<string, string> { { Area, Path.Combine(copiesFolder, Area) } },
                true);
            Remote = true;
        }

        // True when the pictures are kept on the server. The layout and the paths are the same
        // either way - only where the files are kept, and when they are drawn.
        public bool Remote { get; private set; }

        // The full path of a stored picture, on this computer. A picture that exists only on the
        // server is brought down first - the path is a real one for every caller after this.
        public string FullPath(string relativePath)
        {
            string copy = local.FullPath(Area, relativePath);

            // Only a server picture is fetched; a local path is returned as it is, whether or not
            // the file exists. If the server returns null, nothing is written and the returned
            // path still names no file.
            if (Remote && !File.Exists(copy))
            {
                byte[] bytes = files.Read(Area, relativePath);

                if (bytes != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.WriteAllBytes(copy, bytes);
                }
            }

            return copy;
        }

        // Brings a chosen file into the company folder, under a name nothing else uses, and
        // returns the stored path (relative to the company folder).
        public string Import(string sourceFile, string folder, string fileTag)
        {
            string extension = Path.GetExtension(sourceFile);
            if (string.IsNullOrEmpty(extension)) extension = ".img";

            // The name is built from the tag, the local time as yyyyMMdd-HHmmss, four hex
            // characters of a new GUID and the lowercased extension. For tag car and Photo.JPG it
            // has the form car-<date>-<time>-<4 hex>.jpg. The GUID part keeps two imports made in
            // the same second apart.
            string name = string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}{3}",
                fileTag,
                DateTime.Now,
                Guid.NewGuid().ToString("N").Substring(0, 4),
                extension.ToLowerInvariant());

            string relative = Path.Combine(folder, name);

            local.FullPath(Area, relative);
            byte[] bytes = File.ReadAllBytes(sourceFile);

            // Save is asked not to replace an existing file, and a false result is taken to mean
            // the name is in use; the local copy has not been touched yet at this point.
            if (!files.Save(Area, relative, bytes, false))
                throw new IOException("A picture called " + relative + " is already there.");

            if (Remote)
            {
                // The copy you are working with gets the file now. A failure here is not a failure
                // of the picture - the server has it, and the copy comes down on next use.
                try
                {
                    string copy = local.FullPath(Area, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.WriteAllBytes(copy, bytes);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return relative;
        }

        public void TryDelete(string relativePath)
        {
            // Failures from the disc, from the store or from the database are swallowed, so the
            // owning record can still be removed when its picture is already gone or out of reach.
            try { files.Delete(Area, relativePath); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || DataError.Is(ex)) { }

            if (Remote)
            {
                // The copy here goes too, so a record that is shown a second later does not find the
                // picture it no longer has.
                try { local.Delete(Area, relativePath); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException) { }
            }
        }
    }
}
