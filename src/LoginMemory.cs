/*
 * Stores the company code and user name as the first and second lines of a plain text file. Save
 * writes them and Load reads them back. Both swallow file-system errors, so remembering a login
 * never blocks signing in.
 */
using System;
using System.IO;

namespace OBLEBEX {
    // Remembers the last company code and user name used to sign in, kept in a small text file so
    // the Sign in window can fill them in again.
    internal static class LoginMemory {
        // The file that remembers them, in AppData\Roaming\ObleBex.

        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObleBex", "last-login.txt");


        // The saved code and user name (empty when there are none).
        public static Tuple<string, string> Load() {
            try {
                if (File.Exists(FilePath)) {
                    string[] lines = File.ReadAllLines(FilePath);
                    // Missing lines come back as empty strings and each value is trimmed, so a
                    // file with one line gives the code and an empty user name.
                    return Tuple.Create(lines.Length > 0 ? lines[0].Trim() : "",
                                        lines.Length > 1 ? lines[1].Trim() : "");
                }
            } catch (IOException) {
                // Unreadable: the sign-in window simply starts empty.
            } catch (UnauthorizedAccessException) {
                // No permission to read it: the sign-in window simply starts empty.
            }
            return Tuple.Create("", "");
        }


        // Remembers this code and user name for next time (quietly does nothing if it can't).
        public static void Save(string companyCode, string userName) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Null values are written as empty lines, so the file always has two lines.
                File.WriteAllLines(FilePath, new[] { companyCode ?? "", userName ?? "" });
            } catch (IOException) {
                // Can't save: the sign-in just isn't remembered next time.
            } catch (UnauthorizedAccessException) {
                // No permission to save: the sign-in just isn't remembered next time.
            }
        }
    }
}
