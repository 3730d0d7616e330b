namespace Ixtetor.Galralin.Batching.Settings;

/// <summary>
/// Setting names for the batching module.
/// </summary>
public static class GalralinBatchingSettings
{
    /// <summary>
    /// Default value: "GalralinBatching".
    /// </summary>
    public const string GroupName = "GalralinBatching";
}
