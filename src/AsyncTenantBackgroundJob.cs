/*
 * Base for asynchronous background jobs whose arguments implement IMultiTenant. ExecuteAsync is
 * marked as a unit of work and forwards the arguments to the subclass's TenantExecuteAsync, whose
 * code reaches tenant, user and unit-of-work services through the injected lazy provider.
 */
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Weltenex.Saas.BackgroundJobs
{
    public abstract class AsyncTenantBackgroundJob<TArgs> : AsyncBackgroundJob<TArgs> where TArgs : IMultiTenant
    {
        /// <summary>
        /// Null until assigned, so it must be set before any service property below is read, since
        /// each one dereferences it.
        /// </summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null;

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

        protected IUnitOfWork UnitOfWork => UnitOfWorkManager.Current;

        [UnitOfWork]
        public override async Task ExecuteAsync(TArgs args) => await TenantExecuteAsync(args);

        public abstract Task TenantExecuteAsync(TArgs args);
    }
}
