// Stand-in for the Galralin framework, which no registry serves.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixtetor.Galralin.Modularity;
using Ixtetor.Galralin.Users;

namespace Ixtetor.Galralin.Identity;

public class GalralinIdentityDomainModule : GalralinModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddTransient<ICurrentUser, CurrentUser>();
    }
}
