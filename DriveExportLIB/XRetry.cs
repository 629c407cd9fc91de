using System;
using System.Linq;
using System.Threading;

namespace DriveExportLIB
{
    public static class XRetry
    {
        /// <summary>
        /// Runs action up to attempts times, waiting delayMillis between tries. After the last
        /// attempt, or at once for an exception of one of the noRetryTypes, the original exception
        /// is rethrown.
        /// </summary>
        public static void Exec(Action action, int attempts, int delayMillis, params Type[] noRetryTypes)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt >= attempts || noRetryTypes.Any(t => t.IsInstanceOfType(ex))) throw;
                }
                Thread.Sleep(delayMillis);
            }
        }
    }
}
