using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [System.Text.Json.Serialization.JsonSerializable(typeof(PredictionObject.Dto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [System.Text.Json.Serialization.JsonSerializable(typeof(List<Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
