/*
 * Owns one priority task scheduler for the shell, built over the shell's task scheduler with
 * concurrency level 1 and ended with the component's lifetime. Each caller gets its own scheduler
 * as a group of that shared one, so work from every group goes through the single shared
 * scheduler.
 */
using DPA.Plugin.Interfaces;
using DPA.Plugin.Implementation;
using JetBrains.Application;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Lifetime = JetBrains.Lifetimes.Lifetime;

namespace DPA.Plugin.ShellComponents
{
    [ShellComponent]
    public class TaskSchedulerManager : ITaskSchedulerManager
    {
        private const int ConcurrencyLevel = 1;

        private readonly JetBrains.Common.Util.Tasks.Impl.PriorityTaskScheduler myPriorityTaskScheduler;

        public TaskSchedulerManager(Lifetime lifetime, IShellLocks shellLocks)
        {
            var asyncLifetime = new JetBrains.Common.Util.Tasks.AsyncLifetime(lifetime, nameof(TaskSchedulerManager));
            myPriorityTaskScheduler =
                new JetBrains.Common.Util.Tasks.Impl.PriorityTaskScheduler(asyncLifetime, ConcurrencyLevel,
                    shellLocks.Tasks.Scheduler);
        }

        public ITaskScheduler CreateTaskScheduler(Lifetime lifetime)
        {
            // This lifetime is the caller's, not the component's, so the group can end before the
            // shared scheduler does.
            var asyncLifetime = new JetBrains.Common.Util.Tasks.AsyncLifetime(lifetime, nameof(TaskSchedulerManager));
            return new TaskScheduler(lifetime, this, myPriorityTaskScheduler.CreateGroup(asyncLifetime));
        }
    }
}
