/*
 * Extends the Hangfire job manager with recurring scheduling. A recurring job id is registered
 * with a cron expression, and on each firing Hangfire calls back into EnqueueAsync, which enqueues
 * the arguments as an ordinary background job. The Dependency attribute makes this class replace
 * the registered job manager services, so they resolve to this type.
 */
using Hangfire;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundJobs.Hangfire;
using Volo.Abp.DependencyInjection;

namespace Weltenex.Saas.BackgroundJobs.Hangfire
{
    public interface IHangfireTenantBackgroundJobManager : IBackgroundJobManager
    {
        Task AddOrUpdateRecurringEnqueueAsync<TArgs>(TArgs args, string recurringJobId, string cronExpression, BackgroundJobPriority priority = BackgroundJobPriority.Normal);
        Task RemoveRecurringEnqueueAsync(string recurringJobId);
    }

    [Dependency(ReplaceServices = true)]
    public class HangfireTenantBackgroundJobManager : HangfireBackgroundJobManager, IHangfireTenantBackgroundJobManager, ITransientDependency
    {
        public HangfireTenantBackgroundJobManager(IOptions<AbpBackgroundJobOptions> options)
            : base(options)
        {
        }

        public virtual async Task AddOrUpdateRecurringEnqueueAsync<TArgs>(TArgs args, string recurringJobId, string cronExpression, BackgroundJobPriority priority = BackgroundJobPriority.Normal)
        {
            // Reusing a recurringJobId overwrites its earlier schedule. The cron expression is
            // read in the server's local time zone, so "0 2 * * *" fires at 02:00 local time.
            await Task.Run(() => RecurringJob.AddOrUpdate(recurringJobId, () => this.EnqueueAsync(args, priority), cronExpression, new RecurringJobOptions() { TimeZone = TimeZoneInfo.Local }));
        }

        public virtual async Task RemoveRecurringEnqueueAsync(string recurringJobId)
        {
            // Removing an id that is not registered is not an error.
            await Task.Run(() => RecurringJob.RemoveIfExists(recurringJobId));
        }

        public override Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            return base.EnqueueAsync(args, priority, delay);
        }

        /// <summary>
        /// The lambda in AddOrUpdateRecurringEnqueueAsync binds to this two-argument overload,
        /// because an expression tree cannot leave out optional arguments. It passes a null delay.
        /// </summary>
        public virtual async Task EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority)
        {
            await EnqueueAsync(args, priority, null);
        }
    }
}
