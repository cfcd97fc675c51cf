/*
 * Reports whether a profiler is running by checking for a global named semaphore.
 */
using System;
using System.Threading;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
    [UsedImplicitly]
    public class WindowsProfileAnythingMonitoringService : IProfileAnythingMonitoringService
    {
        public bool IsProfilingInProgress()
        {
            const string globalLockName = @"Global\JBProfilerGlobal_Lock";
            try
            {
                // The handle is closed immediately because only the semaphore's existence matters;
                // if it exists but access is denied, the exception is ignored and the result is
                // still true.
                Semaphore.OpenExisting(globalLockName).Close();
            }
            catch (UnauthorizedAccessException)
            {
                // ignore exceptions
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // This exception means no semaphore by that name exists, so no profiling is under
                // way.
                return false;
            }

            return true;
        }
    }
}
