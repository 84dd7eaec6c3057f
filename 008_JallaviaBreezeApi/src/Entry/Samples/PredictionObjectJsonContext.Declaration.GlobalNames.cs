namespace Jallavia.Breeze.Api.Entry.Samples
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Jallavia.Breeze.Api.Entry.Samples.PredictionObject.Dto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Jallavia.Breeze.Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Jallavia.Breeze.Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
