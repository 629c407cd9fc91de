/*
 * Static file-system helpers: a recursive move that merges into an existing folder, retried
 * directory deletion, a recursive file count, and reflection-based access to the two AppContext
 * long-path switches. Every reflection call is wrapped in try/catch, so an absent API yields
 * silence or an error string instead of an exception.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace DriveExportLIB
{
    public class FSUtility
    {
        //copy and rename cannot be used directoy from Directory API
        public static void MoveMergeDirectory(string sourceDirName, string destDirName)
        {
            // The destination may already exist; its contents are merged with the incoming ones
            // rather than replaced.
            if (!Directory.Exists(destDirName))
                Directory.CreateDirectory(destDirName);

            //Now Create all of the directories
            foreach (DirectoryInfo dirElem in new DirectoryInfo(sourceDirName).GetDirectories())
            {
                //Recursive call
                MoveMergeDirectory(dirElem.FullName, Path.Combine(destDirName, dirElem.Name));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (FileInfo fileElem in new DirectoryInfo(sourceDirName).GetFiles())
            {
                // A destination file with the same name is deleted first, because File.Move throws
                // if the target exists.
                var _to = Path.Combine(destDirName, fileElem.Name);
                if (File.Exists(_to))
                    File.Delete(_to);

                File.Move(fileElem.FullName, _to);
            }

            // Non-recursive delete: it succeeds only after every subfolder and file above has been
            // moved out, leaving the source empty.
            DeleteDirectoryWithRetries(sourceDirName, false);
        }


        /// <summary>
        /// Wraps Directory.Delete in XRetry, so a failing delete is retried through XRetry.
        /// </summary>
        public static void DeleteDirectoryWithRetries(string dirPath, bool recursive)
        {
            XRetry.Exec(() => Directory.Delete(dirPath, recursive), 10, 200);
        }


        /// <summary>
        /// Counts files in every subfolder, not just the top level.
        /// </summary>
        public static int CountAllFiles(string directoryName)
        {
            return Directory.GetFiles(directoryName, "*", SearchOption.AllDirectories).Length;
        }

        /// <summary>
        /// Sets both switches to false through reflection; any failure is swallowed, so the call
        /// never throws.
        /// </summary>
        public static void TryToActivateLongPaths()
        {
            try
            {
                MethodInfo setSwitch = Type.GetType("System.AppContext").GetMethod("SetSwitch");
                setSwitch.Invoke(null, new object[] { "Switch.System.IO.UseLegacyPathHandling", false });
                setSwitch.Invoke(null, new object[] { "Switch.System.IO.BlockLongPaths", false });
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Returns both switch states in a bracketed string, for example "[Disabled - Not_Set]".
        /// </summary>
        public static string TryToGetLongPathsStatus()
        {
            return "[" + TryToGetAppContextSwitchStatus("Switch.System.IO.UseLegacyPathHandling") + " - " + TryToGetAppContextSwitchStatus("Switch.System.IO.BlockLongPaths") + "]";
        }


        public static string TryToGetAppContextSwitchStatus(string switchName)
        {
            try
            {
                MethodInfo tryGetSwitch = Type.GetType("System.AppContext").GetMethod("TryGetSwitch");

                bool switchValue = false;

                // Reflection writes the out argument back into this array, so the value is read
                // from parameters[1] after the call.
                object[] parameters = new object[] { switchName, switchValue };

                // The return value says whether the switch was set at all; only then is the out
                // value meaningful.
                bool switchFound = (bool)tryGetSwitch.Invoke(null, parameters);

                if (switchFound)
                    return ((bool)parameters[1] ? "Enabled" : "Disabled");
                else
                    return "Not_Set";
            }
            catch (Exception ex)
            {
                return "Exception [" + ex.Message + "]";
            }
        }


    }
}
