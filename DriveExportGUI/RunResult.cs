/*
 * Carries a run's outcome: message, caught exception and overall status.
 */
using System;

namespace DriveExportGUI
{
    class RunResult
    {
        public string Message { get; internal set; }
        public Exception Exception { get; internal set; }
        public GlobalRunResultStatus GlobalStatus { get; set; }
    }
}
