using System.Collections.Generic;

namespace DriveExportLIB
{
    /// <summary>
    /// Look-ups kept for one run.
    /// </summary>
    public static class MyCache
    {
        /// <summary>
        /// Group name to the emails of its users, nested groups included.
        /// </summary>
        public static Dictionary<string, List<string>> GoogleServices_UsersPerGroupsCache { get; private set; } = new Dictionary<string, List<string>>();

        public static void Reset()
        {
            GoogleServices_UsersPerGroupsCache = new Dictionary<string, List<string>>();
        }
    }
}
