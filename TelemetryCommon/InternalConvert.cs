/*
 * Converts nullable DateTime values to and from tick counts, using -1 for null.
 */
using System;

namespace TelemetryCommon
{
    internal class InternalConvert
    {
        public static long DateTime2Long(DateTime? dt)
        {
            if(dt == null)
                return -1;

            return dt.Value.Ticks;
        }

        public static DateTime? Long2DateTime(long x)
        {
            // 0 is treated as null too, so DateTime.MinValue (0 ticks) and an unset field both
            // read back as null.
            if (x == -1 || x == 0)
                return null;

            return new DateTime(x);
        }
    }
}
