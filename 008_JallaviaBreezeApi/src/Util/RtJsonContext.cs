using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util
{
  [JsonSourceGenerationOptions(
    WriteIndented = true,
    IncludeFields = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    GenerationMode = JsonSourceGenerationMode.Default)]
  [JsonSerializable(typeof(StrayLightManager))]
  [JsonSerializable(typeof(BandCount), TypeInfoPropertyName = "Type_BandCount")]
  [JsonSerializable(typeof(BandNames), TypeInfoPropertyName = "Type_BandNames")]
  [JsonSerializable(typeof(IntegrationTime), TypeInfoPropertyName = "Type_IntegrationTime")]
  [JsonSerializable(typeof(FieldOfView), TypeInfoPropertyName = "Type_FieldOfView")]
  [JsonSerializable(typeof(FrameCount), TypeInfoPropertyName = "Type_FrameCount")]
  public partial class RtJsonContext : JsonSerializerContext { }
}
