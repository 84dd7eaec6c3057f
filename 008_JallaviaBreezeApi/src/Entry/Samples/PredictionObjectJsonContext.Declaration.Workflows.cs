using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    [JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PredictionObject.Dto))]
    [JsonSerializable(typeof(CommentList.Comment), TypeInfoPropertyName = "Measurements_Comment")]
    [JsonSerializable(typeof(CommentList), TypeInfoPropertyName = "Measurements_CommentList")]
    [JsonSerializable(typeof(List<CommentList.Comment>), TypeInfoPropertyName = "List_Measurements_Comment")]
    [JsonSerializable(typeof(RtWorkflow.MandatoryField))]
    [JsonSerializable(typeof(RtWorkflow.ReferenceConvertTo?))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(Array))]
    [JsonSerializable(typeof(float))]
    [JsonSerializable(typeof(RtWorkflowList))]
    [JsonSerializable(typeof(RtWorkflow))]
    [JsonSerializable(typeof(WorkflowInfo))]
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
