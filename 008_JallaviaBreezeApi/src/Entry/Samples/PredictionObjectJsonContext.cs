using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples;

[JsonSerializable(typeof(PredictionObject.Dto))]
[JsonSerializable(typeof(List<Entry.Measurements.CommentList.Comment>
	), TypeInfoPropertyName = "List_Measurements_Comment")]
[JsonSerializable(typeof(Entry.Measurements.CommentList),
	TypeInfoPropertyName = "Measurements_CommentList")]
[JsonSerializable(typeof(Entry.Measurements.CommentList.Comment),
	TypeInfoPropertyName = "Measurements_Comment")]
public partial class PredictionObjectJsonContext : JsonSerializerContext
{
}
