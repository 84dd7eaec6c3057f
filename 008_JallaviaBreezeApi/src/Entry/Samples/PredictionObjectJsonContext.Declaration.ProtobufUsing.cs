using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf.WellKnownTypes;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Operative;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Communication.Internal;
using Jallavia.Breeze.Device.Specification.Messages;
using SkiaSharp;
using static Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext;
}
