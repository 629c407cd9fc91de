using System.Collections.Generic;
using System.Linq;

namespace DriveExportLIB
{
    public static class StringExtensions
    {
        /// <summary>
        /// The trimmed, non-empty parts; a null or empty value gives an empty list.
        /// </summary>
        public static List<string> SplitTrimToList(this string value, char separator)
        {
            if (string.IsNullOrEmpty(value)) return new List<string>();
            return value.Split(separator).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
