// Stand-in for the Galralin framework, which no registry serves.
using System;
using System.Linq;

namespace Ixtetor.Galralin.Reflection;

public static class ReflectionHelper
{
    /// <summary>
    /// True when the type, one of its base types or one of its interfaces is a closed form of the
    /// generic type definition.
    /// </summary>
    public static bool IsAssignableToGenericType(Type givenType, Type genericType)
    {
        for (var type = givenType; type != null; type = type.BaseType)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
            {
                return true;
            }
        }

        return givenType.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == genericType);
    }
}
