// Stand-in for the Galralin framework, which no registry serves.
using System;

namespace Ixtetor.Galralin.Timing;

public interface IClock
{
    DateTime Now { get; }
}

public class Clock : IClock
{
    public DateTime Now => DateTime.UtcNow;
}
