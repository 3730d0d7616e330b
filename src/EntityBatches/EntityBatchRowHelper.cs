/*
 * Finds a processor type's row and entity types by reading the type arguments of the closed
 * IEntityBatchProcessor<,> interface it implements, for callers that have only the processor's
 * Type.
 */
using System;
using Ixtetor.Galralin;
using Ixtetor.Galralin.Batching.EntityBatches;

namespace Ixtetor.Galralin.Batching.EntityBatches
{
    public static class EntityBatchRowHelper
    {
        public static (Type rowType, Type entityType) GetProcessorRowTypeAndEntity(Type processorType)
        {
            foreach (var @interface in processorType.GetInterfaces())
            {
                // Only a closed form of IEntityBatchProcessor<,> matches. A type deriving from
                // EntityBatchProcessor<MyRow, MyEntity> yields (MyRow, MyEntity), with the row
                // type first.
                if (@interface.IsGenericType && @interface.GetGenericTypeDefinition() == typeof(IEntityBatchProcessor<,>))
                {
                    var genericArgs = @interface.GetGenericArguments();
                    if (genericArgs.Length == 2)
                    {
                        return (genericArgs[0], genericArgs[1]);
                    }
                }
            }

            // Reached when no matching interface is found; the message names both the interface
            // and the given type.
            throw new GalralinException(
                $"Could not find type of the processor row. " +
                $"Ensure that given type implements the {typeof(IEntityBatchProcessor<,>).AssemblyQualifiedName} interface. " +
                $"Given processor type: {processorType.AssemblyQualifiedName}");
        }
    }
}
