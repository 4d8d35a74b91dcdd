// Stand-in for the ABP packages not served here: only what this library uses, running jobs on real Hangfire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant { Guid? TenantId { get; } }

    /// <summary>
    /// The real ICurrentTenant also exposes Name and IsAvailable, and its Change takes an optional
    /// tenant name; this stub keeps only the id.
    /// </summary>
    public interface ICurrentTenant { Guid? Id { get; } IDisposable Change(Guid? id); }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private readonly AsyncLocal<Guid?> _id = new();
        public Guid? Id => _id.Value;

        public IDisposable Change(Guid? id) { var outer = _id.Value; _id.Value = id; return new DisposeAction(() => _id.Value = outer); }
    }
}

namespace Volo.Abp.Uow
{
    /// <summary>
    /// Real ABP units of work offer CompleteAsync, SaveChangesAsync and rollback; here a unit of
    /// work does nothing but restore the previous Current when disposed.
    /// </summary>
    public interface IUnitOfWork : IDisposable { }

    public interface IUnitOfWorkManager { IUnitOfWork Current { get; } IUnitOfWork Begin(); }

    public class UnitOfWorkAttribute : Attribute { }

    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private readonly AsyncLocal<IUnitOfWork> _current = new();
        public IUnitOfWork Current => _current.Value;

        public IUnitOfWork Begin() { var outer = _current.Value; return _current.Value = new UnitOfWork(() => _current.Value = outer); }

        private class UnitOfWork : DisposeAction, IUnitOfWork { public UnitOfWork(Action end) : base(end) { } }
    }
}

namespace Volo.Abp.Users
{
    /// <summary>
    /// Empty in this stub, whereas ABP's ICurrentUser carries the user's id, name and
    /// authentication state.
    /// </summary>
    public interface ICurrentUser { }

    public class CurrentUser : ICurrentUser, ITransientDependency { }
}

namespace Volo.Abp.BackgroundJobs
{
    /// <summary>
    /// ABP defines several priorities from Low to High; only Normal exists here.
    /// </summary>
    public enum BackgroundJobPriority { Normal }

    public abstract class AsyncBackgroundJob<TArgs> : ITransientDependency { public abstract Task ExecuteAsync(TArgs args); }

    public abstract class BackgroundJob<TArgs> : ITransientDependency { public abstract void Execute(TArgs args); }

    public interface IBackgroundJobManager { Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null); }

    public class AbpBackgroundJobOptions
    {
        public Dictionary<Type, Type> JobTypes { get; } = new();

        public void AddJob<TJob>()
        {
            var execute = typeof(TJob).GetMethod("ExecuteAsync") ?? typeof(TJob).GetMethod("Execute");
            JobTypes[execute.GetParameters()[0].ParameterType] = typeof(TJob);
        }
    }
}

namespace Volo.Abp.BackgroundJobs.Hangfire
{
    public class HangfireBackgroundJobManager : IBackgroundJobManager
    {
        private readonly AbpBackgroundJobOptions _options;

        public HangfireBackgroundJobManager(IOptions<AbpBackgroundJobOptions> options) => _options = options.Value;

        public virtual Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var jobType = _options.JobTypes[typeof(TArgs)];
            return Task.FromResult(delay == null
                ? BackgroundJob.Enqueue<HangfireJobRunner>(runner => runner.RunAsync(jobType, args))
                : BackgroundJob.Schedule<HangfireJobRunner>(runner => runner.RunAsync(jobType, args), delay.Value));
        }
    }

    public class HangfireJobRunner
    {
        private readonly IServiceProvider _services;

        public HangfireJobRunner(IServiceProvider services) => _services = services;

        // Injects null public properties, then runs under the arguments' tenant, in a unit of work where [UnitOfWork] asks.
        public async Task RunAsync<TArgs>(Type jobType, TArgs args)
        {
            var job = _services.GetRequiredService(jobType);
            foreach (var property in jobType.GetProperties().Where(p => p.CanWrite && p.GetValue(job) == null))
            {
                property.SetValue(job, _services.GetService(property.PropertyType));
            }
            var execute = jobType.GetMethod(job is AsyncBackgroundJob<TArgs> ? "ExecuteAsync" : "Execute", new[] { typeof(TArgs) });
            using (_services.GetRequiredService<ICurrentTenant>().Change((args as IMultiTenant)?.TenantId))
            using (Attribute.IsDefined(execute, typeof(UnitOfWorkAttribute)) ? _services.GetRequiredService<IUnitOfWorkManager>().Begin() : null)
            {
                if (job is AsyncBackgroundJob<TArgs> asyncJob) await asyncJob.ExecuteAsync(args); else ((BackgroundJob<TArgs>)job).Execute(args);
            }
        }
    }

    public class AbpBackgroundJobsHangfireModule : AbpModule
    {
        private BackgroundJobServer _server;

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            var scopes = context.ServiceProvider.GetRequiredService<IServiceScopeFactory>();
            _server = new BackgroundJobServer(new BackgroundJobServerOptions { Activator = new AspNetCoreJobActivator(scopes) }, JobStorage.Current);
        }

        public override void OnApplicationShutdown(ApplicationShutdownContext context) => _server.Dispose();
    }
}
