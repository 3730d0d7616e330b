// Stand-in for the Galralin framework, which no registry serves.
namespace Ixtetor.Galralin.Settings;

public interface ISettingDefinitionContext
{
}

public abstract class SettingDefinitionProvider
{
    public abstract void Define(ISettingDefinitionContext context);
}
