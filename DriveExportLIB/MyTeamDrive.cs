/*
 * Represents a shared drive as a processing item, identified in telemetry by its drive ID and
 * shown in logs with its name, ID, first user and status.
 */
using System;

namespace DriveExportLIB
{
    public class MyTeamDrive : ProcessItem
    {
        public String TeamDriveID { get; set; }
        public String TeamDriveName { get; set; }
        public String FirstUserEmail { get; set; }

        public override string GetIDForTelemetry()
        {
            return this.TeamDriveID;
        }

        public override string ToString()
        {
            return this.TeamDriveName + "{" + TeamDriveID + " (" + FirstUserEmail + ") - " + Status.ToString() + "}";
        }
    }
}
