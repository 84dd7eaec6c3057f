namespace Jallavia.Breeze.Api.Entry.Samples;

using Jallavia.Breeze.Api.Entry;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(PredictionObject.Dto))]
[JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
[JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
[JsonSerializable(typeof(System.Collections.Generic.List<Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
public partial class PredictionObjectJsonContext : JsonSerializerContext
{
}
