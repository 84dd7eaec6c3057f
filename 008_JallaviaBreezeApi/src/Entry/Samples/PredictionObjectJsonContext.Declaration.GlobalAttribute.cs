namespace Jallavia.Breeze.Api.Entry.Samples
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(PredictionObject.Dto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Jallavia.Breeze.Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
