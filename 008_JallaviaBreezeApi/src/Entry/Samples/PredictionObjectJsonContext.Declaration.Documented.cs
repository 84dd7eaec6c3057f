#pragma warning disable CS9113 // Parameter is unread.
#pragma warning disable IDE0160 // Convert to file-scoped namespace
#pragma warning disable IDE0161 // Convert to file-scoped namespace

#nullable enable annotations

#region <using directives>
using Jallavia.Breeze.Api.Entry.Measurements;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
#endregion

namespace Jallavia.Breeze.Api.Entry.Samples
{
    /// <summary>
    /// Source generated Json Serializer implementation.
    /// Will generate the serializer methods at compile time to improve performance.
    /// </summary>
    // The default configuration and derived types
    // that are used when serializing and deserializing.
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}

#pragma warning restore IDE0160 // Convert to file-scoped namespace
#pragma warning restore IDE0161 // Convert to file-scoped namespace
