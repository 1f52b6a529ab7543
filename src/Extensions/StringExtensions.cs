using System.IO;
using System.Text;

namespace Versus.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// ASCII characters that are not allowed are dropped, not replaced, and non-ASCII
        /// characters always pass. For example, "My:List.v2" becomes "MyListv2".
        /// </summary>
        public static string SanitizePath(this string text)
        {
            return normalize.RemoveDirectorySymbols(ref text);
        }

        public static string StripTMPTags(this string msg)
        {
            return msg
                .Replace("<", "<\\u2060")
                .Replace(">", "\\u2060>");
        }

        public static PathNormalization normalize = new PathNormalization();

        public class PathNormalization
        {
            // ! We dont allow control chars or any chars shown at https://msdn.microsoft.com/en-us/library/windows/desktop/aa365247.aspx
            // We also don't allow extended unicode but this will cause nonenglish characters to be removed
            // * We should however allow control chars for linefeed and return, as well as chars allowed in direcotry.

            public char[] _SymbolsValidDirectory = new char[128];

            /// <summary>
            /// Each ASCII code maps to itself when allowed and to '\0' when not. Index 0 is '\0' as
            /// well, so NUL is always dropped.
            /// </summary>
            public PathNormalization()
            {
                // By default all chars are valid
                for (char i = (char)0; i < 128; i++)
                    _SymbolsValidDirectory[(int)i] = i;

                // Clear out invalid chars
                foreach (char i in Path.GetInvalidPathChars())
                {
                    // Invalid path characters at 128 or above have no slot in the table, so
                    // RemoveDirectorySymbols keeps them.
                    if (i < 128)
                        _SymbolsValidDirectory[i] = '\0';
                }

                // Remove path operators
                _SymbolsValidDirectory[':'] = '\0';
                _SymbolsValidDirectory['\\'] = '\0';
                _SymbolsValidDirectory['/'] = '\0';
                _SymbolsValidDirectory['+'] = '\0';
                _SymbolsValidDirectory['*'] = '\0';
                _SymbolsValidDirectory['?'] = '\0';
                _SymbolsValidDirectory[';'] = '\0';
                _SymbolsValidDirectory['$'] = '\0';
                // Removing '.' means ".." disappears entirely and "a.b" becomes "ab".
                _SymbolsValidDirectory['.'] = '\0';
            }

            public string RemoveDirectorySymbols(ref string text)
            {
                char[] _SymbolsValidDirectory = this._SymbolsValidDirectory;
                StringBuilder sbReturn = new StringBuilder(text.Length);
                foreach (char ch in text)
                    // Append char only if in ascii range and if allowed, or if its in a string (so its probably part of a unicode seq)
                    if (ch >= 128 || _SymbolsValidDirectory[ch] != '\0')
                        sbReturn.Append(ch);
                return sbReturn.ToString();
            }
        }
    }
}
