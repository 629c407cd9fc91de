/*
 * Builds an HTML run report by filling placeholder tokens in an embedded template resource. The
 * constructor does all the work through CreateHtml; Html exposes the result and SaveToFile writes
 * it to disk. Scalar tokens are filled first with HTML-encoded values. Next, each status section
 * gets one row per distinct Status, and then a row template between marker comments is repeated
 * once for every processed item. Every step rewrites the shared _html string, so later searches
 * run on the text produced by earlier steps.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using DriveExportLIB.Properties;

namespace DriveExportLIB {
    public class ReportBuilder {
        private string _html;
        public string Html { get { return _html; } }

        public ReportBuilder( DriveExportConfig cfg, string appVersion, DateTime startDT, DateTime endDT, Counters counters, List<ProcessItem> userList, ExitCode exitCode ) {
            CreateHtml( cfg, appVersion, startDT, endDT, counters, userList, exitCode );
        }

        public void SaveToFile( string fileName ) {
            // Writes the string produced in the constructor; calling it again overwrites the file
            // with the same content.
            File.WriteAllText( fileName, _html );
        }

        private void CreateHtml( DriveExportConfig cfg, string appVersion, DateTime startDT, DateTime endDT, Counters counters, List<ProcessItem> processedItemList, ExitCode exitCode ) {

            _html = Properties.Resources.Report_Template;
            Replace( "###DOMAIN###", cfg.DomainName );
            Replace( "###VERSION###", appVersion );
            Replace( "###STARTDT###", startDT.ToString() );
            Replace( "###ENDDT###", endDT.ToString() );
            Replace( "###RESULT###", ((int)exitCode) + " - " + ExitCodeDescription.Get( exitCode ) );
            Replace( "###TOTALITEMS###", processedItemList.Count.ToString() );
            // Items are counted by runtime type, so TOTALUSERS plus TOTALTEAMDRIVES equals
            // TOTALITEMS only when every item is one of the two types.
            Replace( "###TOTALUSERS###", processedItemList.Count( x => x is User ).ToString() );
            Replace( "###TOTALTEAMDRIVES###", processedItemList.Count( x => x is MyTeamDrive ).ToString() );
            Replace( "###USERPROCESSED###", counters.UserProcessed.ToString() );
            Replace( "###USERFATALERRORS###", counters.UserFatalError.ToString() );
            Replace( "###DOCUMENTPROCESSED###", counters.DocProcessed.ToString() );
            Replace( "###MEDIADOWNLOADBYTES###", counters.MediaDownloadByte.ToString() );
            Replace( "###DELETEEXTRAFILE###", counters.DeletedExtraFiles.ToString() );

            // insert status rows in user table
            // ---------------------------------------------------------------------------------------------------------------
            Action<string, string, IEnumerable<ProcessItem>> replaceStatusRows = ( startTag, endTag, subList ) => {
                string rowTemplateUserDetails = this.GetFragment( startTag, endTag );
              // Groups items by Status. For example, three items with one status and one with
              // another give two rows with counts 3 and 1, ordered by status name as text.
              var groupedList = from u in subList group u by u.Status into g select new { Status = g.Key.ToString(), Cnt = g.Count() };
              string htmlRowUserStatus = String.Join( Environment.NewLine, groupedList.OrderBy( x => x.Status ).ToList().Select( x => rowTemplateUserDetails.Replace( "###STATUSKEY###", x.Status + ": " ).Replace( "###STATUSVALUE###", x.Cnt.ToString() ) ) );
              // An empty sub-list joins to an empty string, so the template row is removed and the
              // section shows no rows.
              _html = _html.Replace( rowTemplateUserDetails, htmlRowUserStatus );
            };

            replaceStatusRows( "<!--###STATUSROWUSERS_START###-->", "<!--###STATUSROWUSERS_END###-->", processedItemList.Where( x => x is User ) );
            replaceStatusRows( "<!--###STATUSROWTEAMDRIVES_START###-->", "<!--###STATUSROWTEAMDRIVES_END###-->", processedItemList.Where( x => x is MyTeamDrive ) );
            // ---------------------------------------------------------------------------------------------------------------

            // insert user rows
            int startSection = _html.IndexOf( "<!--###USERTABLEROW_START###-->" );
            int endSection = _html.IndexOf( "<!--###USERTABLEROW_END###-->" );
            // The fragment starts one character before the start marker and stops short of the end
            // marker, so the replacement removes the start marker while the end marker remains. If
            // either marker is missing, IndexOf returns -1 and Substring throws.
            string templateRowUser = _html.Substring( startSection - 1, endSection - startSection );
            StringBuilder sb = new StringBuilder();

            foreach( ProcessItem pi in processedItemList ) {
                string ln = templateRowUser;
                string userName, itemType;
                // Any ProcessItem that is not a User falls into the else branch, and the cast
                // throws if it is not a MyTeamDrive either.
                if( pi is User ) {
                    userName = ((User)pi).PrimayEmail;
                    itemType = "User";
                } else {
                    userName = ((MyTeamDrive)pi).TeamDriveName;
                    itemType = "TeamDrive";
                }

                Replace( ref ln, "###USERNAME###", userName );
                Replace( ref ln, "###USERTYPE###", itemType );
                // Items that never started or finished get empty date cells.
                Replace( ref ln, "###USERSTARTDT###", pi.StartDT != null ? pi.StartDT.ToString() : "" );
                Replace( ref ln, "###USERENDDT###", pi.EndDT != null ? pi.EndDT.ToString() : "" );
                Replace( ref ln, "###USERENDSTATUS###", pi.Status.ToString() );
                Replace( ref ln, "###USERPROCESSEDDOCS###", pi.Statistics_DocCountFiltered.ToString() );
                Replace( ref ln, "###USERPROCESSEDFOLDERS###", pi.Statistics_FolderCountFiltered.ToString() );
                Replace( ref ln, "###USERDOWNLOADOK###", pi.Statistics_DownloadOK.ToString() );
                Replace( ref ln, "###USERDOWNLOADNOTMANAGED###", pi.Statistics_DownloadNOTMANAGED.ToString() );
                Replace( ref ln, "###USERDOWNLOADSKIP###", pi.Statistics_DownloadSKIP.ToString() );
                Replace( ref ln, "###USERDOWNLOADERROR###", pi.Statistics_DownloadERROR.ToString() );
                // A null ErrorDetails encodes to null, which simply removes the placeholder.
                Replace( ref ln, "###USERERRORDETAILS###", pi.ErrorDetails );

                sb.AppendLine( ln );
            }
            // Swaps the single template row for all generated rows; with an empty list, the row is
            // removed.
            _html = _html.Replace( templateRowUser, sb.ToString() );
        }

        private string GetFragment( string startMarker, string endMarker ) {
            int startPos = _html.IndexOf( startMarker );
            int endPos = _html.IndexOf( endMarker );

            // GetFragment uses the same offsets as the user-row extraction above, so the status
            // templates behave the same way and throw when a marker is missing.
            string fragment = _html.Substring( startPos - 1, endPos - startPos );
            return fragment;
        }

        private void Replace( string placeHolder, string value ) {
            // Values are HTML-encoded so characters such as < or & in names cannot break the
            // markup.
            _html = _html.Replace( placeHolder, WebUtility.HtmlEncode( value ) );
        }

        private void Replace( ref string pieceOfHtml, string placeHolder, string value ) {
            pieceOfHtml = pieceOfHtml.Replace( placeHolder, WebUtility.HtmlEncode( value ) );
        }
    }
}
