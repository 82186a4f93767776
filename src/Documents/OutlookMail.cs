/*
 * Emails through the Outlook installed on this PC, driven through COM by its ProgID and bound late,
 * as the scanner code drives WIA. Open shows a new message for the user to check and send; Send
 * sends one unattended; SentSubjectsSince reads the subjects in Sent Items. When Outlook can't be
 * reached, Open opens the mail program through a mailto: link and shows the attachment in its
 * folder instead, Send throws InvalidOperationException and SentSubjectsSince answers null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace OBLEBEX.Documents
{
    internal static class OutlookMail
    {
        /// <summary>Outlook's OlItemType.olMailItem and OlDefaultFolders.olFolderSentMail.</summary>
        const int MailItem = 0;
        const int SentMailFolder = 5;

        /// <summary>
        /// Shows a new, unsent message in Outlook. False when Outlook couldn't be used: the mail
        /// program was opened with the address, subject and text instead, and the attachment's
        /// folder shown so the file can be dragged in.
        /// </summary>
        public static bool Open(string to, string subject, string body, string attachmentPath)
        {
            try
            {
                dynamic mail = NewMessage(to, subject, body, attachmentPath);
                Call(() => mail.Display(false));
                return true;
            }
            catch (InvalidOperationException)
            {
                OpenMailProgram(to, subject, body, attachmentPath);
                return false;
            }
        }

        /// <summary>Sends the message without showing it; any failure comes back as InvalidOperationException.</summary>
        public static void Send(string to, string subject, string body, string attachmentPath)
        {
            dynamic mail = NewMessage(to, subject, body, attachmentPath);
            Call(() => mail.Send());
        }

        /// <summary>
        /// The subjects of the messages in Sent Items sent at or after the given local time, or
        /// null when Outlook can't be read.
        /// </summary>
        public static List<string> SentSubjectsSince(DateTime since)
        {
            try
            {
                List<string> subjects = new List<string>();
                Call(() =>
                {
                    dynamic items = Outlook().GetNamespace("MAPI").GetDefaultFolder(SentMailFolder).Items;
                    // Newest first, so the reading stops at the first message older than since.
                    items.Sort("[SentOn]", true);
                    foreach (dynamic item in items)
                    {
                        // Reports and meeting answers in Sent Items have no SentOn; they are passed over.
                        DateTime sentOn;
                        try { sentOn = (DateTime)item.SentOn; }
                        catch (RuntimeBinderException) { continue; }
                        catch (COMException) { continue; }
                        if (sentOn < since) break;
                        subjects.Add(Convert.ToString(item.Subject) ?? "");
                    }
                });
                return subjects;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        static dynamic NewMessage(string to, string subject, string body, string attachmentPath)
        {
            dynamic mail = null;
            Call(() =>
            {
                mail = Outlook().CreateItem(MailItem);
                mail.To = to ?? "";
                mail.Subject = subject ?? "";
                mail.Body = body ?? "";
                if (!string.IsNullOrEmpty(attachmentPath))
                    mail.Attachments.Add(Path.GetFullPath(attachmentPath));
            });
            return mail;
        }

        static dynamic Outlook()
        {
            Type progId;
            // Runtimes without COM (Mono) throw here rather than answering null.
            try { progId = Type.GetTypeFromProgID("Outlook.Application"); }
            catch (NotImplementedException ex) { throw new InvalidOperationException("Outlook can't be used on this computer.", ex); }
            if (progId == null)
                throw new InvalidOperationException("Outlook isn't installed on this computer.");
            return Activator.CreateInstance(progId);
        }

        /// <summary>Runs the Outlook calls, turning COM and binding failures into InvalidOperationException.</summary>
        static void Call(Action action)
        {
            try { action(); }
            catch (COMException ex) { throw new InvalidOperationException("Outlook didn't do it: " + ex.Message, ex); }
            catch (InvalidComObjectException ex) { throw new InvalidOperationException("Outlook closed: " + ex.Message, ex); }
            catch (UnauthorizedAccessException ex) { throw new InvalidOperationException("Outlook refused: " + ex.Message, ex); }
            catch (RuntimeBinderException ex) { throw new InvalidOperationException("Outlook didn't answer as expected: " + ex.Message, ex); }
        }

        static void OpenMailProgram(string to, string subject, string body, string attachmentPath)
        {
            // mailto: separates addresses with commas; the code's lists use semicolons.
            string addresses = string.Join(",", (to ?? "").Split(';', ',').Select(a => a.Trim()).Where(a => a.Length > 0)
                                                        .Select(a => Uri.EscapeDataString(a).Replace("%40", "@")));
            Start("mailto:" + addresses + "?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? ""));
            if (!string.IsNullOrEmpty(attachmentPath))
                Start(Path.GetDirectoryName(Path.GetFullPath(attachmentPath)));
        }

        static void Start(string target)
        {
            // Without a program for the link or folder there is nothing more to open; the caller
            // tells the user where the file is.
            try { Process.Start(target); }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }
    }
}
