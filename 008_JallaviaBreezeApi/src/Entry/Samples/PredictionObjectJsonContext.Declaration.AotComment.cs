using Newtonsoft.Json.Linq;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Util.BreezeLoggger;
using Jallavia.Breeze.Api.Util.IO;
using System.Collections.Generic;
using System.Numerics.Tensors;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    // Used for serialisation, AOT
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(Measurements.CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(Measurements.CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<Measurements.CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
