/*
 * Setting definition provider for batching whose Define method registers no settings.
 */
using Ixtetor.Galralin.Settings;

namespace Ixtetor.Galralin.Batching.Settings;

public class GalralinBatchingSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(
        ISettingDefinitionContext context)
    {
    }
}
