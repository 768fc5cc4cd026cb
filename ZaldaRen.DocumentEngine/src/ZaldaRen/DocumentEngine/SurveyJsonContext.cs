using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(AcceleratorSurvey.SurveyJson))]
    internal sealed partial class SurveyJsonContext : JsonSerializerContext
    {
    }
}
