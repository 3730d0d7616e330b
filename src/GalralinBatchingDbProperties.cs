/*
 * Connection string name, table prefix and schema for batching tables; the prefix appends "Btch"
 * to the common prefix.
 */
using Ixtetor.Galralin.Data;

namespace Ixtetor.Galralin.Batching;

public static class GalralinBatchingDbProperties
{
    public const string ConnectionStringName = "GalralinBatching";
    
    public static string DbTablePrefix { get; set; } = GalralinCommonDbProperties.DbTablePrefix + "Btch";

    public static string DbSchema { get; set; } = GalralinCommonDbProperties.DbSchema;
}
