/*
 * Grows the item list until every parent that an item names is the root, is already listed, or has
 * been requested once. Each loop round rebuilds the known IDs from items, so folders fetched in
 * one round have their own parents checked in the next. The tried set keeps any ID from being
 * requested twice, so the loop ends even when requests fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Drive.v3;
using File = Google.Apis.Drive.v3.Data.File;

namespace DriveExportLIB
{
    /// <summary>
    /// Fetches the folders that listed items name as parents but the listing lacks, and their own
    /// missing parents, up to the root, so the items keep their place in the tree.
    /// </summary>
    public static class TryToAddMissingFolder
    {
        public static void Execute(List<File> items, string rootID, DriveService driveService, Counters counters, Log log, string userEmail, out string detail)
        {
            // Holds every ID requested so far, whether or not the request worked; without it a
            // failing ID would be collected again in every round.
            HashSet<string> tried = new HashSet<string>();
            int added = 0, failed = 0;
            while (true)
            {
                HashSet<string> knownIDs = new HashSet<string>(items.Select(x => x.Id));
                // Example: item f names parent C, which is not listed. Round one fetches C, whose
                // parents are [B]; round two fetches B, whose parent is rootID; round three finds
                // nothing and breaks, leaving added=2.
                List<string> missingIDs = items.Where(x => x.Parents != null).SelectMany(x => x.Parents)
                    .Where(x => x != rootID && !knownIDs.Contains(x) && !tried.Contains(x)).Distinct().ToList();
                if (missingIDs.Count == 0) break;

                foreach (string id in missingIDs)
                {
                    // The ID is marked before the request, so a request that throws still counts
                    // as tried.
                    tried.Add(id);
                    try
                    {
                        FilesResource.GetRequest req = driveService.Files.Get(id);
                        req.Fields = "id, name, ownedByMe, parents, mimeType, modifiedTime";
                        counters.IncrementGAPICalls();
                        File folder = null;
                        Exporter.PL.Execute(() => { folder = req.Execute(); });
                        items.Add(folder);
                        added++;
                        log?.Invoke(LogLevel.INFOM, userEmail, "TryToAddMissingFolder - added " + folder.Name + " {" + id + "}");
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        log?.Invoke(LogLevel.WARNG, userEmail, "TryToAddMissingFolder - cannot get {" + id + "} : " + ex.Message);
                    }
                }
            }
            detail = "TryToAddMissingFolder - added=" + added + " failed=" + failed;
            log?.Invoke(LogLevel.INFOM, userEmail, detail);
        }
    }
}
