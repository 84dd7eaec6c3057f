#pragma warning disable CS0618 // Type or member is obsolete
namespace Jallavia.Breeze.Api.Entry.Samples
{
    using global::System.Collections.Generic;
    using global::System.Text.Json.Serialization;
    using global::Jallavia.Breeze.Api.Entry.Measurements;

    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
