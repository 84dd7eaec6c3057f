using PredictionObject = Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Entry.Measurements;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(List<Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
