// Stand-in for the Galralin framework, which no registry serves. The stand-in has no surface for
// configuring a module's extra properties, so there is never a configuration to apply: the method
// below has nothing to do.
using System;

namespace Ixtetor.Galralin.ObjectExtending.Modularity;

public static class ModuleExtensionConfigurationHelper
{
    public static void ApplyEntityConfigurationToEntity(string moduleName, string entityName, Type entityType)
    {
    }
}
