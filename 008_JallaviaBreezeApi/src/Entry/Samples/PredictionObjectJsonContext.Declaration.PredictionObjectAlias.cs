using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.Entry.Iksu;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.MetaPredictions;
using Jallavia.Breeze.Api.Entry.MiaSwir.DetectionResults;
using Jallavia.Breeze.Api.Entry.OllamaAi;
using Jallavia.Breeze.Api.Entry.Signals;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Hardware.Device.Devices.Cameras;
using PredictionObject = Jallavia.Breeze.Api.Entry.PredictionObject;

namespace Jallavia.Breeze.Api.Entry.Samples;


[JsonSerializable(typeof(PredictionObject.Dto))]
[JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
[JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
[JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
public partial class PredictionObjectJsonContext : JsonSerializerContext
{
}
