/*
 * Builds Google Directory and Drive API clients for a service account that acts on behalf of a
 * named user, and uses them to list domain users, expand group memberships, find shared (team)
 * drives along with a user who can read each one, and list Drive items page by page. Each API
 * request the code issues first bumps the Counters instance, and progress goes through the
 * optional Log delegate. Filtering never removes users or drives from the returned lists; it
 * rewrites their Status instead. Group expansions are stored in the shared MyCache dictionary
 * keyed by group name, so a group expanded once is reused for the rest of the run.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DriveExportLIB
{
    /// <summary>
    /// Stateless static helpers apart from the NOUSERLOG constant; each service is built fresh on
    /// every call from the passed DriveExportConfig.
    /// </summary>
    public static class GoogleServices
    {
        /// <summary>
        /// Passed as the username argument to Log for messages that do not belong to any single
        /// user.
        /// </summary>
        static readonly string NOUSERLOG = "-";
        /// <summary>
        /// Reads the PKCS#12 file named in the config on every call, with the key marked
        /// exportable, so each BuildDirectoryService or BuildDriveService call reloads the
        /// certificate from disk.
        /// </summary>
        private static X509Certificate2 GetCertificate(DriveExportConfig cfg)
        {
            X509Certificate2 cert = new X509Certificate2(    cfg.GoogleServiceAccountPKCS12FileName, 
                                                "notasecret", 
                                                X509KeyStorageFlags.Exportable);
            return cert;
        }
        /// <summary>
        /// With no custom base URL the library's standard OIDC token endpoint is used; otherwise
        /// "token" is appended directly, so the base must end with a slash, e.g. "X/" gives
        /// "X/token".
        /// </summary>
        private static string GetTokenServerUrl(DriveExportConfig cfg)
        {
            return string.IsNullOrEmpty(cfg.GoogleAPIBaseUrl) ? GoogleAuthConsts.OidcTokenUrl : cfg.GoogleAPIBaseUrl + "token";
        }
        /// <summary>
        /// The credential acts as DomainAdminEmail. The read-only user scope is always requested;
        /// the read-only group member scope is added only when addGroupScope is true, and group
        /// member listing made through this service relies on it.
        /// </summary>
        public static DirectoryService BuildDirectoryService(DriveExportConfig cfg, bool addGroupScope)
        {
            X509Certificate2 cert = GetCertificate(cfg);

            List<string> scopes = new List<string>();
            scopes.Add(DirectoryService.Scope.AdminDirectoryUserReadonly);

            if (addGroupScope)
                scopes.Add(DirectoryService.Scope.AdminDirectoryGroupMemberReadonly);

            // The token request is signed with the certificate's key for the service account
            // email, and User makes the token act for that account through domain-wide delegation.
            ServiceAccountCredential credential = new ServiceAccountCredential(
               new ServiceAccountCredential.Initializer(cfg.GoogleServiceAccountEmail, GetTokenServerUrl(cfg))
               {
                   Scopes = scopes.ToArray(),
                   User = cfg.DomainAdminEmail
               }.FromCertificate(cert));

            // A null BaseUri keeps the library default endpoint; a custom base gets
            // "admin/directory/v1/" appended, matching the token URL rule above.
            var service = new DirectoryService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "DriveExport_app.example/1.0",
                BaseUri = string.IsNullOrEmpty(cfg.GoogleAPIBaseUrl) ? null : cfg.GoogleAPIBaseUrl + "admin/directory/v1/",
            });

            return service;
        }

        /// <summary>
        /// Creates a client that acts as userEmail with the Drive read-only scope. Every user whose
        /// Drive is read needs its own service, because the impersonated account is fixed inside
        /// the credential.
        /// </summary>
        public static DriveService BuildDriveService(DriveExportConfig cfg, string userEmail, bool useSpecialBackoff)
        {
            X509Certificate2 cert = GetCertificate(cfg);

            var credential = new ServiceAccountCredential(                  new ServiceAccountCredential.Initializer(cfg.GoogleServiceAccountEmail, GetTokenServerUrl(cfg))
                {
                    Scopes = new string[] { DriveService.Scope.DriveReadonly },
                    User = userEmail
                }.FromCertificate(cert));

            BaseClientService.Initializer initializer = new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = "DriveExport_app.example/1.0",
                BaseUri = string.IsNullOrEmpty(cfg.GoogleAPIBaseUrl) ? null : cfg.GoogleAPIBaseUrl + "drive/v3/",
            };
            // Turning off the built-in policy removes the library's own back-off handler, so only
            // the handler added below decides on retries and failures are not retried by two
            // handlers.
            if (useSpecialBackoff)
                initializer.DefaultExponentialBackOffPolicy = ExponentialBackOffPolicy.None; // Needed for using custom backoff

            var service = new DriveService(initializer);

            if (useSpecialBackoff)
            {
                // Retries start at a one-second delay and grow exponentially, with at most 5
                // retries per request.
                var backoffHandler = new BackOffHandler(new BackOffHandler.Initializer(new ExponentialBackOff(TimeSpan.FromMilliseconds(1000), 5))
                {
                    // Returning true makes the handler wait and resend the request; returning
                    // false hands the response back as a failure.
                    HandleUnsuccessfulResponseFunc = (HttpResponseMessage response) =>
                    {
                        // A 307 is left alone before the body is read, so no error deserialization
                        // is attempted on a redirect.
                        if (response.StatusCode == HttpStatusCode.TemporaryRedirect) return false;

                        // The error body is read synchronously here because the handler delegate
                        // returns a plain bool. Only the first error entry's reason decides
                        // whether a 403 or 429 is retried; a body that is not an API error, or
                        // one with no entries, gives no reason.
                        string reason = null;
                        // Any exception while reading the error leaves reason null; such a 403 or
                        // 429 is then not retried, while 500 and 503 below still are.
                        try { reason = service.DeserializeError(response).Result.Errors?.FirstOrDefault()?.Reason; } catch (Exception) { }
                        // See https://developers.google.com/drive/v3/web/handle-errors#error_codes
                        // extending the back-off to HTTP 403 and 429 with the correct error reasons
                        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
                            && (reason == "rateLimitExceeded" || reason == "userRateLimitExceeded")) return true;
                        // A 429 is retried only for rateLimitExceeded, unlike a 403, which also
                        // accepts userRateLimitExceeded; e.g. 403/userRateLimitExceeded gives
                        // true, 429/userRateLimitExceeded gives false.
                        if (response.StatusCode == (System.Net.HttpStatusCode)429 && reason == "rateLimitExceeded") return true;

                        // limit also not-Google API issues found in production
                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable) return true;
                        // 500 and 503 are retried whatever the body says, including when it could
                        // not be parsed.
                        if (response.StatusCode == HttpStatusCode.InternalServerError) return true;

                        // default behavior
                        return false;
                    }
                });
                // Registered on the service's own message handler, so it applies to every request
                // sent through this DriveService instance.
                service.HttpClient.MessageHandler.AddUnsuccessfulResponseHandler(backoffHandler);
            }
            return service;
        }
        // NOTE: List of users is a ToBeProcessed list.
        // If a domain suspended user but with a valid user list example, then this user is included, marked as Suspended and it is processed correctly.
        // If a domain suspended user and without a valid user list example, then this user is included, marked as Supsended and it is processed correct.
        public static List<User> GetUserListFromDomain(string domain, DriveExportConfig _cfg, Counters counters, Log Log)
        {
            // Returns every user Google lists, sorted by email, with Status set to ToBeProcessed,
            // Suspended, NoFilterMatch or Excluded. The filters run in a fixed order and each one
            // only demotes users still ToBeProcessed, so the first filter a user fails decides its
            // status; only the org-unit filters set ErrorDetails.
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "GetUserListFromDomain - START");
            // if there any group filter

            List<string> groupFilterNames = _cfg.GroupFilter.SplitTrimToList(',');
            // Both filter lists are logged before any request, so the configured values appear in
            // the log even if the listing fails.
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Group filter names:");
            groupFilterNames.ForEach(x => { Log?.Invoke(LogLevel.INFOM, NOUSERLOG, " - " + x); });

            List<string> userFilterNames = _cfg.UserFilter.SplitTrimToList(',');
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "User filter names:");
            userFilterNames.ForEach(x => { Log?.Invoke(LogLevel.INFOM, NOUSERLOG, " - " + x); });

            // Holds the raw Directory users from every page before any filtering.
            List<Google.Apis.Admin.Directory.directory_v1.Data.User> googleUserList = new List<Google.Apis.Admin.Directory.directory_v1.Data.User>();

            // It doesnt matter what users we send to BuildDirectoryService, because all requests are served as service account and not user.
            DirectoryService directoryService = BuildDirectoryService(_cfg, groupFilterNames.Count > 0);
            // The group member scope is requested only when group filters exist, since the same
            // directoryService is passed on to group expansion later.
            UsersResource.ListRequest req = directoryService.Users.List();
            // 100 users per page; the loop below keeps requesting until no page token is returned.
            req.MaxResults = 100;

            // "*" lists the whole account via "my_customer"; "UID:abc" lists customer "abc" (every
            // "UID:" occurrence is removed); any other value is used as a domain name.
            if (domain == "*")
                req.Customer = "my_customer";
            else if (domain.StartsWith("UID:"))
                req.Customer = domain.Replace("UID:", "");
            else
                req.Domain = domain;

            // iterate the user list
            String pageToken = null;
            // The first request goes out with a null token; each page costs one counted call, and
            // an exception from Execute leaves the method without a result.
            do
            {
                req.PageToken = pageToken;
                counters.IncrementGAPICalls();
                Google.Apis.Admin.Directory.directory_v1.Data.Users page = req.Execute();
                // A page with no users has a null UsersValue, which is skipped rather than added.
                if (page.UsersValue != null)
                    googleUserList.AddRange(page.UsersValue);

                pageToken = page.NextPageToken;

            } while (pageToken != null);

            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "GetUserListFromDomain - DONE");
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Total number of users from Google: " + googleUserList.Count);


            // Config filters for processable Org Units
            string[] orgUnitProcessPaths = _cfg.IsPaid ? _cfg.OrgUnitsProcessList?.Split('#') : null;
            // Org-unit lists are '#'-separated and only used when IsPaid; a null array disables
            // that filter. Matching is exact, so "/Sales" does not match a user in "/Sales/East".
            string[] orgUnitSkipPaths = _cfg.IsPaid ? _cfg.OrgUnitsSkipList?.Split('#') : null;


            // Every Google user gets an entry here, including ones that later fail a filter.
            List<User> users = new List<User>();
            foreach (var gUser in googleUserList)
            {
                // Suspended is a nullable bool; only an explicit true combined with
                // ProcessSuspendedUsers off marks the user Suspended, and null counts as not
                // suspended.
                User newUser = new User()
                {
                    PrimayEmail = gUser.PrimaryEmail,
                    Status = (gUser.Suspended == true && !_cfg.ProcessSuspendedUsers) ? ProcessItemStatus.Suspended : ProcessItemStatus.ToBeProcessed
                };
                users.Add(newUser);
                // A user whose OrgUnitPath is not in the process list becomes NoFilterMatch with
                // the filter name recorded in ErrorDetails.
                if (orgUnitProcessPaths != null && newUser.Status == ProcessItemStatus.ToBeProcessed)
                    if (!orgUnitProcessPaths.Contains(gUser.OrgUnitPath))
                    { 
                        newUser.Status = ProcessItemStatus.NoFilterMatch;
                        newUser.ErrorDetails = "OrgUnitsProcessList filter";
                    }
                // Checked only if the user survived the process list, so a user failing both keeps
                // the process-list reason.
                if (orgUnitSkipPaths != null && newUser.Status == ProcessItemStatus.ToBeProcessed)
                    if (orgUnitSkipPaths.Contains(gUser.OrgUnitPath))
                    {
                        newUser.Status = ProcessItemStatus.NoFilterMatch;
                        newUser.ErrorDetails = "OrgUnitsSkipList filter";
                    }
            }
            // Sorting happens before the MaxUsers cap below, so that cap keeps the alphabetically
            // first eligible users.
            users = users.OrderBy(x => x.PrimayEmail).ToList();


            // The remaining filters apply only when IsPaid; otherwise only suspension, MaxUsers
            // and nothing else affect Status.
            if (_cfg.IsPaid)
            {
                // Apply UserGroup filter AFTER the rest
                if (groupFilterNames.Count > 0)
                {
                    // Nested groups are expanded and the result is deduplicated and sorted; a
                    // group that returns 404 throws ApplicationException and aborts the whole
                    // listing.
                    var userEmailsFromGroup = GetUserEmailsFromGroups(groupFilterNames, directoryService, counters, Log);
                    Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Users from groups:");
                    userEmailsFromGroup.ForEach(x => { Log?.Invoke(LogLevel.INFOM, NOUSERLOG, " - " + x); });

                    // Discard users that dont belong to the specified groups
                    // This must be the last filter or contains count mismatch.
                    users.ForEach(x =>
                    {
                        // List.Contains compares strings exactly, so the group member email and
                        // PrimayEmail must match in case.
                        if (x.Status == ProcessItemStatus.ToBeProcessed && !userEmailsFromGroup.Contains(x.PrimayEmail))
                            x.Status = ProcessItemStatus.NoFilterMatch;
                    });
                }

                // Apply Regex match
                if (!string.IsNullOrEmpty(_cfg.UserFilterRegEx))
                {
                    // Regex.IsMatch is not anchored; a pattern "sales" matches "presales@x" unless
                    // the pattern uses ^ and $.
                    users.ForEach(x =>
                    {
                        if (x.Status == ProcessItemStatus.ToBeProcessed)
                            if (!Regex.IsMatch(x.PrimayEmail, _cfg.UserFilterRegEx))
                                x.Status = ProcessItemStatus.NoFilterMatch;
                    });
                }

                // Apply User List to consider
                if (!string.IsNullOrEmpty(_cfg.UserListFileName))
                {
                    // Blank lines are dropped and the rest trimmed before the exact,
                    // case-sensitive match; the file is read only when a name is configured, and a
                    // missing file throws.
                    var whiteUserList = System.IO.File.ReadAllLines(_cfg.UserListFileName).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
                    users.ForEach(x =>
                    {
                        if (x.Status == ProcessItemStatus.ToBeProcessed)
                            if (!whiteUserList.Contains(x.PrimayEmail))
                                x.Status = ProcessItemStatus.NoFilterMatch;
                    });
                }

                // Apply User List to filter out
                if (!string.IsNullOrEmpty(_cfg.SkipUserListFileName))
                {
                    // Same parsing as the allow list, but a listed email becomes NoFilterMatch
                    // instead of an unlisted one.
                    var skipUserList = System.IO.File.ReadAllLines(_cfg.SkipUserListFileName).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
                    users.ForEach(x =>
                    {
                        if (x.Status == ProcessItemStatus.ToBeProcessed)
                            if (skipUserList.Contains(x.PrimayEmail))
                                x.Status = ProcessItemStatus.NoFilterMatch;
                    });
                }


                // Apply UserFilter AFTER the rest
                if (userFilterNames.Count > 0)
                {
                    // Discard users that are not in the user filter list
                    users.ForEach(x =>
                    {
                        // UserFilter entries must equal the primary email exactly, the same way as
                        // the list files.
                        if (x.Status == ProcessItemStatus.ToBeProcessed && !userFilterNames.Contains(x.PrimayEmail))
                            x.Status = ProcessItemStatus.NoFilterMatch;
                    });
                }
            }


            // Only positive values cap. E.g. 5 ToBeProcessed users with MaxUsers 2: the first two
            // by email stay, the other three become Excluded; ToList gives a List so ForEach can
            // be used.
            if (_cfg.MaxUsers > 0)
            {
                users.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).Skip(_cfg.MaxUsers).ToList().ForEach(x => x.Status = ProcessItemStatus.Excluded);
            }

            // Callers get every user and must read Status to know which ones to process.
            return users;
        }

        /// <summary>
        /// Expands each group in turn and merges the emails; an empty group list returns an empty
        /// list without any request.
        /// </summary>
        private static List<string> GetUserEmailsFromGroups(List<string> groupsNames, DirectoryService dirService, Counters counters, Log Log)
        {
            List<string> userEmailListTotal = new List<string>();
            foreach (var groupName in groupsNames)
            {
                userEmailListTotal.AddRange(GetUserEmailsFromSingleGroup(groupName, dirService, counters, Log));
            }
            // Distinct is case-sensitive, so the same address in two different cases stays twice.
            return userEmailListTotal.Distinct().OrderBy(x => x).ToList();
        }

        // https://stackoverflow.com/questions/23212252/how-to-get-all-the-users-in-a-google-group-in-a-google-app-for-work-account?answertab=active#tab-top
        private static List<string> GetUserEmailsFromSingleGroup(string groupName, DirectoryService dirService, Counters counters, Log Log)
        {
            // Recursive expansion: direct USER members are collected, GROUP members are expanded
            // through this same method, and the merged list is cached under groupName.
            List<string> userEmailList;
            // The cache is keyed by the exact groupName string and lives outside this call, so a
            // later expansion of the same group makes no requests.
            if (MyCache.GoogleServices_UsersPerGroupsCache.ContainsKey(groupName))
            {
                Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Expanding group (cache hit) - " + groupName);
                userEmailList = MyCache.GoogleServices_UsersPerGroupsCache[groupName];
            }
            else
            {
                userEmailList = new List<string>();

                try
                {
                    Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Expanding group (cache miss) - " + groupName);
                    // groupName is passed as the group key to the members list call; the request
                    // object is reused for every page.
                    MembersResource.ListRequest membersRequest = dirService.Members.List(groupName);
                    List<string> innerGroupList = new List<string>();
                    Members tempMembers;
                    do
                    {
                        // GOOG REQUEST with Retries logic
                        counters.IncrementGAPICalls();
                        // The lambda assigns the captured tempMembers; resetting it to null first
                        // stops the previous page's result from carrying into this iteration.
                        tempMembers = null; Exporter.PL.Execute(() => { tempMembers = membersRequest.Execute(); });

                        if (tempMembers.MembersValue != null)
                        {
                            // Only USER and GROUP members are used; any other member type is
                            // ignored. Nested groups are expanded after all pages of this group
                            // are read.
                            userEmailList.AddRange(tempMembers.MembersValue.Where(x => x.Type == "USER").Select(x => x.Email));
                            innerGroupList.AddRange(tempMembers.MembersValue.Where(x => x.Type == "GROUP").Select(x => x.Email));
                        }
                        // The next page token is copied from the response; the loop ends when the
                        // response has none.
                        membersRequest.PageToken = tempMembers.NextPageToken;
                    } while (tempMembers.NextPageToken != null);

                    // Each nested group goes through the cache check as well, so a group nested
                    // under several parents is fetched once.
                    if (innerGroupList.Count > 0)
                    {
                        foreach (var innerGroupName in innerGroupList)
                        {
                            userEmailList.AddRange(GetUserEmailsFromSingleGroup(innerGroupName, dirService, counters, Log));
                        }
                    }
                }
                catch (Google.GoogleApiException gaex)
                {
                    // A 404 is rethrown as ApplicationException naming the group so the log shows
                    // which name failed; other API errors propagate unchanged. No cache entry is
                    // written when an exception leaves this block.
                    if (gaex.Error.Code == 404)
                    {
                        throw new ApplicationException("Group not found [" + groupName + "]", gaex);
                    }
                    else
                        throw;
                }

                // The list stored in the cache is the same object returned to the caller.
                userEmailList = userEmailList.Distinct().OrderBy(x => x).ToList();
                MyCache.GoogleServices_UsersPerGroupsCache.Add(groupName, userEmailList);

            }
            return userEmailList;
        }

        /// <summary>
        /// Discovers shared drives by acting as each user in turn and listing the drives that user
        /// can see, recording which users see which drive; each drive then gets one of those users,
        /// picked at random, as FirstUserEmail. Users are processed one after another.
        /// </summary>
        public static List<MyTeamDrive> GetAllTeamDriveAndUser(List<string> userEmailList, DriveExportConfig cfg, Counters counters, Log Log, out string feedbackInfos)
        {
            DateTime start = DateTime.Now;
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Get Team Drives list from Google - start");
            Dictionary<string, List<string>> dictUsersPerTeamDrive = new Dictionary<string, List<string>>();
            Dictionary<string, MyTeamDrive> dictTeamDrives = new Dictionary<string, MyTeamDrive>();

            int requestCounter = 0;

            foreach (var userEmail in userEmailList)
            {
                // A new service per user, because the impersonated account is fixed inside the
                // credential; each build also reloads the certificate.
                DriveService driveService = GoogleServices.BuildDriveService(cfg, userEmail, true);

                // Create Drive API service.
                TeamdrivesResource.ListRequest teamdrivesListRequest = driveService.Teamdrives.List();

                // Restricting Fields keeps each page limited to the drive id, name and kind.
                teamdrivesListRequest.Fields = "nextPageToken, teamDrives(id,name,kind)";
                teamdrivesListRequest.PageSize = 100;

                List<TeamDrive> teamDrives = new List<TeamDrive>();
                string pageToken = null;
                do
                {
                    // count
                    requestCounter++;
                    teamdrivesListRequest.PageToken = pageToken;

                    // REAL REQUEST
                    counters.IncrementGAPICalls();
                    // This call has no local retry loop; beyond the service's back-off handler, an
                    // exception ends the whole method.
                    TeamDriveList teamdrivesList = teamdrivesListRequest.Execute();

                    teamDrives.AddRange(teamdrivesList.TeamDrives);
                    pageToken = teamdrivesList.NextPageToken;
                } while (pageToken != null);


                // The first user to see a drive creates its entry; every user who sees it is
                // appended, e.g. drive D seen by a and b gives [a, b].
                teamDrives.ForEach(x =>
                {
                    if (!dictTeamDrives.ContainsKey(x.Id))
                        dictTeamDrives.Add(x.Id, new MyTeamDrive()
                        {
                            TeamDriveID = x.Id,
                            TeamDriveName = x.Name,
                            FirstUserEmail = null
                        });
                    if (!dictUsersPerTeamDrive.ContainsKey(x.Id))
                        dictUsersPerTeamDrive.Add(x.Id, new List<string>());
                    dictUsersPerTeamDrive[x.Id].Add(userEmail);
                });
            }

            // Both dictionaries are filled together, so every drive has at least one user and
            // rnd.Next(Count) gets a positive bound; with [a, b] it returns 0 or 1.
            Random rnd = new Random();
            foreach (var item in dictTeamDrives)
            {
                var listUsersPerTeamDrive = dictUsersPerTeamDrive[item.Key];
                item.Value.FirstUserEmail = listUsersPerTeamDrive[rnd.Next(listUsersPerTeamDrive.Count)];
            }

            // Requests counts pages fetched across all users; the same text is logged and handed
            // back to the caller.
            feedbackInfos = "Get Team Drives list from Google - END. " + "Requests=" + requestCounter + " ElapsedTime=" + DateTime.Now.Subtract(start).ToString();
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, feedbackInfos);
            return dictTeamDrives.Values.ToList();
        }

        /// <summary>
        /// Lists every shared drive in the domain as the domain admin, applies the skip and allow
        /// name lists, then reads each remaining drive's permissions to choose a user from
        /// userEmailList who can read it. All permissions are also written to a tab-separated file
        /// in LogFolder.
        /// </summary>
        public static List<MyTeamDrive> GetAllTeamDrives_AdminMode(List<string> userEmailList, DriveExportConfig cfg, Counters counters, Log Log, out string feedbackInfos)
        {
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "GetAllTeamDrives list (admin mode) - START");
            DateTime start = DateTime.Now;
            // Lowercasing here and in GetRandomUserFromPermissions makes the user match
            // case-insensitive.
            userEmailList = userEmailList.Select(x => x.ToLower()).ToList();

            List<string> outputLogPermissions = new List<string>();


            // The group scope is needed because drives shared only through groups are resolved by
            // expanding those groups.
            DirectoryService dirService = BuildDirectoryService(cfg, true);
            DriveService driveService = GoogleServices.BuildDriveService(cfg, cfg.DomainAdminEmail, true);
            TeamdrivesResource.ListRequest teamdrivesListRequest = driveService.Teamdrives.List();

            teamdrivesListRequest.Fields = "nextPageToken, teamDrives(id,name,kind)";
            teamdrivesListRequest.PageSize = 100;
            // With domain admin access the listing covers every shared drive in the domain, not
            // only drives the admin is a member of.
            teamdrivesListRequest.UseDomainAdminAccess = true;

            List<TeamDrive> teamDrives = new List<TeamDrive>();
            string pageToken = null;
            do
            {
                teamdrivesListRequest.PageToken = pageToken;
                counters.IncrementGAPICalls();
                TeamDriveList teamdrivesList = teamdrivesListRequest.Execute();

                teamDrives.AddRange(teamdrivesList.TeamDrives);
                pageToken = teamdrivesList.NextPageToken;
            } while (pageToken != null);


            // Every drive starts as ToBeProcessed so the name filters below can demote it.
            var teamDrivesOutput = teamDrives.Select(teamDrive => new MyTeamDrive
            {
                TeamDriveID = teamDrive.Id,
                TeamDriveName = teamDrive.Name,
                Status = ProcessItemStatus.ToBeProcessed,
                FirstUserEmail = null
            }).ToList();

            // Both filters only demote ToBeProcessed drives, so a drive ends NoFilterMatch if it
            // is named in the skip list or missing from the allow list, whichever runs first.
            ApplySkipTeamDriveListFileName(teamDrivesOutput, cfg);
            ApplyTeamDriveListFileName(teamDrivesOutput, cfg);

            // Only drives that survived the name filters cost permission requests.
            foreach (var myTeamDrive in teamDrivesOutput.Where(x => x.Status == ProcessItemStatus.ToBeProcessed))
            {
                Log?.Invoke(LogLevel.INFOM, NOUSERLOG, myTeamDrive.TeamDriveName + " : " + myTeamDrive.TeamDriveID);

                var permissions = GetTeamDrivePermissions(myTeamDrive.TeamDriveID, driveService, counters);
                // One line per permission: drive id, drive name, display name, email, type, role
                // and deleted flag; a null deleted flag becomes an empty field because string.Join
                // writes null as empty.
                outputLogPermissions.AddRange(permissions.Select(x => new string[] { myTeamDrive.TeamDriveID, myTeamDrive.TeamDriveName, x.DisplayName, x.EmailAddress, x.Type, x.Role, x.Deleted?.ToString() }).Select(x => string.Join("\t", x)));

                // Select a FirstUserEmail
                myTeamDrive.FirstUserEmail = GetRandomUserFromPermissions(permissions, userEmailList, dirService, counters, Log);
                // A drive with no eligible user is kept in the output but marked NoFilterMatch
                // with the reason logged.
                if (myTeamDrive.FirstUserEmail == null)
                {
                    myTeamDrive.Status = ProcessItemStatus.NoFilterMatch;
                    myTeamDrive.ErrorDetails = "TeamDrive cannot be processed. Cannot find a valid user associated to it.";
                    Log?.Invoke(LogLevel.INFOM, NOUSERLOG, myTeamDrive.TeamDriveName + " : " + myTeamDrive.TeamDriveID + " : " + myTeamDrive.ErrorDetails);
                }
            }

            // The file is overwritten on each call and is empty when no drive reached the
            // permission step.
            System.IO.File.WriteAllLines(Path.Combine(cfg.LogFolder, "DriveExport_TD_perms.txt"), outputLogPermissions);

            feedbackInfos = "GetAllTeamDrives list (admin mode) - END" + " - ElapsedTime=" + DateTime.Now.Subtract(start).ToString();
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, feedbackInfos);
            return teamDrivesOutput;
        }
        /// <summary>
        /// Direct user permissions win: a random non-deleted user permission whose email is in
        /// allowedUserList is returned. Only when none exists are group permissions expanded, and a
        /// random allowed member is returned; null means nobody qualifies.
        /// </summary>
        private static string GetRandomUserFromPermissions(List<Permission> permissionsList, List<string> allowedUserList, DirectoryService dirService, Counters counters, Log Log)
        {
            // The list is lowercased again here, so the comparison is case-insensitive regardless
            // of the caller.
            allowedUserList = allowedUserList.Select(x => x.ToLower()).ToList();
            // Deleted is a nullable bool; a permission whose deleted field is absent does not
            // satisfy == false and is not chosen.
            var usersFound = permissionsList.Where(x =>
                x.Type == "user"
                && x.Deleted == false
                && allowedUserList.Contains(x.EmailAddress?.ToLower())).ToList();
            if (usersFound.Count > 0)
                return usersFound[new Random().Next(usersFound.Count)].EmailAddress;

            // Group expansion goes through the shared cache and can throw ApplicationException
            // when a group is not found.
            var userEmailsFromGroups = GetUserEmailsFromGroups(permissionsList.Where(x => x.Type == "group" && x.Deleted == false).Select(x => x.EmailAddress).ToList(), dirService, counters, Log);
            // Matching is done on the lowercase form, but the email returned keeps its original
            // case.
            userEmailsFromGroups = userEmailsFromGroups.Where(x => allowedUserList.Contains(x.ToLower())).ToList();
            if (userEmailsFromGroups.Count > 0)
                return userEmailsFromGroups[new Random().Next(userEmailsFromGroups.Count)];

            // Not found anyone
            return null;
        }


        // https://stackoverflow.com/questions/61409310/how-to-use-teamdrives-list-with-google-admin-service-user-impersonation
        public static List<MyTeamDrive> GetAllTeamDriveAndUser_PARALLEL_VERSION(List<string> userEmailList, DriveExportConfig cfg, Counters counters, Log Log, out string feedbackInfos)
        {
            // Does the same per-user discovery as GetAllTeamDriveAndUser with ten workers sharing
            // a queue, then marks drives ToBeProcessed and applies only the skip name list.
            DateTime start = DateTime.Now;
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Get Team Drives list from Google (parallel) - start");

            // For locking
            object lockObj = new object();

            // Both dictionaries are shared by all workers and are only touched inside the lock
            // below.
            Dictionary<string, List<string>> dictUsersPerTeamDrive = new Dictionary<string, List<string>>();
            Dictionary<string, MyTeamDrive> dictTeamDrives = new Dictionary<string, MyTeamDrive>();
            int requestCounter = 0;
            // The queue is filled before any worker starts; TryDequeue hands each user to exactly
            // one worker.
            ConcurrentQueue<string> userListQueue = new ConcurrentQueue<string>();
            userEmailList.ForEach(userListQueue.Enqueue);

            // Each worker keeps taking users until the queue is empty, so work is balanced without
            // assigning users to threads.
            Action workerAction = () =>
            {
                string userEmail;
                while (userListQueue.TryDequeue(out userEmail))
                {
                    try
                    {
                        Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "  - " + userEmail);

                        // Each user gets a separate service, so workers share no HTTP client or
                        // credential.
                        DriveService driveService = GoogleServices.BuildDriveService(cfg, userEmail, true);

                        // Create Drive API service.
                        TeamdrivesResource.ListRequest teamdrivesListRequest = driveService.Teamdrives.List();

                        teamdrivesListRequest.Fields = "nextPageToken, teamDrives(id,name,kind)";
                        teamdrivesListRequest.PageSize = 100;

                        List<TeamDrive> teamDrives = new List<TeamDrive>();
                        string pageToken = null;
                        do
                        {
                            // count
                            Interlocked.Increment(ref requestCounter);
                            teamdrivesListRequest.PageToken = pageToken;

                            // REAL REQUEST
                            counters.IncrementGAPICalls();
                            TeamDriveList teamdrivesList = teamdrivesListRequest.Execute();

                            teamDrives.AddRange(teamdrivesList.TeamDrives);
                            pageToken = teamdrivesList.NextPageToken;
                        } while (pageToken != null);


                        // Add to global list, locked
                        lock (lockObj)
                        {
                            teamDrives.ForEach(x =>
                            {
                                if (!dictTeamDrives.ContainsKey(x.Id))
                                    dictTeamDrives.Add(x.Id, new MyTeamDrive()
                                    {
                                        TeamDriveID = x.Id,
                                        TeamDriveName = x.Name,
                                        FirstUserEmail = null,
                                        Status = ProcessItemStatus.ToBeProcessed
                                    });
                                if (!dictUsersPerTeamDrive.ContainsKey(x.Id))
                                    dictUsersPerTeamDrive.Add(x.Id, new List<string>());
                                dictUsersPerTeamDrive[x.Id].Add(userEmail);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with the user and rethrown: that worker stops,
                        // the others keep draining the queue, and Parallel.Invoke then throws an
                        // AggregateException so the random user selection below never runs.
                        Log?.Invoke(LogLevel.ERROR, NOUSERLOG, "  >>> Exception processing user " + userEmail + " : " + ex.Message);
                        throw;
                    }
                }
            };

            // Ten copies of the same delegate; with fewer users than workers the extra ones find
            // the queue empty and return at once.
            int threads = 10;

            // With CancellationToken.None the parallel run cannot be cancelled from outside.
            ParallelOptions po = new ParallelOptions()
            {
                CancellationToken = CancellationToken.None
            };

            Parallel.Invoke(po, Enumerable.Repeat(workerAction, threads).ToArray());

            // Runs after Parallel.Invoke has returned, so the single Random instance is used by
            // one thread only.
            Random rnd = new Random();
            foreach (var item in dictTeamDrives)
            {
                var listUsersPerTeamDrive = dictUsersPerTeamDrive[item.Key];
                item.Value.FirstUserEmail = listUsersPerTeamDrive[rnd.Next(listUsersPerTeamDrive.Count)];
            }

            feedbackInfos = "Get Team Drives list from Google - END. " + "Requests=" + requestCounter + " ElapsedTime=" + DateTime.Now.Subtract(start).ToString();
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, feedbackInfos);

            var teamDrivesOutput = dictTeamDrives.Values.ToList();
            // Unlike admin mode, the allow list (TeamDriveListFileName) is not applied here.
            ApplySkipTeamDriveListFileName(teamDrivesOutput, cfg);
            return teamDrivesOutput;
        }

        /// <summary>
        /// Matches on drive name, trimmed and case-sensitive; every drive sharing a listed name
        /// becomes NoFilterMatch, and only ToBeProcessed drives are touched.
        /// </summary>
        private static void ApplySkipTeamDriveListFileName(List<MyTeamDrive> teamDrivesList, DriveExportConfig cfg)
        {
            if (!string.IsNullOrEmpty(cfg.SkipTeamDriveListFileName))
            {
                var skipTeamDrivesList = System.IO.File.ReadAllLines(cfg.SkipTeamDriveListFileName).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
                teamDrivesList.ForEach(x =>
                {
                    if (x.Status == ProcessItemStatus.ToBeProcessed)
                        if (skipTeamDrivesList.Contains(x.TeamDriveName))
                            x.Status = ProcessItemStatus.NoFilterMatch;
                });
            }
        }

        /// <summary>
        /// The inverse of the skip list: a ToBeProcessed drive whose name is not in the file
        /// becomes NoFilterMatch; with no file configured nothing changes.
        /// </summary>
        private static void ApplyTeamDriveListFileName(List<MyTeamDrive> teamDrivesList, DriveExportConfig cfg)
        {
            if (!string.IsNullOrEmpty(cfg.TeamDriveListFileName))
            {
                var allowedTeamDrivesList = System.IO.File.ReadAllLines(cfg.TeamDriveListFileName).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
                teamDrivesList.ForEach(x =>
                {
                    if (x.Status == ProcessItemStatus.ToBeProcessed)
                        if (!allowedTeamDrivesList.Contains(x.TeamDriveName))
                            x.Status = ProcessItemStatus.NoFilterMatch;
                });
            }
        }

        /// <summary>
        /// Lists every shared drive with admin access and returns only drives for which a user
        /// could be chosen from the permissions; drives without one are left out rather than
        /// marked.
        /// </summary>
        public static List<MyTeamDrive> GetAllTeamDriveAndUser_NOTUSED(string adminUser, List<User> userList, DriveExportConfig cfg, Counters counters, Log Log, out string feedbackInfos)
        {
            adminUser = "user@domain";

            // Emails are lowercased for a case-insensitive match; a null PrimayEmail stays null in
            // the list.
            List<string> domainUserEmails = userList.Select(x => x.PrimayEmail?.ToLower()).ToList();

            DateTime start = DateTime.Now;
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, "Get Team Drives list from Google - start");
            List<MyTeamDrive> resultTeamDriveList = new List<MyTeamDrive>();
            int requestCounter = 0;

            DriveService driveService = GoogleServices.BuildDriveService(cfg, adminUser, true);
            DirectoryService dirService = GoogleServices.BuildDirectoryService(cfg, true);

            TeamdrivesResource.ListRequest teamdrivesListRequest = driveService.Teamdrives.List();

            teamdrivesListRequest.Fields = "nextPageToken, teamDrives(id,name,kind)";
            teamdrivesListRequest.UseDomainAdminAccess = true;
            teamdrivesListRequest.PageSize = 100;

            List<TeamDrive> teamDrives = new List<TeamDrive>();
            string pageToken = null;
            do
            {
                requestCounter++;
                teamdrivesListRequest.PageToken = pageToken;

                counters.IncrementGAPICalls();
                TeamDriveList teamdrivesList = teamdrivesListRequest.Execute();

                teamDrives.AddRange(teamdrivesList.TeamDrives);
                pageToken = teamdrivesList.NextPageToken;
            } while (pageToken != null);

            foreach (var teamDrive in teamDrives)
            {
                MyTeamDrive mtd = new MyTeamDrive()
                {
                    TeamDriveID = teamDrive.Id,
                    TeamDriveName = teamDrive.Name,
                    FirstUserEmail = null
                };

                // Each drive's permissions are read through the admin-enabled permission listing.
                var permissions = GetTeamDrivePermissions(teamDrive.Id, driveService, counters);

                // Users in the permissions list have priority over groups
                var users = permissions.Where(x => x.Type == "user" && x.Deleted == false && domainUserEmails.Contains(x.EmailAddress?.ToLower())).ToList();

                if (users.Count > 0)
                {
                    mtd.FirstUserEmail = users[new Random().Next(users.Count)].EmailAddress;
                }
                else
                {
                    // Here group members are taken as they are and are not checked against the
                    // domain user list, unlike GetRandomUserFromPermissions.
                    List<string> userEmailsFromGroups = GetUserEmailsFromGroups(permissions.Where(x => x.Type == "group" && x.Deleted == false).Select(x => x.EmailAddress).ToList(), dirService, counters, Log);

                    if (userEmailsFromGroups.Count > 0)
                    {
                        mtd.FirstUserEmail = userEmailsFromGroups[new Random().Next(userEmailsFromGroups.Count)];
                    }
                }

                // Only drives with a chosen user are added, so the returned list can be shorter
                // than the drive list.
                if (mtd.FirstUserEmail != null)
                    resultTeamDriveList.Add(mtd);
            }

            feedbackInfos = "Get Team Drives list from Google - END. " + "Requests=" + requestCounter + " ElapsedTime=" + DateTime.Now.Subtract(start).ToString();
            Log?.Invoke(LogLevel.INFOM, NOUSERLOG, feedbackInfos);
            return resultTeamDriveList;
        }

        /// <summary>
        /// Reads every page of a shared drive's permissions, 100 per page, with domain admin access
        /// so the caller does not need to be a member.
        /// </summary>
        private static List<Permission> GetTeamDrivePermissions(string teamDriveID, DriveService driveService, Counters counters)
        {
            // https://developers.google.com/drive/api/v3/reference/permissions/list
            PermissionsResource.ListRequest listReq = driveService.Permissions.List(teamDriveID);
            listReq.Fields = "nextPageToken, permissions(displayName,emailAddress,type,role,type,deleted)";
            listReq.PageSize = 100;
            listReq.UseDomainAdminAccess = true;
            listReq.SupportsTeamDrives = true;

            List<Permission> permissions = new List<Permission>();
            string pageToken = null;
            do
            {
                listReq.PageToken = pageToken;
                counters.IncrementGAPICalls();
                PermissionList permissionList = listReq.Execute();
                // Each page is appended as it arrives; an exception from Execute propagates with
                // nothing returned.
                permissions.AddRange(permissionList.Permissions);
                pageToken = permissionList.NextPageToken;
            } while (pageToken != null);

            return permissions;
        }

        /// <summary>
        /// Builds one or more search queries and concatenates their results in query order. For the
        /// user's own Drive (teamDriveID null) folders are listed first and other items second; for
        /// a shared drive one query returns all non-trashed items. The two counters in cfg decide
        /// whether only items owned by the user are kept.
        /// </summary>
        public static List<Google.Apis.Drive.v3.Data.File> GetAllItemsFromGoogleDrive(DriveService driveService, string teamDriveID, CancellationToken ct, Counters counters, Log Log, string logUsername, DriveExportConfig cfg, out List<string> feedbackInfos)
        {
            feedbackInfos = new List<string>();
            List<Google.Apis.Drive.v3.Data.File> outputList = new List<Google.Apis.Drive.v3.Data.File>();
            List<string> queryStrings = new List<string>();

            // Main drive
            if (teamDriveID == null)
            {
                // Part 1/2 - get folders , ignore case of External users (Folders can be shared and you dont want Superadmin to see that all the time)
                // https://developers.google.com/drive/api/guides/ref-search-terms
                if (cfg.ManageExternalItems == false && cfg.ProcessMyFoldersOnly)
                    queryStrings.Add($"mimeType='{MimeType.DriveFolder}' and trashed=false and 'me' in owners");
                else
                    queryStrings.Add($"mimeType='{MimeType.DriveFolder}' and trashed=false");

                // Part 2/2 - add the rest, ignore case of External users (Files can be shared and you dont want Superadmin to see that all the time)
                queryStrings.Add($"mimeType!='{MimeType.DriveFolder}' and trashed=false" + (cfg.ManageExternalItems == false ? " and 'me' in owners" : ""));
            }
            else // Team drive
                queryStrings.Add($"trashed=false");


            // Each query runs as its own paged listing and adds one feedback string, so a My Drive
            // listing gives two entries and a shared drive gives one.
            foreach (var queryString in queryStrings)
            {
                List<Google.Apis.Drive.v3.Data.File> partialOutputList = GetAllItemsFromGoogleDriveGENERIC(queryString, driveService, teamDriveID, ct, counters, Log, logUsername, cfg, out string feedbackInfo);
                feedbackInfos.Add(feedbackInfo);
                outputList.AddRange(partialOutputList);
            }

            return outputList;
        }

        /// <summary>
        /// Runs one query to completion, page by page, retrying each page on timeouts and API
        /// errors, and returns all matched files with only the listed fields filled.
        /// </summary>
        private static List<Google.Apis.Drive.v3.Data.File> GetAllItemsFromGoogleDriveGENERIC(string Qstring, DriveService driveService, string teamDriveID, CancellationToken ct, Counters counters, Log Log, string logUsername, DriveExportConfig cfg, out string feedbackInfos)
        {
            DateTime start = DateTime.Now;
            Log?.Invoke(LogLevel.INFOM, logUsername, "Get items list from Google - start");
            int requestCounter = 0;

            int timeoutCounter = 0;

            int exceptionCounter = 0;
            FilesResource.ListRequest listRequest = driveService.Files.List();
            // 1000 items per page; Fields limits each file to the properties listed here.
            listRequest.PageSize = 1000;
            listRequest.Fields = "nextPageToken, files(id, name, ownedByMe, parents, mimeType, modifiedTime, size, md5Checksum)";

            listRequest.Q = Qstring;

            // A shared drive is listed either with the older teamDrive parameters or the newer
            // drive parameters, depending on RevertToOldAPI; for My Drive neither set is sent.
            if (teamDriveID != null)
            {
                if (cfg.RevertToOldAPI)
                {
                    listRequest.Corpora = "teamDrive";
                    listRequest.IncludeTeamDriveItems = true;
                    listRequest.TeamDriveId = teamDriveID;
                    listRequest.SupportsTeamDrives = true; // https://developers.google.com/workspace/drive/api/reference/rest/v3/files/list#body.QUERY_PARAMETERS.supportsTeamDrives
                }
                else
                {
                    // NEW API - v3
                    //https://developers.google.com/workspace/drive/api/guides/enable-shareddrives#files
                    listRequest.Corpora = "drive";
                    listRequest.IncludeItemsFromAllDrives = true;
                    listRequest.DriveId = teamDriveID;
                    listRequest.SupportsAllDrives = true;
                }
            }

            // get all files from Google
            List<Google.Apis.Drive.v3.Data.File> fileResult = new List<Google.Apis.Drive.v3.Data.File>();

            string pageToken = null;
            do
            {
                listRequest.PageToken = pageToken;

                // REAL REQUEST, AVOIDING SOME ERRORS! WITH RETRY
                Google.Apis.Drive.v3.Data.FileList result = null;
                // retryCounter counts attempts for the current page only and restarts at 0 for
                // each page; timeouts and API errors share it.
                int retryCounter = 0;
                while (true)
                {
                    retryCounter++;

                    try
                    {
                        // The OperationCanceledException thrown here is not a
                        // TaskCanceledException, so neither handler below catches it and it
                        // propagates at once.
                        ct.ThrowIfCancellationRequested(); // Gives cancellation the opportunity to stop this loop
                        requestCounter++;
                        counters.IncrementGAPICalls();
                        Exporter.PL.Execute(() => { result = listRequest.Execute(); });
                        // pageToken is only updated after a successful call, so a retry resends
                        // the same page.
                        pageToken = result.NextPageToken;
                    }
                    catch (TaskCanceledException tce)
                    {
                        // A timeout is retried only while the token is not cancelled and fewer
                        // than 3 attempts were made, e.g. attempts 1 and 2 time out and wait 1–2 s
                        // each, a third timeout throws.
                        if (tce.CancellationToken.IsCancellationRequested || retryCounter >= 3)
                            throw; // Treat cancellation has always fatal - Only retry when this is not a user request.

                        timeoutCounter++;
                        Log?.Invoke(LogLevel.ERROR, logUsername, "TaskCanceledException - A probable timeout raised. Try again. (not blocking)");
                        Thread.Sleep(1000 + new Random().Next(0, 1000));
                        continue;
                    }
                    catch (Google.GoogleApiException gex)
                    {
                        // Attempts 1 to 5 are retried; the sixth failing attempt throws.
                        if (retryCounter > 5) // Google is already retrying 3 times. We need to retry more.
                            throw;
                        exceptionCounter++;
                        Log?.Invoke(LogLevel.ERROR, logUsername, "GoogleApiException (not blocking) : " + gex.Message);
                        // https://developers.google.com/drive/api/v3/handle-errors
                        Thread.Sleep((int)(Math.Pow(2, retryCounter) * 1000) + new Random().Next(0, 1000));
                        continue;
                    }
                    // Reached only after a successful call, ending the retry loop for this page.
                    break;
                }

                // The page's files are appended before checking whether another page follows.
                fileResult.AddRange(result.Files);

            } while (pageToken != null);

            // Exceptions and Timeouts count retried failures only; a failure that ends the listing
            // throws before this summary is built.
            feedbackInfos = "Get items list from Google - end " +
                " ElapsedTime=" + DateTime.Now.Subtract(start).ToString() +
                " TotalItems=" + fileResult.Count() +
                " Folders=" + fileResult.Count(x => x.MimeType == MimeType.DriveFolder) +
                " Requests=" + requestCounter +
                " Exceptions=" + exceptionCounter +
                " Timeouts=" + timeoutCounter;
            Log?.Invoke(LogLevel.INFOM, logUsername, feedbackInfos);

            return fileResult;
        }
    }
}
