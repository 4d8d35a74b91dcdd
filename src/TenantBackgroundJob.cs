/*
 * Synchronous counterpart of the async tenant job base. Execute runs as a unit of work and
 * forwards to the subclass's TenantExecute, whose code reaches tenant, user and unit-of-work
 * services through the injected provider.
 */
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Weltenex.Saas.BackgroundJobs
{
    public abstract class TenantBackgroundJob<TArgs> : BackgroundJob<TArgs> where TArgs : IMultiTenant
    {
        /// <summary>
        /// Null until assigned, so reading any service property before then throws.
        /// </summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null;

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();

        protected IUnitOfWork UnitOfWork => UnitOfWorkManager.Current;

        [UnitOfWork]
        public override void Execute(TArgs args) => TenantExecute(args);

        public abstract void TenantExecute(TArgs args);
    }
}
