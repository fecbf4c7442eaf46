namespace VelmeRex.Dodalu.Core
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = false, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::VelmeRex.Dodalu.Core.CardClipboardPayload))]
    internal partial class CardClipboardJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
