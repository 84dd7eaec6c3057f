using Jallavia.Breeze.Api.Entry.Factors.Category;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples;

[JsonSerializable(typeof(PredictionObject.Dto))]
[JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
[JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
[JsonSerializable(typeof(List<Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
public partial class PredictionObjectJsonContext : JsonSerializerContext
{
}
