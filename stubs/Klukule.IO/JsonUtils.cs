// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Klukule.IO;

public static class JsonUtils
{
    /// <summary>
    /// The API's JSON conventions: camelCase property names, case-insensitive reading, enums as their names (numbers
    /// are still read).
    /// </summary>
    public static void ConfigureJsonSerializer(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.PropertyNameCaseInsensitive = true;
        options.Converters.Add(new JsonStringEnumConverter());
    }
}
