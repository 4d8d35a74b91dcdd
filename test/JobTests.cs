/*
 * Runs the tenant-aware Hangfire job manager end to end on Hangfire's in-memory storage. Each test
 * builds and initializes an ABP application from TestModule, enqueues or registers jobs through
 * the manager, then waits on the shared Runs collection that both sample jobs write into. Each run
 * records "argsTenant:currentTenant:hasUnitOfWork", so one string comparison checks the arguments'
 * tenant, the current tenant during execution and the presence of a unit of work. Scheduled and
 * recurring registrations are checked by reading Hangfire storage directly.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Weltenex.Saas.BackgroundJobs.HangFire;
using Weltenex.Saas.BackgroundJobs.Hangfire;
using Xunit;

namespace Weltenex.Saas.BackgroundJobs.Tests
{
    public class Args : IMultiTenant { public Guid? TenantId { get; set; } }

    public class SyncArgs : Args { }

    public class AsyncJob : AsyncTenantBackgroundJob<Args>
    {
        public override async Task TenantExecuteAsync(Args args)
        {
            await Task.Yield();
            // The record is written after Task.Yield, so the tenant and unit of work it reads are
            // the ones still in place after an await.
            JobTests.Runs.Add($"{args.TenantId}:{CurrentTenant.Id}:{UnitOfWork != null}");
        }
    }

    public class SyncJob : TenantBackgroundJob<SyncArgs>
    {
        public override void TenantExecute(SyncArgs args) => JobTests.Runs.Add($"{args.TenantId}:{CurrentTenant.Id}:{UnitOfWork != null}");
    }

    [DependsOn(typeof(WeltenexBackgroundJobsHangfireModule))]
    public class TestModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Sets JobStorage.Current, which both the background server and the Storage property
            // below read.
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            // Registers both sample jobs so that Args and SyncArgs each resolve to a job type.
            Configure<AbpBackgroundJobOptions>(options => { options.AddJob<AsyncJob>(); options.AddJob<SyncJob>(); });
        }
    }

    public class JobTests : IDisposable
    {
        /// <summary>
        /// Static because jobs are resolved from the container on Hangfire worker threads and never
        /// see the test instance; blocking lets AssertRun wait across threads.
        /// </summary>
        public static readonly BlockingCollection<string> Runs = new BlockingCollection<string>();
        private readonly IAbpApplicationWithInternalServiceProvider _app = AbpApplicationFactory.Create<TestModule>();
        private readonly Args _args = new Args { TenantId = Guid.NewGuid() };

        public JobTests() => _app.Initialize();

        public void Dispose() => _app.Dispose();

        private IHangfireTenantBackgroundJobManager Manager => _app.ServiceProvider.GetRequiredService<IHangfireTenantBackgroundJobManager>();

        private static IStorageConnection Storage => JobStorage.Current.GetConnection();

        private void AssertRun(Guid? tenant)
        {
            // Takes the next run or fails after 10 seconds.
            Assert.True(Runs.TryTake(out var run, TimeSpan.FromSeconds(10)));
            // For tenant g the expected record is "g:g:True": the arguments' tenant, the same
            // tenant as current, and a unit of work present.
            Assert.Equal($"{tenant}:{tenant}:True", run);
        }

        [Fact]
        public async Task Enqueued_jobs_run_now_under_their_tenant_in_a_unit_of_work_or_are_scheduled()
        {
            var manager = _app.ServiceProvider.GetRequiredService<IBackgroundJobManager>();
            Assert.IsType<HangfireTenantBackgroundJobManager>(manager);
            await manager.EnqueueAsync(_args);
            AssertRun(_args.TenantId);
            await manager.EnqueueAsync(new SyncArgs { TenantId = _args.TenantId });
            AssertRun(_args.TenantId);
            // The one-hour delay keeps the job from running during the test, so only its stored
            // state is checked.
            var id = await manager.EnqueueAsync(_args, delay: TimeSpan.FromHours(1));
            Assert.Equal("Scheduled", Storage.GetStateData(id).Name);
        }

        [Fact]
        public async Task Recurring_enqueue_is_stored_replaced_by_id_and_runs_under_its_tenant()
        {
            await Manager.AddOrUpdateRecurringEnqueueAsync(new Args(), "report", "0 1 * * *");
            // Reuses the id "report", so the assertions below must see this call's cron and tenant
            // rather than the first registration's null tenant.
            await Manager.AddOrUpdateRecurringEnqueueAsync(_args, "report", "0 2 * * *");
            var job = Storage.GetRecurringJobs(new[] { "report" })[0];
            Assert.Equal(("0 2 * * *", TimeZoneInfo.Local.Id), (job.Cron, job.TimeZoneId));
            // Runs the recurring job immediately instead of waiting for its cron time.
            RecurringJob.TriggerJob("report");
            AssertRun(_args.TenantId);
        }

        [Fact]
        public async Task Remove_recurring_enqueue_drops_the_id_and_ignores_unknown_ids()
        {
            await Manager.AddOrUpdateRecurringEnqueueAsync(_args, "report", "0 1 * * *");
            await Manager.RemoveRecurringEnqueueAsync("report");
            // Removing an id that was never registered must not throw.
            await Manager.RemoveRecurringEnqueueAsync("unknown");
            // Hangfire lists recurring job ids in the "recurring-jobs" set, so an empty set means
            // "report" is gone.
            Assert.Empty(Storage.GetAllItemsFromSet("recurring-jobs"));
        }
    }
}
