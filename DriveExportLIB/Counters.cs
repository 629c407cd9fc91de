using System.Collections.Generic;
using System.Threading;

namespace DriveExportLIB
{
    /// <summary>
    /// Run-wide totals, updated from parallel workers.
    /// </summary>
    public class Counters
    {
        private int _userProcessed, _userFatalError, _teamdriveProcessed, _teamdriveFatalError;
        private int _docProcessed, _mediaDownloadOK, _mediaDownloadERR, _mediaSkipped, _mediaNotManaged;
        private int _deletedExtraFiles, _wa1OK, _wa1ERR, _gapiCalls;
        private long _mediaDownloadByte;
        private double _mediaDownloadTime;
        private readonly object _timeLocker = new object();

        public int UserProcessed => _userProcessed;
        public int UserFatalError => _userFatalError;
        public int TeamdriveProcessed => _teamdriveProcessed;
        public int TeamdriveFatalError => _teamdriveFatalError;
        public int DocProcessed => _docProcessed;
        public int MediaDownloadOK => _mediaDownloadOK;
        public int MediaDownloadERR => _mediaDownloadERR;
        public int MediaSkipped => _mediaSkipped;
        public int MediaNotManaged => _mediaNotManaged;
        public int DeletedExtraFiles => _deletedExtraFiles;
        public int WA1OK => _wa1OK;
        public int WA1ERR => _wa1ERR;
        public int GAPICalls => _gapiCalls;
        public long MediaDownloadByte => Interlocked.Read(ref _mediaDownloadByte);
        public double MediaDownloadTime { get { lock (_timeLocker) return _mediaDownloadTime; } }

        public void IncrementUserProcessed() { Interlocked.Increment(ref _userProcessed); }
        public void IncrementUserFatalError() { Interlocked.Increment(ref _userFatalError); }
        public void IncrementTeamdriveProcessed() { Interlocked.Increment(ref _teamdriveProcessed); }
        public void IncrementTeamdriveFatalError() { Interlocked.Increment(ref _teamdriveFatalError); }
        public void IncrementDocProcessed() { Interlocked.Increment(ref _docProcessed); }
        public void IncrementMediaDownloadOK() { Interlocked.Increment(ref _mediaDownloadOK); }
        public void IncrementMediaDownloadERR() { Interlocked.Increment(ref _mediaDownloadERR); }
        public void IncrementMediaSkipped() { Interlocked.Increment(ref _mediaSkipped); }
        public void IncrementMediaNotManaged() { Interlocked.Increment(ref _mediaNotManaged); }
        public void IncrementDeletedExtraFiles(int howMany = 1) { Interlocked.Add(ref _deletedExtraFiles, howMany); }
        public void IncrementWA1OK() { Interlocked.Increment(ref _wa1OK); }
        public void IncrementWA1ERR() { Interlocked.Increment(ref _wa1ERR); }
        public void IncrementGAPICalls() { Interlocked.Increment(ref _gapiCalls); }
        public void AddToMediaDownloadByte(long bytes) { Interlocked.Add(ref _mediaDownloadByte, bytes); }
        public void AddToMediaDownloadTime(double seconds) { lock (_timeLocker) _mediaDownloadTime += seconds; }

        public List<string> ToLogLines()
        {
            return new List<string>
            {
                "UserProcessed       : " + UserProcessed,
                "UserFatalError      : " + UserFatalError,
                "TeamdriveProcessed  : " + TeamdriveProcessed,
                "TeamdriveFatalError : " + TeamdriveFatalError,
                "DocProcessed        : " + DocProcessed,
                "MediaDownloadOK     : " + MediaDownloadOK,
                "MediaDownloadERR    : " + MediaDownloadERR,
                "MediaSkipped        : " + MediaSkipped,
                "MediaNotManaged     : " + MediaNotManaged,
                "MediaDownloadByte   : " + MediaDownloadByte,
                "MediaDownloadTime   : " + MediaDownloadTime.ToString("0.000"),
                "DeletedExtraFiles   : " + DeletedExtraFiles,
                "WA1OK               : " + WA1OK,
                "WA1ERR              : " + WA1ERR,
                "GAPICalls           : " + GAPICalls
            };
        }

        public override string ToString()
        {
            return string.Join(System.Environment.NewLine, ToLogLines());
        }
    }
}
