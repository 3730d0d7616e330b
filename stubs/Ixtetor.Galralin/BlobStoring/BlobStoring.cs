// Stand-in for the Galralin framework, which no registry serves. Nothing in the batching module
// stores a blob, so the module registers nothing.
using System;
using Ixtetor.Galralin.Modularity;

namespace Ixtetor.Galralin.BlobStoring;

[AttributeUsage(AttributeTargets.Class)]
public class BlobContainerNameAttribute : Attribute
{
    public string Name { get; }

    public BlobContainerNameAttribute(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }
}

public class GalralinBlobStoringModule : GalralinModule
{
}
