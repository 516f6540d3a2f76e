// Stand-in for the host program's IoC container access (namespace Asi.Core.Ioc), on Autofac.
using Autofac;
using Asi.Core.Multitenant;

namespace Asi.Core.Ioc
{
    public static class IocSupport
    {
        private static readonly IContainer Container = Build();

        private static IContainer Build()
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new Tenant()).As<ITenant>();
            return builder.Build();
        }

        /// <summary>The scope of the current tenant (the stand-in host has one).</summary>
        public static ILifetimeScope GetTenantLifetimeScope() { return Container; }
    }
}
