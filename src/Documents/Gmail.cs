/*
 * Signs a staff member in to Google with the installed-program OAuth flow: a browser, a one-shot
 * loopback listener and a PKCE challenge. It keeps the client details and refresh token in a file
 * encrypted for the current Windows user, and uploads raw MIME messages to Gmail as drafts. The
 * stored details are read afresh through Load on each use; only the access token lives in memory,
 * in two static fields shared by all callers. SetClient must come first, because without a client
 * ID and secret any call that needs a token throws GmailException. Network calls block the calling
 * thread until they finish, time out or are cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OBLEBEX.Documents
{
    // ================================================================== Gmail drafts

    internal sealed class GmailException : Exception
    {
        /// <summary>
        /// Carries a message worded for the staff member; DraftStillThere catches it and answers
        /// null instead.
        /// </summary>
        public GmailException(string message) : base(message) { }
        public GmailException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Makes drafts in the staff member's own Gmail Drafts box, with one
    /// file attached, ready to send to the client.
    /// The sign-in is Google's OAuth for installed programs: the client ID and
    /// secret and the permission Google gives are kept on the staff member's own
    /// computer. That permission is drafts only (gmail.compose).</summary>
    internal static class GmailDrafts
    {
        const string Scope = "https://www.googleapis.com/auth/gmail.compose";
        const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        const string TokenUrl = "https://oauth2.googleapis.com/token";
        const string DraftUrl = "https://gmail.googleapis.com/upload/gmail/v1/users/me/drafts?uploadType=media";
        const string ProfileUrl = "https://gmail.googleapis.com/gmail/v1/users/me/profile";

        /// <summary>
        /// Mixed into the Windows data protection, so the same bytes are needed to read the file
        /// back; changing them makes every kept sign-in unreadable, and Load then reports nothing
        /// kept.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObleBex Gmail drafts");
        /// <summary>
        /// One client serves every call; its three-minute timeout surfaces as
        /// TaskCanceledException.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        /// <summary>
        /// Set by AccessToken and DraftStillThere; cleared by SetClient on a new ID, by SignOut,
        /// and by a 401 in Create.
        /// </summary>
        static string cachedToken;
        static DateTime cachedUntil;

        /// <summary>The sign-in details, kept so the staff member does not sign
        /// in from scratch each time: the client ID and secret and Google's refresh
        /// token, under the Windows account's own protection</summary>
        static string StorePath
        {
            // The per-user application data folder and the CurrentUser protection both tie the
            // kept sign-in to one Windows user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "ObleBex", "gmail.dat"); }
        }

        static Dictionary<string, string> Load()
        {
            // Any unreadable file, whether another user's, damaged bytes, bad JSON or a JSON null,
            // reads as an empty dictionary, so callers see "not set up" rather than an error;
            // exceptions outside the four listed still propagate.
            try
            {
                if (!File.Exists(StorePath)) return new Dictionary<string, string>();
                var protectedBytes = File.ReadAllBytes(StorePath);
                var clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(clear));
                return values ?? new Dictionary<string, string>();
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return new Dictionary<string, string>();
            }
        }

        static void Save(Dictionary<string, string> values)
        {
            // Replaces the whole file, so callers load, change and save the complete dictionary;
            // any key left out is lost.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            var clear = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values));
            File.WriteAllBytes(StorePath, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
        }

        static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            // Blank or whitespace-only values count as missing, so a key saved empty behaves like
            // no key.
            return values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        /// <summary>True once the client details have been saved</summary>
        public static bool HasClient
        {
            get
            {
                var values = Load();
                return Get(values, "clientId") != null && Get(values, "clientSecret") != null;
            }
        }

        /// <summary>The Google account the kept permission is for; null when there
        /// is not one</summary>
        public static string SignedInAs
        {
            get
            {
                var values = Load();
                // SignIn stores the email only when the profile read worked, so this can be null
                // even while a refresh token is kept.
                return Get(values, "refreshToken") != null ? Get(values, "email") : null;
            }
        }

        /// <summary>Saves the client details. Changing the client ID throws the
        /// permission away — that belongs to the client it was made for</summary>
        public static void SetClient(string clientId, string clientSecret)
        {
            var values = Load();
            // IDs are compared after trimming and with case; a null ID or secret throws at Trim. A
            // new secret for the same ID keeps the refresh token and email.
            bool changed = !string.Equals(Get(values, "clientId"), clientId.Trim(), StringComparison.Ordinal);
            if (changed)
            {
                cachedToken = null;
                values = new Dictionary<string, string>();           // the kept sign-in belonged to the old client
            }
            values["clientId"] = clientId.Trim();
            values["clientSecret"] = clientSecret.Trim();
            Save(values);
            Log("Google client " + (changed ? "changed (sign in again)." : "saved again (sign-in kept)."));
        }

        /// <summary>Forgets the kept permission (the client details stay)</summary>
        public static void SignOut()
        {
            // The in-memory token is dropped too; otherwise calls would keep using it until
            // cachedUntil.
            cachedToken = null;
            var values = Load();
            values.Remove("refreshToken");
            values.Remove("email");
            Save(values);
        }

        static string AccessToken(CancellationToken cancel)
        {
            // While the cache holds, no file or network access happens; past cachedUntil,
            // FreshAccessToken may end in an interactive browser sign-in.
            if (cachedToken != null && DateTime.UtcNow < cachedUntil) return cachedToken;
            string token = FreshAccessToken(cancel);
            cachedToken = token;
            cachedUntil = DateTime.UtcNow.AddMinutes(45);                 // Google's tokens last an hour; this leaves a margin
            return token;
        }

        /// <summary>Signs in now, if there is not already a sign-in, so the browser
        /// opens then, not later in the middle of a draft being made</summary>
        public static void EnsureSignedIn(CancellationToken cancel)
        {
            // Errors from that sign-in, including OperationCanceledException and GmailException,
            // reach the caller.
            AccessToken(cancel);
        }

        /// <summary>Whether the draft is still in the Drafts box — read, not
        /// changed. Null when that cannot be said (not signed in, or no
        /// connection)</summary>
        public static bool? DraftStillThere(string draftId)
        {
            if (string.IsNullOrWhiteSpace(draftId)) return null;
            // Goes on only when a refresh token is kept, since SignedInAs is non-null only in that
            // case as well.
            if (SignedInAs == null && Get(Load(), "refreshToken") == null) return null;
            try
            {
                // Refreshes by itself instead of calling AccessToken, so a refused refresh gives
                // null and never opens the browser.
                var token = cachedToken != null && DateTime.UtcNow < cachedUntil ? cachedToken : null;
                if (token == null)
                {
                    var values = Load();
                    var fresh = PostForm(TokenUrl, new Dictionary<string, string>
                    {
                        { "client_id", Get(values, "clientId") ?? "" }, { "client_secret", Get(values, "clientSecret") ?? "" },
                        { "refresh_token", Get(values, "refreshToken") ?? "" }, { "grant_type", "refresh_token" }
                    }, false);
                    token = fresh == null ? null : Get(fresh, "access_token");
                    if (token == null) return null;
                    cachedToken = token;
                    cachedUntil = DateTime.UtcNow.AddMinutes(45);
                }
                using (var message = new HttpRequestMessage(HttpMethod.Get,
                    "https://gmail.googleapis.com/gmail/v1/users/me/drafts/" + Uri.EscapeDataString(draftId) + "?format=minimal"))
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // No cancellation token is passed, so the wait is bounded by the client's
                    // timeout, which the catch turns into null.
                    var response = Http.SendAsync(message).GetAwaiter().GetResult();
                    // A success status means the draft exists and 404 that it is gone.
                    if (response.IsSuccessStatusCode) return true;
                    if (response.StatusCode == HttpStatusCode.NotFound) return false;
                    return null;                                 // no permission, a token that has run out: say nothing
                }
            }
            catch (Exception ex) when (ex is GmailException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the kept refresh token when there is one and Google accepts it. Otherwise it falls
        /// back to a full browser sign-in, so withdrawn permission leads to signing in again rather
        /// than an error.
        /// </summary>
        static string FreshAccessToken(CancellationToken cancel)
        {
            var values = Load();
            string clientId = Get(values, "clientId");
            string secret = Get(values, "clientSecret");
            if (clientId == null || secret == null)
                throw new GmailException("Gmail isn't set up yet: enter the Google client ID and secret first.");

            string refreshToken = Get(values, "refreshToken");
            if (refreshToken != null)
            {
                var fresh = PostForm(TokenUrl, new Dictionary<string, string>
                {
                    { "client_id", clientId }, { "client_secret", secret },
                    { "refresh_token", refreshToken }, { "grant_type", "refresh_token" }
                }, false);
                // A success reply without an access_token counts as refused as well.
                if (fresh != null && Get(fresh, "access_token") != null)
                {
                    Log("Signed in with the saved sign-in.");
                    return fresh["access_token"];
                }
                Log("The saved sign-in wasn't accepted: signing in again.");
            }
            return SignIn(values, clientId, secret, cancel);
        }

        static string SignIn(Dictionary<string, string> v, string clientId, string clientSecret, CancellationToken cancel)
        {
            int port;
            // Binding to port 0 lets Windows pick a free port; the probe is released at once so
            // the HttpListener can take that port for the redirect address.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string redirect = "http://127.0.0.1:" + port + "/";

            // 48 random bytes give a 64-character verifier, and its SHA-256 in base64url gives a
            // 43-character challenge, so the code can only be exchanged with the verifier kept
            // here. The 16-byte state gives 22 characters.
            string verifier = RandomText(48);
            string challenge;
            using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            string state = RandomText(16);

            // challenge and state are appended unescaped, which works because Base64Url output
            // uses only letters, digits, '-' and '_'. Offline access with a fresh consent asks
            // Google to return a refresh token on this sign-in.
            string url = AuthUrl + "?client_id=" + Uri.EscapeDataString(clientId)
                       + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                       + "&response_type=code&scope=" + Uri.EscapeDataString(Scope)
                       + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                       + "&access_type=offline&prompt=consent"
                       + "&state=" + state;

            string code;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirect);
                listener.Start();
                Log("Browser opened for the Google sign-in (waiting on port " + port + ").");
                // Starting a URL opens it in the default browser.
                Process.Start(url);

                var awaiting = listener.GetContextAsync();
                DateTime giveUp = DateTime.UtcNow.AddMinutes(5);
                // Polls every 250 ms rather than blocking outright, so cancellation and the
                // five-minute limit are noticed while the browser is open.
                while (!awaiting.Wait(250))
                {
                    if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                    if (DateTime.UtcNow > giveUp) throw new GmailException("Signing in to Google took too long (5 minutes). Try again.");
                }

                var context = awaiting.Result;
                var query = context.Request.QueryString;
                // Only the first request to reach the listener is used. It counts as permission
                // only when its state matches the one sent and a code is present; otherwise the
                // browser still gets a page and the method then throws.
                bool granted = query["state"] == state && !string.IsNullOrEmpty(query["code"]);

                // Google's error text is HTML-encoded before it goes into the page.
                string page = granted
                    ? "<h2>ObleBex is signed in to Gmail.</h2><p>You can close this tab and go back to ObleBex.</p>"
                    : "<h2>ObleBex was not signed in.</h2><p>" + WebUtility.HtmlEncode(query["error"] ?? "No permission was given.") + "</p>";
                var bytes = Encoding.UTF8.GetBytes("<html><body style=\"font-family:Segoe UI,Arial;margin:40px\">" + page + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // The page is written and closed before the throw below, so the tab gets its
                // answer even when permission was refused.
                context.Response.OutputStream.Close();

                if (!granted) throw new GmailException("Google didn't give permission" + (query["error"] != null ? " (" + query["error"] + ")" : "") + ", so no drafts were made.");
                code = query["code"];
                Log(granted ? "Google sent the browser back with permission." : "Google sent the browser back without permission: " + query["error"]);
            }

            // With mustWork true, a refused exchange throws GmailException with Google's reason;
            // redirect and verifier must be the ones used above.
            var tokens = PostForm(TokenUrl, new Dictionary<string, string>
            {
                { "client_id", clientId }, { "client_secret", clientSecret },
                { "code", code }, { "code_verifier", verifier },
                { "redirect_uri", redirect }, { "grant_type", "authorization_code" }
            }, true);

            string access = Get(tokens, "access_token");
            // Records only whether tokens arrived and the scope granted, not the token values.
            Log("Sign-in token: " + (access != null ? "received" : "MISSING") + ", kept for next time: " + (Get(tokens, "refresh_token") != null ? "yes" : "NO") + ", permission: " + (Get(tokens, "scope") ?? "?"));
            if (access == null) throw new GmailException("Google didn't send a sign-in token.");
            // When no new refresh token comes back, the one already in v stays.
            if (Get(tokens, "refresh_token") != null) v["refreshToken"] = tokens["refresh_token"];

            // The profile read is best effort: a network failure or missing address is only
            // logged, and the sign-in still succeeds.
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Get, ProfileUrl))
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                    var response = Http.SendAsync(message, cancel).GetAwaiter().GetResult();
                    string email = Get(Json(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()), "emailAddress");
                    if (email != null) v["email"] = email;
                    Log("Gmail account: " + (email ?? "not given (" + ((int)response.StatusCode) + ")"));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException) { Log("Gmail account not read: " + ex.Message); }

            // This persists the refresh token and email; the access token is returned for caching
            // and is not written to the file.
            Save(v);
            return access;
        }

        /// <summary>Makes the draft, with the file attached. Returns what is needed
        /// to open Gmail on that very draft afterwards</summary>
        public static Draft Create(string to, string subject, string body, string attachmentPath, CancellationToken cancel)
        {
            // The message is built first, so an unreadable attachment fails before any sign-in or
            // network call.
            byte[] mime = Mime(to, subject, body, attachmentPath);

            // May open the browser for a sign-in when no usable token is cached or kept.
            string token = AccessToken(cancel);
            using (var message = new HttpRequestMessage(HttpMethod.Post, DraftUrl))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                message.Content = new ByteArrayContent(mime);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("message/rfc822");

                Log("Making a draft: \"" + subject + "\" with " + Path.GetFileName(attachmentPath) + " (" + (mime.Length / 1024) + " KB).");
                HttpResponseMessage response;
                // Only HttpRequestException is wrapped; cancellation and the client timeout
                // propagate as TaskCanceledException.
                try { response = Http.SendAsync(message, cancel).GetAwaiter().GetResult(); }
                catch (HttpRequestException ex) { Log("Gmail couldn't be reached: " + ex.Message); throw new GmailException("Gmail couldn't be reached: " + ex.Message, ex); }

                string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    Log("Gmail refused the draft (" + (int)response.StatusCode + "): " + ErrorText(reply));
                    // A 401 drops the cached token, so the next call fetches a new one instead of
                    // reusing the rejected one.
                    if (response.StatusCode == HttpStatusCode.Unauthorized) cachedToken = null;
                    throw new GmailException("Gmail didn't make the draft (" + (int)response.StatusCode + "): " + ErrorText(reply));
                }

                // The reply carries the draft's own id and a nested message with its id. The
                // message id is required because OpenUrl ends with it, while DraftId may be left
                // null.
                var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
                var sent = result != null && result.ContainsKey("message") ? result["message"] as Dictionary<string, object> : null;
                string messageId = sent != null && sent.ContainsKey("id") ? Convert.ToString(sent["id"]) : null;
                if (messageId == null) throw new GmailException("Gmail made the draft but didn't say which one it is.");
                Log("Draft made (message " + messageId + ").");

                // With a known address, the link picks that account through authuser; without one,
                // it falls back to u/0, the browser's first signed-in account.
                string email = SignedInAs;
                return new Draft
                {
                    DraftId = result.ContainsKey("id") ? Convert.ToString(result["id"]) : null,
                    MessageId = messageId,
                    OpenUrl = "https://mail.google.com/mail/" + (email != null ? "?authuser=" + Uri.EscapeDataString(email) : @"u/0/") + "#drafts?compose=" + messageId
                };
            }
        }

        /// <summary>The draft that was made, and the address that opens it</summary>
        internal sealed class Draft
        {
            /// <summary>
            /// DraftId is what DraftStillThere takes.
            /// </summary>
            public string DraftId;
            public string MessageId;
            public string OpenUrl;
        }

        /// <summary>The message as Gmail takes it from the upload address: the text,
        /// and the attached file</summary>
        public static byte[] Mime(string to, string subject, string body, string attachmentPath)
        {
            // Base64 text never contains '-', so no line of the encoded parts can be mistaken for
            // this boundary.
            string boundary = "oblebex-" + Guid.NewGuid().ToString("N");
            var name = Path.GetFileName(attachmentPath);
            // The whole attachment is read into memory, and it grows by about a third as base64.
            byte[] content = File.ReadAllBytes(attachmentPath);

            var text = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(to)) text.Append("To: ").Append(to.Trim()).Append("\r\n");
            text.Append("Subject: ").Append(HeaderText(subject)).Append("\r\n");
            text.Append("MIME-Version: 1.0\r\n");
            text.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
            text.Append("--").Append(boundary).Append("\r\n");
            text.Append("Content-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            // Line endings become CRLF, so "a\nb\r\nc" becomes "a\r\nb\r\nc"; the body is
            // base64-encoded UTF-8, so any characters survive, and a null body throws.
            text.Append(Base64Lines(Encoding.UTF8.GetBytes(body.Replace("\r\n", "\n").Replace("\n", "\r\n")))).Append("\r\n");
            text.Append("--").Append(boundary).Append("\r\n");
            text.Append("Content-Type: ").Append(ContentType(name)).Append("; name=\"").Append(HeaderText(name)).Append("\"\r\n");
            text.Append("Content-Disposition: attachment; filename=\"").Append(HeaderText(name)).Append("\"\r\n");
            text.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            text.Append(Base64Lines(content)).Append("\r\n");
            text.Append("--").Append(boundary).Append("--\r\n");
            // HeaderText output and every base64 part are plain ASCII.
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        static string ContentType(string fileName)
        {
            // Only these extensions get a specific type; anything else, including no extension, is
            // sent as application/octet-stream.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Words in the header form: plain when they are, "=?UTF-8?B?...?="
        /// when they are not</summary>
        static string HeaderText(string text)
        {
            // CR and LF become spaces so a subject or file name cannot start a new header line;
            // double quotes become apostrophes because the name sits inside quoted parameters.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
            // Printable ASCII passes through as it is; any other character makes the whole text
            // one UTF-8 base64 encoded word.
            if (text.All(c => c >= ' ' && c < 127)) return text;
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }

        static string Base64Lines(byte[] bytes)
        {
            string base64 = Convert.ToBase64String(bytes);
            var result = new StringBuilder(base64.Length + base64.Length / 76 * 2);
            // Breaks base64 into 76-character lines: 100 bytes give 136 characters, sent as lines
            // of 76 and 60. TrimEnd drops the last CRLF because the caller appends its own; empty
            // input gives an empty string.
            for (int i = 0; i < base64.Length; i += 76)
            {
                result.Append(base64, i, Math.Min(76, base64.Length - i)).Append("\r\n");
            }
            return result.ToString().TrimEnd();
        }

        /// <summary>
        /// mustWork sets the failure mode: true throws GmailException with Google's reason, false
        /// returns null so a refused refresh can fall back to signing in. An unreachable server
        /// throws GmailException either way, and a timeout comes out as TaskCanceledException. No
        /// cancellation token is passed here.
        /// </summary>
        static Dictionary<string, string> PostForm(string url, Dictionary<string, string> form, bool mustWork)
        {
            HttpResponseMessage response;
            try { response = Http.PostAsync(url, new FormUrlEncodedContent(form)).GetAwaiter().GetResult(); }
            catch (HttpRequestException ex) { throw new GmailException("Google couldn't be reached: " + ex.Message, ex); }

            string reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                if (mustWork) throw new GmailException("Google refused the sign-in: " + ErrorText(reply));
                return null;                                      // the kept sign-in was refused: the caller signs in afresh
            }
            return Json(reply);
        }

        /// <summary>The flat part of Google's reply — every answer used carries one
        /// directly</summary>
        static Dictionary<string, string> Json(string text)
        {
            // Keeps only top-level scalar values as invariant-culture strings and drops nested
            // objects and arrays. Unparsable text gives an empty dictionary, never null, so Get
            // can be used on the result directly.
            var result = new Dictionary<string, string>();
            try
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (values != null)
                    foreach (var entry in values)
                        if (entry.Value != null && !(entry.Value is Dictionary<string, object>) && !(entry.Value is ICollection))
                            result[entry.Key] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return result;
        }

        static string ErrorText(string text)
        {
            try
            {
                // Handles two reply shapes: an error object holding a message, whose message is
                // returned, and an error string with an optional error_description, returned as
                // "error: description".
                var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (reply != null && reply.ContainsKey("error"))
                {
                    var err = reply["error"] as Dictionary<string, object>;
                    if (err != null && err.ContainsKey("message")) return Convert.ToString(err["message"]);
                    return Convert.ToString(reply["error"]) + (reply.ContainsKey("error_description") ? ": " + reply["error_description"] : "");
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            // Anything else, including text that is not JSON, is returned raw, cut to 300
            // characters.
            return text.Length > 300 ? text.Substring(0, 300) : text;
        }

        static string RandomText(int bytes)
        {
            var data = new byte[bytes];
            // The cryptographic generator makes the verifier and state hard to guess.
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(data);
            return Base64Url(data);
        }

        static string Base64Url(byte[] data)
        {
            // Strips the '=' padding and swaps '+' and '/' for '-' and '_', giving text that needs
            // no escaping in a URL.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Writes what was done and what came of it to a log beside the
        /// kept sign-in, started afresh once it grows past about 500 KB</summary>
        public static void Log(string text)
        {
            try
            {
                // The log sits in the same folder as the kept sign-in.
                var path = Path.Combine(Path.GetDirectoryName(StorePath), "gmail-log.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Past 500000 bytes the log is deleted, and this line starts a new one; times are
                // local.
                if (File.Exists(path) && new FileInfo(path).Length > 500000) File.Delete(path);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + "\r\n");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

}
