// Stand-in for the Galralin framework, which no registry serves. IAuditingManager is only named by
// a property that nothing reads, so it has no members.
using System;

namespace Ixtetor.Galralin.Auditing;

public interface IHasCreationTime
{
    DateTime CreationTime { get; }
}

public interface IHasEntityVersion
{
    int EntityVersion { get; }
}

public interface IAuditingManager
{
}
