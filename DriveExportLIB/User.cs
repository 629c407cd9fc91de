/*
 * A user account to export, identified by its primary email both in telemetry and in its status
 * string.
 */
using System;

namespace DriveExportLIB
{
    public class User : ProcessItem
    {
        public String PrimayEmail { get; set; }


        public override string GetIDForTelemetry()
        {
            return this.PrimayEmail;
        }

        public override string ToString()
        {
            return "{" + PrimayEmail + " - " + Status.ToString() + "}";
        }
    }
}
