/*
 * Validates help text against limits on line count, line length, characters and size, and turns it
 * into the newline-terminated UTF-8 bytes written to the card.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MagicLumix.Core
{
    /// <summary>Help text written to the camera's card.</summary>
    public static class CardHelp
    {
        public const string FileName = "S9HELP.TXT";

        private static readonly HashSet<char> Characters = new(
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .:_-%/'()+,");

        /// <summary>The help text as written to the card: its lines without trailing empty ones, each
        /// ended by a newline. Null when the text has no first line, too many or too long lines,
        /// characters outside the allowed set, or more than 1024 bytes.</summary>
        public static byte[]? File(string text)
        {
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
            // Trailing empty lines are dropped, but one line always remains, so "\n\n" becomes a
            // single empty line and is then rejected for a blank first line.
            while (lines.Count > 1 && lines[^1] == "")
                lines.RemoveAt(lines.Count - 1);
            if (lines.Count == 0 || lines[0].Trim(' ', '\t').Length == 0 || lines.Count > 24
                || !lines.All(l => new StringInfo(l).LengthInTextElements <= 46 && l.All(Characters.Contains)))
                return null;
            // Lines are rejoined with \n plus a final \n, so "a\r\nb" becomes the four bytes a,
            // \n, b, \n.
            var data = Bytes.Utf8(string.Join("\n", lines) + "\n");
            return data.Length > 1024 ? null : data;
        }
    }
}
