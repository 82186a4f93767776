/*
 * Stand-in for the central server (not the real one): reading lease wording from scanned text. It
 * only arranges the text in the lease wording editor's form, reading nothing into it: the lines
 * of one paragraph joined again, a line in capitals kept as a heading, a numbered paragraph
 * written "1.", and a line of --- between the pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObleBexServer
{
    internal static class Wording
    {
        public static string Arrange(string scanned)
        {
            var pages = new List<string>();
            foreach (string page in (scanned ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\f'))
            {
                var paragraphs = new List<string>();
                string current = null;
                foreach (string raw in page.Split('\n'))
                {
                    string line = Regex.Replace(raw, @"\s+", " ").Trim();
                    bool heading = line.Length > 1 && line.Any(char.IsLetter) && line == line.ToUpperInvariant() && line.Length <= 80;
                    Match number = Regex.Match(line, @"^(\d{1,3})\s*[.)]\s*(.*)$");
                    if (line.Length == 0 || heading || number.Success)
                    {
                        if (current != null) paragraphs.Add(current);
                        current = null;
                        if (heading) paragraphs.Add(line);
                        else if (number.Success) current = number.Groups[1].Value + ". " + number.Groups[2].Value;
                        continue;
                    }
                    // A word broken at the end of a line is joined again.
                    current = current == null ? line
                        : current.EndsWith("-") && char.IsLower(line[0]) ? current.Substring(0, current.Length - 1) + line
                        : current + " " + line;
                }
                if (current != null) paragraphs.Add(current);
                if (paragraphs.Count > 0) pages.Add(string.Join("\r\n\r\n", paragraphs));
            }
            return string.Join("\r\n\r\n---\r\n\r\n", pages);
        }
    }
}
