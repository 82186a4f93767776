/*
 * Persists one signed-in session as four newline-joined fields, encrypted with DPAPI for the
 * current Windows user. Save writes the file, Load hands the session back only for the same
 * server, and Clear deletes the file. Every method turns file and decryption failures into
 * "nothing kept", so a lost or unreadable file only means signing in again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OBLEBEX.Remote;

namespace OBLEBEX {

    // Keeps the signed-in login between runs: the server, the company, the user name and the
    // token, not the password. It is scrambled with Windows' own login key (DPAPI), so someone who
    // gets a copy of the file but is not this Windows user cannot use it.
    internal static class KeptLogin {

        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObleBex", "kept-login.dat");

        /// <summary>
        /// These bytes are passed as extra entropy to both Protect and Unprotect. Data protected
        /// with other bytes will not decrypt, so changing this value makes every kept file
        /// unreadable and Load returns null.
        /// </summary>
        private static readonly byte[] Extra = Encoding.UTF8.GetBytes("ObleBex kept login");

        public sealed class Entry {
            public string CompanyCode;
            public string UserName;
            public string Token;
        }


        public static void Save(string serverAddress, ServerConnection connection) {
            try {
                // The server address is trimmed and stripped of trailing slashes here and again in
                // Load, so the two addresses are compared in the same form.
                string text = string.Join("\n", new[] {
                    (serverAddress ?? "").Trim().TrimEnd('/'),
                    connection.CompanyCode ?? "",
                    connection.UserName ?? "",
                    connection.Token ?? ""
                });
                byte[] scrambled = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(text), Extra, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, scrambled);
            } catch (IOException) {
                // Can't save: they just sign in again next time.
            } catch (UnauthorizedAccessException) {
                // Same.
            } catch (CryptographicException) {
                // Same.
            }
        }


        // Null when there is nothing usable kept for this server.
        public static Entry Load(string serverAddress) {
            try {
                if (!File.Exists(FilePath)) return null;
                byte[] plain = ProtectedData.Unprotect(
                    File.ReadAllBytes(FilePath), Extra, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split('\n');
                // Anything other than exactly four fields is rejected, which includes a saved
                // value that itself contained a newline. An empty token also counts as nothing
                // kept.
                if (parts.Length != 4 || parts[3].Length == 0) return null;
                // The match ignores letter case, so an address saved with a trailing slash and in
                // different capitals still finds its entry.
                if (!string.Equals(parts[0], (serverAddress ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return null;
                return new Entry { CompanyCode = parts[1], UserName = parts[2], Token = parts[3] };
            } catch (IOException) {
                // File in use or unreadable: try again next start.
            } catch (UnauthorizedAccessException) {
                // Same.
            } catch (CryptographicException) {
                // Scrambled for another Windows user, or damaged: treat as not kept.
            }
            return null;
        }


        // Throws the kept login away.
        public static void Clear() {
            try {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            } catch (IOException) {
                // Can't delete: the file stays as it is.
            } catch (UnauthorizedAccessException) {
                // Same.
            }
        }
    }
}
