// Stand-in for the Galralin framework, which no registry serves: registers the framework services
// that the domain layer uses, all of them in-process.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Ixtetor.Galralin.BackgroundWorkers;
using Ixtetor.Galralin.DistributedLocking;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.EventBus.Distributed;
using Ixtetor.Galralin.Json;
using Ixtetor.Galralin.Localization;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.MultiTenancy;
using Ixtetor.Galralin.Threading;
using Ixtetor.Galralin.Timing;
using Ixtetor.Galralin.Uow;

namespace Ixtetor.Galralin.Domain;

public class GalralinDddDomainModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddLocalization();
        services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, GalralinStringLocalizerFactory>());
        services.TryAddSingleton<InMemoryDataStore>();
        services.TryAddSingleton<IUnitOfWorkManager, UnitOfWorkManager>();
        services.TryAddSingleton<IDistributedEventBus, InProcessDistributedEventBus>();
        services.TryAddSingleton<IClock, Clock>();
        services.TryAddSingleton<ICurrentTenant, CurrentTenant>();
        services.TryAddSingleton<IJsonSerializer, SystemTextJsonSerializer>();
        services.TryAddSingleton<IGalralinDistributedLock, LocalGalralinDistributedLock>();
        services.TryAddSingleton<IBackgroundWorkerManager, BackgroundWorkerManager>();
        services.TryAddTransient<GalralinAsyncTimer>();
    }
}
