// Stand-in for the Galralin framework, which no registry serves.
namespace Ixtetor.Galralin.Json;

public interface IJsonSerializer
{
    string Serialize(object obj);
}

public class SystemTextJsonSerializer : IJsonSerializer
{
    public string Serialize(object obj)
    {
        return System.Text.Json.JsonSerializer.Serialize(obj);
    }
}
