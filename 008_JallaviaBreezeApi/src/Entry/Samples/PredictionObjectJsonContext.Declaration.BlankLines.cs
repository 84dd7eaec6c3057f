using Jallavia.Breeze.Api.Entry.Measurements;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(CommentList.Comment),TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]

    [JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]

    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
