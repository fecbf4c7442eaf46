/*
 * Builds the shared System.Text.Json settings: camelCase property names, null properties omitted
 * when writing, and indented output unless the caller passes false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelmeRex.Dodalu.Core;

public static class DodaluJsonOptions
{
    public static JsonSerializerOptions Create(bool indented = true)
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = indented
        };
    }
}
