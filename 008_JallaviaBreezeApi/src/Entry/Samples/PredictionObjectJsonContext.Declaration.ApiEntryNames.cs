using NumSharp.Lite;
using Jallavia.Breeze.Api.Calibration;
using Jallavia.Breeze.Api.Calibration.Aligment;
using Jallavia.Breeze.Api.Calibration.Operations;
using Jallavia.Breeze.Api.Data;
using Jallavia.Breeze.Api.Entry.HyperCube;
using Jallavia.Breeze.Api.Entry.ImageProcessing;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Util;
using Jallavia.Breeze.Util.Logging;
using Jallavia.Device.Reader;
using Jallavia.Hardware.Device.Device;
using Jallavia.Util;
using SkiaSharp.Breeze.DebugExt;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Jallavia.Breeze.Api.Entry.HyperCube.CalibratedHyperCube;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(Api.Entry.Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(Api.Entry.Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<Api.Entry.Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }

}
