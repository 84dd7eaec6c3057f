using System.Text.Json;
using System.Text.Json.Serialization;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Entry.Samples;

[JsonSerializable(typeof(PredictionObject.Dto))]
[JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
[JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
[JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
public partial class PredictionObjectJsonContext : JsonSerializerContext;
