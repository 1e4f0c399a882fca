using System.Text.Json.Serialization;

namespace RevProxy.Models;

[JsonSerializable(typeof(WorkerJoinBundleModel))]
internal sealed partial class WorkerJoinBundleJsonContext : JsonSerializerContext
{
}
