using System.Text.Json;

namespace MiriLio.App.Api;

/// <summary>The API's JSON: camelCase names out, any casing read back.</summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
