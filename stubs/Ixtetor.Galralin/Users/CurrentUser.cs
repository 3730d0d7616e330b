// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Security.Claims;
using System.Threading;

namespace Ixtetor.Galralin.Users;

public interface ICurrentUser
{
    Guid? Id { get; }
}

/// <summary>
/// Reads the user id claim of the current principal (Thread.CurrentPrincipal, which flows with async
/// calls); null without a principal or claim.
/// </summary>
public class CurrentUser : ICurrentUser
{
    public Guid? Id =>
        Guid.TryParse((Thread.CurrentPrincipal as ClaimsPrincipal)?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id)
            ? id
            : null;
}
