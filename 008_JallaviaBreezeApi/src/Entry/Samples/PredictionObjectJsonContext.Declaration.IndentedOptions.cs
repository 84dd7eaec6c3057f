using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Api.Entry.Samples
{
  [JsonSourceGenerationOptions(
    WriteIndented = true,
    IncludeFields = true)]
  [JsonSerializable(typeof(PredictionObject.Dto))]
  [JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
  [JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
  [JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
  public partial class PredictionObjectJsonContext : JsonSerializerContext
  { }
}
