using System.Text;
using System.Text.RegularExpressions;

namespace TelmeTor.Services
{
    /// <summary>Reads the unread count that a service puts in its page title, such as "(3) WhatsApp".</summary>
    public static class UnreadParser
    {
        private static readonly Regex Count = new Regex(@"[\(\[]\s*(\d+)\s*\+?\s*[\)\]]");

        /// <summary>The first bracketed number of the title; 0 when there is none.</summary>
        public static int Parse(string title)
        {
            Match m = Count.Match(NormalizeDigits(title ?? ""));
            int n;
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : 0;
        }

        /// <summary>Arabic-Indic and Persian digits become ASCII digits; everything else stays.</summary>
        public static string NormalizeDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
