/*
 * A static logger shared by the whole process. Init stores the configuration and output modes.
 * SetupLogFiles creates the log folder, deletes matching rolling logs, and opens the error log and
 * the TSV report. CloseAllFiles closes whatever is open. WriteLog appends each line to a rolling
 * main log, copies ERROR and higher levels to the error log, and echoes lines to the console or to
 * a silent-mode file. WriteTSV appends one tab-separated row for each exported item. Init must run
 * first because the write path reads _cfg, and SetupLogFiles sets the base name the main log file
 * is built from.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace DriveExportLIB {
    public class Loggers {

        /// <summary>
        /// Separate locks for log lines and TSV rows, so writers of one never wait for the other.
        /// </summary>
        private static object _lockLog = new object();
        private static object _lockTsv = new object();
        private static DriveExportConfig _cfg;
        private static bool _consoleMode;
        private static bool _silentMode;
        private static StreamWriter _silentModeLogFile;
        private static string _logFileBaseNameFP;
        /// <summary>
        /// Numbers the rolling main log files; it is reset to 0 in SetupLogFiles and incremented
        /// before each file is opened, so the first file is _1.
        /// </summary>
        private static int _logFileCounter;
        private static StreamWriter _logWriter;
        private static StreamWriter _errWriter;
        private static StreamWriter _tsvWriter;

        // this is used to avoid 65533 replacement character issue
        private static Encoding _customUtf8EncoderForLogger = Encoding.GetEncoding( "UTF-8", new EncoderReplacementFallback( "[bad_char]" ), new DecoderReplacementFallback( "[bad_char]" ) );
        private static Encoding _customUtf8EncoderForTSV = Encoding.GetEncoding( "UTF-8", new EncoderReplacementFallback( "[bad_char]" ), new DecoderReplacementFallback( "[bad_char]" ) );

        /// <summary>
        /// Sets the writers to null without closing them, so call CloseAllFiles first if files are
        /// already open.
        /// </summary>
        public static void Init( DriveExportConfig cfg, bool consoleMode, bool silentMode, StreamWriter silentModeLogFile ) {
            _cfg = cfg;
            _consoleMode = consoleMode;
            _silentMode = silentMode;
            _silentModeLogFile = silentModeLogFile;
            _logWriter = null;
            _errWriter = null;
            _tsvWriter = null;
        }

        public static void SetupLogFiles() {

            Directory.CreateDirectory( _cfg.LogFolder );

            // LOG
            // --------------------------------------
            string baseName = "DriveExport" + (_cfg.OverwriteLogs ? "" : "_" + DateTime.Now.ToString( "yyyyMMdd_HHmmss" ));
            // With OverwriteLogs off, rolling logs are named like
            // DriveExport_yyyyMMdd_HHmmss_all_1.log; with it on, the fixed base DriveExport is
            // reused on every run.
            _logFileBaseNameFP = Path.Combine( _cfg.LogFolder, baseName ) + "_all";
            _logFileCounter = 0;

            // delete old log files - remove any entry in _cfg.LogFolder that starts with baseName
            try {
                // Only files with this run's base name match, so deleting mainly matters when
                // OverwriteLogs reuses the fixed name; any failure here is ignored.
                var files = Directory.GetFiles( _cfg.LogFolder, baseName + "_all" + "*.log" ).ToList();
                files.ForEach( filename => File.Delete( filename ) );
            } catch( Exception ) { }

            // open ERR log file
            // --------------------------------------
            string fileNameErr = Path.Combine( _cfg.LogFolder, baseName ) + "_err.log";
            string fileNameTsv = Path.Combine( _cfg.LogFolder, baseName ) + ".tsv";
            try {
                // File.CreateText truncates an existing file, so with OverwriteLogs the previous
                // error log and TSV are replaced.
                _errWriter = File.CreateText( fileNameErr );
            } catch( Exception ex ) {
                // If opening fails, the writer stays null and later error lines or TSV rows are
                // skipped instead of throwing.
                WriteLog( LogLevel.FATAL, "-", "Cannot create Error Log file " + fileNameErr + " EX=" + ex.Message );
            }

            // open TSV log file
            // --------------------------------------
            try {
                _tsvWriter = File.CreateText( fileNameTsv );
            } catch( Exception ex ) {
                WriteLog( LogLevel.FATAL, "-", "Cannot create TSV file " + fileNameTsv + " EX=" + ex.Message );
            }
        }

        /// <summary>
        /// Each close has its own guard, so one failing writer does not stop the others. Because
        /// _logWriter becomes null, a later WriteLog opens a new numbered main log.
        /// </summary>
        public static void CloseAllFiles() {
            if( _logWriter != null ) {
                try { _logWriter.Close(); } catch( Exception ) { }
            }

            if( _errWriter != null ) {
                try { _errWriter.Close(); } catch( Exception ) { }
            }

            if( _tsvWriter != null ) {
                try { _tsvWriter.Close(); } catch( Exception ) { }
            }

            _logWriter = null;
            _errWriter = null;
            _tsvWriter = null;
        }

        public static void WriteLog( LogLevel level, string userName, string message ) {
            // DEBUG lines are dropped unless DebugMode is on; all other levels are written.
            if( level == LogLevel.DEBUG && !_cfg.DebugMode )
                return;

            try {
                WriteLog_Internal( level, userName, message );
            } catch( Exception ex ) {
                // Logging failures never reach the caller; only a console notice is shown.
                WriteToConsole( ("Cannot write log file. " + ex.Message), ConsoleColor.Red );
            }
        }

        private static void WriteLog_Internal( LogLevel level, string userName, string message ) {
            // The timestamp, level and user name are joined into the line before the lock, so line
            // order in the file follows lock order rather than timestamps.
            string ln = DateTime.Now.ToString( "yyyyMMdd HHmmss" ) + " " + level + " " + userName + " > " + message;

            lock( _lockLog ) {
                // Replace invalid characters with a marker to avoid issues when logging
                ln = _customUtf8EncoderForLogger.GetString( _customUtf8EncoderForLogger.GetBytes( ln ) );

                // The main log is opened lazily, on the first line after startup or after a
                // rollover.
                if( _logWriter == null ) {
                    _logFileCounter++;
                    _logWriter = File.CreateText( _logFileBaseNameFP + "_" + _logFileCounter + ".log" );
                }

                _logWriter.WriteLine( ln );
                _logWriter.Flush();
                // After a line pushes the flushed position past 10485760 bytes, the file is closed
                // and the next line opens the next counter, for example _all_2.log. A file can
                // therefore go over the limit by one line.
                if( _logWriter.BaseStream.Position > 10485760 ) { // 10MB LIMIT PER LOG FILE
                    _logWriter.Close();
                    _logWriter = null;
                }

                // Relies on LogLevel ordering: ERROR and every level above it go to the error log
                // when it is open.
                if( level >= LogLevel.ERROR && _errWriter != null ) {
                    _errWriter.WriteLine( ln );
                    _errWriter.Flush();
                }

                // FATAL lines reach the console even when DumpLogToConsole is off, and are printed
                // twice when it is on.
                if( level == LogLevel.FATAL )
                    WriteToConsole( ln, ConsoleColor.Red );

                if( _cfg.DumpLogToConsole ) {
                    if( level > LogLevel.INFOM )
                        WriteToConsole( ln, ConsoleColor.Yellow );
                    else
                        WriteToConsole( ln, ConsoleColor.Gray );
                }
            }
        }

        /// <summary>
        /// Writes columns in this order: timestamp, user, Google ID, title, modified date, action,
        /// folder, file name, result, format, size, orphan flag (1/0), error details.
        /// </summary>
        public static void WriteTSV( ExportedItem item ) {
            try {
                if( _tsvWriter != null ) {
                    lock( _lockTsv ) {
                        List<string> fields = new List<string>();
                        fields.Add( DateTime.Now.ToString( "yyyyMMdd-HHmmss" ) );
                        fields.Add( item.UserName );
                        fields.Add( item.GoogleID );
                        fields.Add( item.Title );
                        fields.Add( item.ModifiedDate != null ? item.ModifiedDate.Value.ToString( "yyyy-MM-dd HH:mm:ss" ) : "" );
                        fields.Add( item.Action.ToString() );
                        fields.Add( item.LocalFolder );
                        fields.Add( item.LocalFileName );
                        fields.Add( item.Result.ToString() );
                        fields.Add( item.Format );
                        fields.Add( item.Size.ToString() );
                        fields.Add( item.IsOrphaned ? "1" : "0" );
                        fields.Add( item.ErrorDetails );

                        // eliminate TABs and CRLFs from strings
                        for( int idx = 0; idx < fields.Count; idx++ ) {
                            // Null fields become empty, and tabs or line breaks become
                            // underscores, so each item stays one row with the same 13 columns.
                            if( fields[idx] == null )
                                fields[idx] = "";
                            else
                                fields[idx] = fields[idx].Replace( '\t', '_' ).Replace( '\r', '_' ).Replace( '\n', '_' );
                        }

                        string ln = string.Join( "\t", fields );
                        // Encoding and then decoding swaps characters that UTF-8 cannot encode for
                        // [bad_char] before the row is written.
                        ln = _customUtf8EncoderForTSV.GetString( _customUtf8EncoderForTSV.GetBytes( ln ) );
                        _tsvWriter.WriteLine( ln );
                        _tsvWriter.Flush();
                    }
                }
            } catch( Exception ex ) {
                // A failure writing the TSV is logged as an ERROR rather than thrown.
                WriteLog( LogLevel.ERROR, "-", "Cannot write TSV - EX=" + ex.Message );
            }
        }

        private static void WriteToConsole( string line, ConsoleColor color = ConsoleColor.Gray ) {
            // In silent mode, console output goes to the silent-mode file, or is dropped if none
            // was given.
            if( _silentMode ) {
                if( _silentModeLogFile != null )
                    _silentModeLogFile.WriteLine( line );
            } else {
                // The previous console color is restored after each line.
                var prevColor = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine( line );
                Console.ForegroundColor = prevColor;
            }
        }
    }
}
