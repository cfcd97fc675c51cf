/*
 * Ties the DPA controller and its profiling sessions to caller lifetimes, and ends each of them
 * through the task scheduler rather than inline. The constructor creates the controller under a
 * lifetime definition of its own, and the session methods rely on that having run.
 * CreateProcessSession and CreateClrSessionForProcessAsync each give the new session a separate
 * lifetime definition. That definition is terminated on the scheduler once the caller's lifetime
 * ends. The CLR variant also runs session creation itself on the scheduler and reports the outcome
 * as a bool instead of throwing.
 */
using System;
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using DPA.Plugin.DpaCollector;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Logging = JetBrains.Util.Logging;
using Microsoft.Win32.SafeHandles;

namespace DPA.Plugin.Implementation.Events
{
    [UsedImplicitly]
    public class DpaSessionController : IDpaSessionController
    {
        private static readonly ILogger ourLogger = Logging.Logger.GetLogger<SessionsController>();

        [NotNull] private readonly ITaskScheduler myTaskScheduler;

        /// <summary>
        /// Assigned only inside the constructor's bracket opening, and used by both session
        /// methods.
        /// </summary>
        private IDpaController myDpaController;

        public DpaSessionController(Lifetime lifetime, [NotNull] ITaskScheduler taskScheduler)
        {
            myTaskScheduler = taskScheduler ?? throw new ArgumentNullException(nameof(taskScheduler));

            // The closing action blocks on Wait, so terminating the owning lifetime does not
            // finish until the controller's lifetime has been ended on the scheduler.
            lifetime.Bracket(() =>
                {
                    var controllerLifetimeDefinition = new LifetimeDefinition();
                    myDpaController = DpaControllerUtil.CreateDpaController(controllerLifetimeDefinition.Lifetime);

                    return controllerLifetimeDefinition;
                },
                controllerLifetimeDefinition => { taskScheduler.ScheduleWithGlobalLifetime(ec => controllerLifetimeDefinition.Terminate()).Wait(); });
        }

        public void CreateProcessSession(Lifetime lifetime, SafeFileHandle streamingHandle)
        {
            var processSessionLifetimeDefinition = new LifetimeDefinition();
            // Unlike the constructor, this does not wait for the scheduled termination to
            // complete.
            lifetime.OnTermination(() =>
            {
                myTaskScheduler.ScheduleWithGlobalLifetime(ec => processSessionLifetimeDefinition.Terminate());
            });

            myDpaController.CreateProcessSession(processSessionLifetimeDefinition.Lifetime, streamingHandle);
        }

        public Task<bool> CreateClrSessionForProcessAsync(Lifetime processLifetime, int processId, InterProcessHandle streamingHandle, bool withRundown, string processExePathForLogging = null)
        {
            var clrSessionForProcessLifetime = new AsyncLifetime(processLifetime, "CreateClrSessionForProcessAsync");

            var task = myTaskScheduler.Schedule(clrSessionForProcessLifetime, token =>
            {
                try
                {
                    // TryBracket runs the opening only while the async lifetime is alive, so a
                    // process lifetime that has already ended yields Succeed false and no CLR
                    // session.
                    var etwSessionLifetimeResult = clrSessionForProcessLifetime.Instance.TryBracket(() =>
                    {
                            var processTerminationLifetimeDefinition = Lifetime.Define("ClrSessionForProcess termination lifetime");
                            myDpaController.CreateClrSession(processTerminationLifetimeDefinition.Lifetime, processId, streamingHandle, withRundown);

                            return processTerminationLifetimeDefinition;
                        },
                        etwSessionLifetimeDefinition =>
                        {
                            // Ending the CLR session is queued on the scheduler with a global
                            // lifetime, so it still runs after the process lifetime has gone.
                            myTaskScheduler.ScheduleWithGlobalLifetime(ec => etwSessionLifetimeDefinition.Terminate());
                        });

                    return etwSessionLifetimeResult.Succeed;
                }

                catch (Exception ex)
                {
                    // Creation errors are logged and turned into false, so the returned task does
                    // not fault for them.
                    ourLogger.LogExceptionSilently(ex);
                    return false;
                }
            });

            return task;
        }
    }
}
