/*
 * ABP module that loads the Hangfire background job module through DependsOn. Both configuration
 * overrides only call their base versions and add no setup of their own.
 */
using Volo.Abp.BackgroundJobs.Hangfire;
using Volo.Abp.Modularity;

namespace Weltenex.Saas.BackgroundJobs.HangFire
{
    [DependsOn(
        typeof(AbpBackgroundJobsHangfireModule)
        )]
    public class WeltenexBackgroundJobsHangfireModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            base.PreConfigureServices(context);
        }

        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            base.ConfigureServices(context);
        }
    }
}
