using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : JsonSerializerContext
    {
    }
}
