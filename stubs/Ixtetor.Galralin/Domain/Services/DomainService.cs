// Stand-in for the Galralin framework, which no registry serves.
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Ixtetor.Galralin.MultiTenancy;
using Ixtetor.Galralin.Timing;

namespace Ixtetor.Galralin.Domain.Services;

/// <summary>
/// LazyServiceProvider is set by the container right after activation.
/// </summary>
public abstract class DomainService
{
    public IServiceProvider LazyServiceProvider { get; set; }

    protected ILogger Logger => LazyServiceProvider?.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;

    protected IClock Clock => LazyServiceProvider.GetRequiredService<IClock>();

    protected ICurrentTenant CurrentTenant => LazyServiceProvider.GetRequiredService<ICurrentTenant>();
}
